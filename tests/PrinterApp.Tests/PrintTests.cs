/*
 * Sends whole receipts through the network, Bluetooth and USB paths and checks the raw ESC/POS
 * commands in the output text. The shared Barcode and QrCode items give different commands on each
 * path: only the network path sets barcode height and width, and it uses a smaller QR module and a
 * higher correction level.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterApp.Tests
{
    public class PrintTests
    {
        private const string Barcode = "{'value':'','barcode':'BC-123','paperSize':80}";
        private const string QrCode = "{'value':'','qrcode':'QR-456','size':'1','paperSize':80}";

        [Fact]
        public void NetworkTextReceipt()
        {
            string printed = Service.PrintOverNetwork("{'openDrawer':true,'autoCut':true,'topLogoBase64String':'" + Service.Png(8, 4) + "','content':[" +
                "{'value':'Title\\n','bold':true,'align':'center','paperSize':80},{'value':'Big\\n','size':'2','underline':true,'paperSize':80}," +
                "{'value':'Item\\t','paperSize':80},{'value':'2\\t','paperSize':80},{'value':'10.00\\n','align':'right','paperSize':80}," +
                Barcode + "," + QrCode + ",{'value':'','separator':'-','paperSize':80}]}");

            Assert.StartsWith("\u001Bp\0", printed);
            // Raster(47, 185) means 47 bytes a row and 185 rows, so the 8 by 4 logo is enlarged
            // here, unlike on USB.
            Assert.Contains("\u001Ba\x01" + Service.Raster(47, 185), printed);
            // Each item resets styles with ESC ! 0 before setting its own; 0x08 is Bold.
            Assert.Contains("\u001Ba\x01\u001B!\0\u001B!\x08Title\n", printed);
            // 0xB0 is Underline 128 plus DoubleWidth 32 plus DoubleHeight 16.
            Assert.Contains("\u001B!\xB0" + "Big\n", printed);
            // Three tab-ended items share one 48-character line at 16 characters each, and the
            // right-aligned one is padded on the left.
            Assert.Contains("Item".PadRight(16) + "2".PadRight(16) + "10.00".PadLeft(16) + "\n", printed);
            // Length 8 counts the {B prefix and the 6 characters of BC-123.
            Assert.Contains("\u001Dh\xFF\u001Dw\x03\u001DH\0\u001Dk\x49\x08{BBC-123", printed);
            // Store length 9 is the 6 bytes of QR-456 plus 3; each \0 followed by 1 gives the
            // bytes 0 and '1'.
            Assert.Contains("\u001D(k\x03\01C\x03\u001D(k\x03\01E\x32\u001D(k\x09\01P0QR-456\u001D(k\x03\01Q0", printed);
            Assert.Contains("\u001Ba\0" + new string('-', 48) + "\n", printed);
            Assert.EndsWith("\u001DV\0", printed);
        }

        [Fact]
        public void NetworkGraphicReceipt()
        {
            string printed = Service.PrintOverNetwork("{'isGraphic':true,'graphicReceipt':'" + Service.Png(100, 50) + "','content':[{'paperSize':80}]}");

            // Only the centring (3 bytes), the raster header (8) and 72 by 288 data bytes are
            // sent, with no cut: 100 by 50 pixels scaled to 576 dots keep their ratio at 288 rows.
            Assert.StartsWith("\u001Ba\x01" + Service.Raster(72, 288), printed);
            Assert.Equal(3 + 8 + 72 * 288, printed.Length);
        }

        [Fact]
        public void BluetoothReceiptFromTwoConnections()
        {
            // The BLUETOOTH= target is a temporary file, so the bytes of both sends can be read
            // back.
            string port = Path.GetTempFileName();
            string receipt = "{'printerName':'BLUETOOTH=" + port + "','autoCut':true,'content':[" +
                "{'value':'Alpha\\n','fontType':'A'},{'value':'Bravo\\n','fontType':'B','bold':true,'size':'1'},{'value':'Charlie\\n','fontType':'C'}," +
                "{'value':'Delta\\n','fontType':'D'},{'value':'Echo\\n','fontType':'E'}," +
                Barcode + "," + QrCode + ",{'value':'','separator':'='}]}";

            Assert.Equal(new[] { "going to print bluetooth reciept" }, Service.Send(JObject.Parse(receipt).ToString()));
            Assert.Equal(new[] { "going to print bluetooth reciept" }, Service.Send(JObject.Parse(receipt.Replace("Alpha", "Again")).ToString()));

            string printed = Service.Latin1(File.ReadAllBytes(port));
            File.Delete(port);
            Assert.Contains("\u001BP\x01" + "Alpha\n", printed);
            // 0x39 is FontB 1, Bold 8, DoubleHeight 16 and DoubleWidth 32.
            Assert.Contains("\u001B!\x39\u001BP\x01" + "Bravo\n", printed);
            Assert.Contains("\u001BT\x01" + "Charlie\n", printed);
            Assert.Contains("\u001B!\x01\u001BU\x01" + "Delta\n", printed);
            Assert.Contains("\u001BU\x01" + "Echo\n", printed);
            Assert.Contains("\u001Dk\x49\x08{BBC-123", printed);
            Assert.Contains("\u001D(k\x03\01C\x04\u001D(k\x03\01E\x30\u001D(k\x09\01P0QR-456", printed);
            Assert.Contains("\u001Ba\x01" + new string('=', 48) + "\n", printed);
            // Both receipts reach the file in order, the second after the first one's cut.
            Assert.True(printed.IndexOf("\u001BP\x01" + "Again\n") > printed.IndexOf("\u001DV\0"), "the second receipt follows the first");
            Assert.EndsWith("\u001DV\0", printed);
        }

        [Fact]
        public void UsbTextReceipt()
        {
            string printed = Service.PrintOverUsb("{'autoCut':true,'topLogoBase64String':'" + Service.Png(8, 4) + "','content':[" +
                "{'value':'Olá\\n','fontType':'B','size':'2','bold':true,'underline':true,'paperSize':80}," +
                Barcode + "," + QrCode + ",{'value':'','separator':'-','paperSize':80}]}");

            // On USB the logo is not scaled: rows are 31 bytes, and the 8 dark dots sit between 15
            // empty bytes on each side.
            Assert.StartsWith("\u001Ba\x01" + Service.Raster(31, 4) + new string('\0', 15) + "\xFF" + new string('\0', 15), printed);
            // Size 2 becomes GS ! 0x11, and á comes out as the single byte 0xA0.
            Assert.Contains("\u001D!\x11\u001B" + "E\x01\u001B-\x01\u001BM\x01Ol\xA0\n", printed);
            Assert.Contains("\u001DH\0\u001Dk\x49\x08{BBC-123", printed);
            Assert.Contains("\u001D(k\x03\01C\x04\u001D(k\x03\01E\x30\u001D(k\x09\01P0QR-456", printed);
            Assert.Contains("\u001BM\0" + new string('-', 48) + "\n", printed);
            Assert.EndsWith("\u001Ba\0\n\n\n\n\n\u001DV\0", printed);
        }

        [Fact]
        public void UsbGraphicReceipt()
        {
            string printed = Service.PrintOverUsb("{'isGraphic':true,'graphicReceipt':'" + Service.Png(16, 2) + "','content':[{'paperSize':80}]}");

            // A 16 by 2 image gives 2 bytes by 2 rows, all dark, followed by three line feeds.
            Assert.StartsWith("\u001Ba\x01" + Service.Raster(2, 2) + new string('\xFF', 4) + "\n\n\n", printed);
        }
    }
}
