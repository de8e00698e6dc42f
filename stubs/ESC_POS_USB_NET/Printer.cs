// Stand-in for an outside USB ESC/POS printer library that no registry serves here.
// Windows reaches a USB printer through its spooler by name; this stand-in gathers the Epson ESC/POS
// bytes in a buffer and PrintDocument() appends them to the file or device that the name gives
// (/dev/usb/lp0, or any file path).
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using ESC_POS_USB_NET.Enums;

namespace ESC_POS_USB_NET.Enums
{
    public enum PrinterModeState { Off = 0, On = 1 }

    public enum Positions { NotPrint = 0 }

    // QR module size in dots
    public enum QrCodeSize { Size1 = 4 }

    public enum Fonts { FontA = 0, FontB = 1, FontC = 2, FontD = 3, FontE = 4 }
}

namespace ESC_POS_USB_NET.Printer
{
    public class Printer
    {
        private const byte Esc = 0x1B;
        private const byte Gs = 0x1D;
        private readonly string printerName;
        private readonly Encoding encoding;
        private readonly List<byte> buffer = new List<byte>();

        public Printer(string printerName, string encoding)
        {
            this.printerName = printerName;
            this.encoding = Encoding.GetEncoding(encoding);
        }

        private void Append(params byte[] bytes) => buffer.AddRange(bytes);

        public void OpenDrawer() => Append(Esc, (byte)'p', 0, 60, 120);

        public void AlignLeft() => Append(Esc, (byte)'a', 0);

        public void AlignCenter() => Append(Esc, (byte)'a', 1);

        public void AlignRight() => Append(Esc, (byte)'a', 2);

        public void NormalWidth() => Append(Gs, (byte)'!', 0x00);

        public void DoubleWidth2() => Append(Gs, (byte)'!', 0x11);

        public void DoubleWidth3() => Append(Gs, (byte)'!', 0x22);

        public void BoldMode(PrinterModeState state) => Append(Esc, (byte)'E', (byte)state);

        public void UnderlineMode(PrinterModeState state) => Append(Esc, (byte)'-', (byte)state);

        public void Code128(string code, Positions position)
        {
            byte[] data = encoding.GetBytes("{B" + code);
            Append(Gs, (byte)'H', (byte)position, Gs, (byte)'k', 73, (byte)data.Length);
            Append(data);
        }

        public void QrCode(string data, QrCodeSize size)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            int storeLength = bytes.Length + 3;
            Append(Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
            Append(Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)size);
            Append(Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 48);
            Append(Gs, (byte)'(', (byte)'k', (byte)(storeLength % 256), (byte)(storeLength / 256), 49, 80, 48);
            Append(bytes);
            Append(Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
        }

        // GS v 0: one bit a dot, dark dots print, each row padded to whole bytes
        public void Image(Bitmap image)
        {
            int widthBytes = (image.Width + 7) / 8;
            Append(Gs, (byte)'v', (byte)'0', 0, (byte)(widthBytes % 256), (byte)(widthBytes / 256), (byte)(image.Height % 256), (byte)(image.Height / 256));
            for (int y = 0; y < image.Height; y++)
            {
                var row = new byte[widthBytes];
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.A >= 128 && pixel.GetBrightness() < 0.5f)
                    {
                        row[x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
                Append(row);
            }
        }

        public void Font(string text, Fonts font)
        {
            Append(Esc, (byte)'M', (byte)font);
            Append(encoding.GetBytes(text));
            Append(0x0A);
        }

        public void NewLines(int lines)
        {
            for (int i = 0; i < lines; i++)
            {
                Append(0x0A);
            }
        }

        public void FullPaperCut() => Append(Gs, (byte)'V', 0);

        public void PrintDocument()
        {
            using (var device = new FileStream(printerName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                device.Write(buffer.ToArray(), 0, buffer.Count);
            }
            buffer.Clear();
        }
    }
}
