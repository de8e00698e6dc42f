/*
 * Top level of a print request: the target printer, drawer and cut flags, and either content items
 * or one graphic receipt image; content is an untyped ArrayList that starts null.
 */
using System.Collections;

namespace EscPOSThermalPrinter.model
{
    public class RecieptJsonClass
    {
        public string printerName { get; set; } = "";
        public bool openDrawer { get; set; }
        public ArrayList content { get; set; }
        public bool autoCut { get; set; }
        public bool isGraphic { get; set; }
        public string graphicReceipt { get; set; } = "";
        public string topLogoBase64String { get; set; } = "";
        public int paperSize { get; set; }
    }
}
