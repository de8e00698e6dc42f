/*
 * Describes one receipt item: either text with its style, alignment and paper size, or a
 * separator, logo, barcode or QR code. String fields start empty, so an item that leaves one unset
 * reads as empty, not null.
 */
namespace EscPOSThermalPrinter.model
{
    public class Content
    {
        public string value { get; set; } = "";
        public bool bold { get; set; }
        public bool underline { get; set; }
        public int newLines { get; set; }
        public string align { get; set; } = "";
        public string separator { get; set; } = "";
        public string logoBase64String { get; set; } = "";
        public string barcode { get; set; } = "";
        public string qrcode { get; set; } = "";
        public string fontType { get; set; } = "";
        public string size { get; set; } = "";
        public bool autoCut { get; set; }
        public int paperSize { get; set; }
    }
}
