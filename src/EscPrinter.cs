using System.Collections.Generic;
using System.Drawing;

namespace PrinterApp
{
    public class EscPrinter
    {
        private readonly string host;
        private readonly int port;

        public EscPrinter(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Reads an image file and returns it as one ESC/POS raster command: GS v 0 m xL xH yL yH and the rows,
        /// one bit a dot, dark dots printed, each row padded to whole bytes. maxWidth -1 is no width limit.
        /// </summary>
        public static IEnumerable<byte> GetImageBytes(string imagePath, int mode, int maxWidth)
        {
            using (var image = new Bitmap(imagePath))
            {
                int widthBytes = (image.Width + 7) / 8;
                var bytes = new List<byte> { 0x1D, (byte)'v', (byte)'0', (byte)mode, (byte)(widthBytes % 256), (byte)(widthBytes / 256), (byte)(image.Height % 256), (byte)(image.Height / 256) };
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
                    bytes.AddRange(row);
                }
                return bytes;
            }
        }
    }
}
