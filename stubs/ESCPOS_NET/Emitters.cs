// Stand-in for the ESC/POS command emitters of an outside library that no registry serves here.
// Written from the callers in src/POSMSGES.cs: each call returns the bytes of its Epson ESC/POS command.
using System;
using System.Collections.Generic;
using System.Text;

namespace ESCPOS_NET.Emitters
{
    [Flags]
    public enum PrintStyle { None = 0, FontB = 1, Bold = 8, DoubleHeight = 16, DoubleWidth = 32, Underline = 128 }

    public enum BarWidth { Thinnest = 2, Thin = 3 }

    public enum BarLabelPrintPosition { None = 0 }

    public enum BarcodeType { CODE128 = 73 }

    public enum BarcodeCode { CODE_B = 'B' }

    public enum TwoDimensionCodeType { QRCODE_MODEL2 = 50 }

    // QR module size in dots
    public enum Size2DCode { TINY = 2, SMALL = 3, NORMAL = 4, LARGE = 6 }

    public enum CorrectionLevel2DCode { PERCENT_7 = 48, PERCENT_25 = 50 }

    public abstract class BaseCommandEmitter
    {
        private const byte Esc = 0x1B;
        private const byte Gs = 0x1D;
        private static readonly Encoding TextEncoding = Encoding.GetEncoding(437);

        public byte[] Print(string text) => TextEncoding.GetBytes(text);

        public byte[] PrintLine(string text) => Print(text + "\n");

        public byte[] LeftAlign() => new byte[] { Esc, (byte)'a', 0 };

        public byte[] CenterAlign() => new byte[] { Esc, (byte)'a', 1 };

        public byte[] RightAlign() => new byte[] { Esc, (byte)'a', 2 };

        public byte[] SetStyles(PrintStyle style) => new byte[] { Esc, (byte)'!', (byte)style };

        public byte[] CashDrawerOpenPin2() => new byte[] { Esc, (byte)'p', 0, 60, 120 };

        public byte[] FullCut() => new byte[] { Gs, (byte)'V', 0 };

        public byte[] SetBarcodeHeightInDots(int height) => new byte[] { Gs, (byte)'h', (byte)Math.Max(1, Math.Min(255, height)) };

        public byte[] SetBarWidth(BarWidth width) => new byte[] { Gs, (byte)'w', (byte)width };

        public byte[] SetBarLabelPosition(BarLabelPrintPosition position) => new byte[] { Gs, (byte)'H', (byte)position };

        public byte[] PrintBarcode(BarcodeType type, string barcode, BarcodeCode code)
        {
            byte[] data = TextEncoding.GetBytes("{" + (char)code + barcode);
            var command = new List<byte> { Gs, (byte)'k', (byte)type, (byte)data.Length };
            command.AddRange(data);
            return command.ToArray();
        }

        public byte[] PrintQRCode(string data, TwoDimensionCodeType type, Size2DCode size, CorrectionLevel2DCode correction)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            int storeLength = bytes.Length + 3;
            var command = new List<byte>
            {
                Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, (byte)type, 0,
                Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)size,
                Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, (byte)correction,
                Gs, (byte)'(', (byte)'k', (byte)(storeLength % 256), (byte)(storeLength / 256), 49, 80, 48
            };
            command.AddRange(bytes);
            command.AddRange(new byte[] { Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48 });
            return command.ToArray();
        }
    }

    public class EPSON : BaseCommandEmitter
    {
    }
}
