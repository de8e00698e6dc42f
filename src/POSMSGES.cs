/*
 * Receives receipt jobs as JSON over a WebSocket, turns them into ESC/POS printer commands and
 * sends them to a thermal printer reached over the network, a Bluetooth serial port or USB.
 * OnMessage deserializes the job, picks the channel from the prefix in printerName and hands the
 * job to printByIPAddress, printByBluetooth or printByUSB. All three channel methods first pass
 * the content list through MergeColumnsInContent, which joins items that do not end in a newline
 * into one fixed-width row, using WrapText and AlignColumnValue to wrap and pad each column. Each
 * channel method then walks the merged items and applies alignment, styles, barcodes, QR codes,
 * separators and feeds, and can finish with a cut. Failures propagate back to OnMessage, which
 * reports them to the client as error JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.Remoting.Contexts;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Linq;
using System.Windows;
using ESCPOS_NET;
using ESC_POS_USB_NET.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing.Printing;
using ESC_POS_USB_NET.Printer;
using ESCPOS_NET.Emitters;
using SkiaSharp;
using ESCPOS_NET.Utilities;
using EscPOSThermalPrinter.model;

namespace PrinterApp
{
    /// <summary>
    /// One instance serves a WebSocket session; every text message on it is treated as a complete
    /// receipt job, and replies go back with Send on the same session.
    /// </summary>
    public class POSMSGES : WebSocketBehavior
    {
        // Variables
        public string yourPrinterName = "POS80(2)";
        /// <summary>
        /// Static, so the serial connection created by the first Bluetooth job is kept and reused
        /// by every later job and session while GlobalStaticVariablesMaintain.IsOpen stays true.
        /// </summary>
        private static SerialPrinter printerEpsonBluetooth;

        /// <summary>
        /// Padding unit that stringEndToAddSpace and stringFrontToAddSpace append or prepend one
        /// copy at a time.
        /// </summary>
        public string space = " ";
        /// <summary>
        /// Decodes a base64 image into a Bitmap that stands on its own. Malformed base64 makes
        /// Convert.FromBase64String throw FormatException, which the image-printing callers catch.
        /// </summary>
        public Bitmap base64ImageToBitmap(string base64String)
        {
            Bitmap bmpReturn = null;
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes) { Position = 0 };

            // Create a new Bitmap object and load the image from the stream; the copy no longer needs the stream
            using (Image image = Image.FromStream(ms))
            {
                bmpReturn = new Bitmap(image);
            }

            ms.Close();

            return bmpReturn;
        }

        /// <summary>
        /// Appends text to arrayBuilder and splits it at "\n" so that each line becomes its own
        /// command. usePrintLine chooses PrintLine, which sends the text plus a line feed, over
        /// Print, which sends the text only and leaves the next output on the same line. Example:
        /// "A\n\nB" with usePrintLine true yields PrintLine("A"), PrintLine("") and PrintLine("B").
        /// "A\nB\n" yields only two commands, because the empty piece after the final newline is
        /// dropped.
        /// </summary>
        public void PrintTextWithNewLineHandling(ESCPOS_NET.Utilities.ByteArrayBuilder arrayBuilder, BaseCommandEmitter e, string text, bool usePrintLine)
        {
            // Handle newlines in text by splitting and creating separate PrintLine commands
            if (text.Contains("\n"))
            {
                // Splitting on a string separator keeps empty pieces, so "A\n\nB" gives three
                // pieces and the blank middle one survives as a blank line.
                string[] lines = text.Split(new[] { "\n" }, StringSplitOptions.None);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Splitting a value that ends in "\n" leaves an empty last piece. This test
                    // keeps empty pieces in the middle as blank lines but skips that last one, so
                    // the trailing newline does not add an extra blank row.
                    if (!string.IsNullOrEmpty(lines[i]) || i < lines.Length - 1) // Include empty lines except trailing
                    {
                        if (i == lines.Length - 1 && string.IsNullOrEmpty(lines[i]))
                        {
                            arrayBuilder.Append(e.PrintLine(""));
                        }
                        else if (usePrintLine)
                        {
                            arrayBuilder.Append(e.PrintLine(lines[i]));
                        }
                        else
                        {
                            arrayBuilder.Append(e.Print(lines[i]));
                        }
                    }
                }
            }
            else
            {
                // Text without a newline goes out as a single command.
                if (usePrintLine)
                {
                    arrayBuilder.Append(e.PrintLine(text));
                }
                else
                {
                    arrayBuilder.Append(e.Print(text));
                }
            }
        }

        /// <summary>
        /// Right-pads text with spaces up to width characters. Example: "Tea" with width 6 returns
        /// "Tea   ". When text is already width characters or longer, the loop does not run and the
        /// text comes back unchanged; it is never truncated.
        /// </summary>
        public string stringEndToAddSpace(string text, int width)
        {
            string s = text;
            for (int i = 0; i < width - text.Length; i++)
            {
                s = s + space;
            }
            return s;
        }

        /// <summary>
        /// Prepends exactly spaces copies of the space field. Example: "42" with 3 returns "   42".
        /// A count of zero or less returns text unchanged.
        /// </summary>
        public string stringFrontToAddSpace(string text, int spaces)
        {
            string s = "";
            for (int i = 0; i < spaces; i++)
            {
                s = s + space;
            }
            return s + text;
        }

        /// <summary>
        /// Splits text by \t tab and distributes evenly across printer width.
        /// Supports 2, 3, or N columns — e.g. "Left\tCenter\tRight"
        /// </summary>
        public string FormatColumns(string text, int lineWidth = 48)
        {
            // Text that is empty or has no tab needs no column layout and is returned as it is,
            // null included.
            if (string.IsNullOrEmpty(text) || !text.Contains("\t")) return text;

            // Handle multi-line text that may contain tabs
            if (text.Contains("\n"))
            {
                // Each line is laid out on its own, and only lines that hold a tab are touched, so
                // a heading line without tabs keeps its original text. Joining with "\n" restores
                // the original line breaks.
                string[] linesArr = text.Split(new[] { "\n" }, StringSplitOptions.None);
                for (int k = 0; k < linesArr.Length; k++)
                {
                    if (linesArr[k].Contains("\t"))
                    {
                        linesArr[k] = FormatSingleColumnLine(linesArr[k], lineWidth);
                    }
                }
                return string.Join("\n", linesArr);
            }

            return FormatSingleColumnLine(text, lineWidth);
        }

        /// <summary>
        /// Lays out one tab-separated line as fixed-width columns that together fill exactly
        /// lineWidth characters. The first column is left-aligned, the last is right-aligned and
        /// any in between are centered. Each value is trimmed and cut to its width if it is too
        /// long.
        /// </summary>
        private string FormatSingleColumnLine(string line, int lineWidth)
        {
            string[] parts = line.Split('\t');
            // A line with no tab has a single part and is returned unchanged.
            if (parts.Length <= 1) return line;

            int columnCount = parts.Length;
            // Integer division. Example: 3 columns at lineWidth 48 give 16 each. 2 columns at 37
            // give colWidth 18, and with the remainder 1 added to the first column the widths
            // become 19 and 18.
            int colWidth = lineWidth / columnCount;

            // Build column widths — first column gets remainder chars so total = lineWidth
            int[] widths = new int[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                widths[i] = (i == 0) ? colWidth + (lineWidth % columnCount) : colWidth;
            }

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < columnCount; i++)
            {
                // Trim removes spaces around the tabs, so "Total \t 12.00" pads "Total" and
                // "12.00" without the stray spaces.
                string val = parts[i].Trim();
                int w = widths[i];

                if (i == 0)
                {
                    // First column — left aligned
                    if (val.Length >= w)
                        sb.Append(val.Substring(0, w));
                    else
                        sb.Append(val.PadRight(w));
                }
                else if (i == columnCount - 1)
                {
                    // Last column — right aligned
                    if (val.Length >= w)
                        sb.Append(val.Substring(0, w));
                    else
                        sb.Append(val.PadLeft(w));
                }
                else
                {
                    // Middle columns — center aligned
                    if (val.Length >= w)
                        sb.Append(val.Substring(0, w));
                    else
                    {
                        // Odd padding puts the extra space on the right: width 16 and "Qty" give
                        // 13 spaces, 6 on the left and 7 on the right.
                        int totalPad = w - val.Length;
                        int padLeft = totalPad / 2;
                        int padRight = totalPad - padLeft;
                        sb.Append(new string(' ', padLeft));
                        sb.Append(val);
                        sb.Append(new string(' ', padRight));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Merges consecutive content items that do not end with a newline
        /// into single combined lines — one Content per final printed row.
        /// Supports N columns (2, 3, 4, etc.); the final item of a row
        /// must end with \n or \r\n.
        /// e.g. "Service\t" + "Pkt\t" + "8" + "\n" => single line
        /// e.g. "Product\t" + "Qty\t" + "24" + "\n" => single line
        /// </summary>
        private ArrayList MergeColumnsInContent(ArrayList contentList, int lineWidth = 48)
        {
            // mergedList mixes JSON strings built here with untouched original items. Callers read
            // every entry back through ToString and JsonConvert, so both forms deserialize the
            // same way.
            ArrayList mergedList = new ArrayList();
            // Holds the column items of the row being built until an item that ends in a newline
            // closes the row.
            var buffer = new List<Content>();

            foreach (var item in contentList)
            {
                // Each entry is turned into text and parsed, so an entry may be a JSON string or a
                // Json.NET object whose ToString yields JSON.
                var contentItem = JsonConvert.DeserializeObject<Content>(item.ToString());
                string text = contentItem.value ?? "";

                // Pick fixed printer width — must be the same for base AND every column line
                if (contentItem.paperSize == 50) lineWidth = 24;
                else if (contentItem.paperSize == 52) lineWidth = 25;
                else if (contentItem.paperSize == 54) lineWidth = 26;
                else if (contentItem.paperSize == 58) lineWidth = 37;
                else if (contentItem.paperSize == 62) lineWidth = 39;
                else if (contentItem.paperSize == 72) lineWidth = 43;
                else if (contentItem.paperSize == 76) lineWidth = 45;
                else if (contentItem.paperSize == 80) lineWidth = 48;
                else if (contentItem.paperSize == 84) lineWidth = 50;
                else lineWidth = 48;

                // lineWidth is reset from every item. A row is therefore merged with the width of
                // the item that closes it, and the final flush uses the width of the last item
                // read. An unlisted paper size falls back to 48.
                bool endsWithNewline = text.EndsWith("\n") || text.EndsWith("\r\n");
                // An item holding only whitespace and line breaks counts as empty even without a
                // newline. Such an item never joins a row: it flushes any open row and is passed
                // on as its own item.
                bool isEmptyLine = text.Replace("\r", "").Replace("\n", "").Trim() == "";

                // Example at paper size 80: "Service\t", "Pkt\t" and "8\n" arrive in turn. The
                // first two wait in the buffer and the third closes the row, so MergeBufferedItems
                // emits one item with three 16-character columns followed by "\n".
                if (!endsWithNewline && !isEmptyLine)
                {
                    // First or middle column: "Service\t", "1", "200.00"
                    buffer.Add(contentItem);
                }
                else if (buffer.Count > 0 && !isEmptyLine)
                {
                    // Last column of the row: "Pax\n", "2", "250"
                    buffer.Add(contentItem);
                    var merged = MergeBufferedItems(buffer, lineWidth);
                    mergedList.Add(JsonConvert.SerializeObject(merged));
                    buffer.Clear();
                }
                else
                {
                    // Standalone item with newline, or buffer empty
                    if (buffer.Count > 0)
                    {
                        var merged = MergeBufferedItems(buffer, lineWidth);
                        // A row cut short by an empty line gets a newline appended. The channel
                        // methods then print it as finished text instead of wrapping it again.
                        if (!merged.value.EndsWith("\n")) merged.value += "\n";
                        mergedList.Add(JsonConvert.SerializeObject(merged));
                        buffer.Clear();
                    }
                    // The original item is added, not a re-serialized copy, so its fields reach
                    // the printer exactly as received.
                    mergedList.Add(item);
                }
            }

            // Flush remaining buffer
            if (buffer.Count > 0)
            {
                // Items left in the buffer at the end of the list, with no closing newline, still
                // print as one row. The appended "\n" marks them as a finished line.
                var merged = MergeBufferedItems(buffer, lineWidth);
                if (!merged.value.EndsWith("\n")) merged.value += "\n";
                mergedList.Add(JsonConvert.SerializeObject(merged));
                buffer.Clear();
            }

            return mergedList;
        }

        /// <summary>
        /// Combines buffered content items into ONE Content with fixed-width, padded columns.
        /// Each column gets an equal share of the line width; the first also takes the remainder.
        /// Supports 2, 3, 4, etc. columns.
        /// </summary>
        private Content MergeBufferedItems(List<Content> items, int lineWidth)
        {
            // Every setting except the text is taken from the closing column, so bold, size,
            // separator or barcode set on earlier columns have no effect.
            var lastItem = items[items.Count - 1]; // has the newline and settings

            int columnCount = items.Count;
            // Example: lineWidth 37 with 2 columns gives 18 each, and the remainder 1 goes to the
            // first column, making widths 19 and 18. lineWidth 48 with 3 columns gives 16, 16 and
            // 16.
            int colWidth = lineWidth / columnCount;

            // First column gets remainder chars so total = lineWidth
            int[] widths = new int[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                widths[i] = colWidth;
            }
            widths[0] += lineWidth % columnCount;

            var merged = new System.Text.StringBuilder();

            // Wrap each column to its own width
            string[][] wrappedLines = new string[items.Count][];
            int maxLines = 1;
            for (int i = 0; i < items.Count; i++)
            {
                // The tab that marks a column is whitespace, so the second TrimEnd removes it;
                // "Service\t" becomes "Service" before wrapping.
                string val = (items[i].value ?? "").TrimEnd('\n', '\r').TrimEnd();
                int w = widths[i];
                // A value longer than its column is wrapped rather than cut. Example: "Chicken
                // Biryani Large" in a 16-wide column wraps to "Chicken Biryani" and "Large".
                string wrapped = WrapText(val, w);
                
                // Normalize all line endings and split
                wrapped = wrapped.Replace("\r\n", "\n").Replace('\r', '\n');
                string[] vLines = wrapped.Split(new[] { '\n' });
                if (vLines.Length == 0) vLines = new[] { "" };
                
                wrappedLines[i] = vLines;
                // maxLines ends as the line count of the tallest column. Shorter columns get blank
                // cells, so every printed line keeps the full width.
                if (vLines.Length > maxLines) maxLines = vLines.Length;
            }

            // Build each row
            for (int line = 0; line < maxLines; line++)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Each column keeps its own align value, and a missing one means left.
                    string align = items[i].align ?? "left";
                    int w = widths[i];
                    
                    string val = (line < wrappedLines[i].Length) ? wrappedLines[i][line] : "";
                    merged.Append(AlignColumnValue(val, w, align));
                }
                // Add newline if it's not the last line of the multi-line block
                if (line < maxLines - 1)
                {
                    // Lines inside the block are joined with "\n". The closing newline is added
                    // below only if the last column had one, and MergeColumnsInContent relies on
                    // that to decide whether to append its own.
                    merged.Append("\n");
                }
            }

            // Append terminating newline of the last column
            string lastVal = lastItem.value ?? "";
            // A "\r\n" ending is copied as "\r\n" and a "\n" ending as "\n". A buffered row closed
            // by neither gets its newline from MergeColumnsInContent.
            if (lastVal.EndsWith("\r\n")) merged.Append("\r\n");
            else if (lastVal.EndsWith("\n")) merged.Append("\n");

            // Alignment is set to left because every cell is already padded to its own alignment
            // inside the row.
            return new Content
            {
                value = merged.ToString(),
                bold = lastItem.bold,
                underline = lastItem.underline,
                newLines = lastItem.newLines,
                align = "left", // Each column handles its own alignment
                separator = lastItem.separator,
                logoBase64String = lastItem.logoBase64String,
                barcode = lastItem.barcode,
                qrcode = lastItem.qrcode,
                fontType = lastItem.fontType,
                size = lastItem.size,
                autoCut = lastItem.autoCut,
                paperSize = lastItem.paperSize
            };
        }

        /// <summary>
        /// Strictly Aligns text to exact width
        /// </summary>
        private string AlignColumnValue(string value, int width, string align)
        {
            // Null counts as empty, so a missing value still yields width spaces. A value longer
            // than width is cut to width, keeping its left part.
            string val = value ?? "";
            if (val.Length > width) val = val.Substring(0, width);
            
            // Example with width 10 and "8.00": right gives six spaces then "8.00"; center gives 3
            // spaces, "8.00" and 3 spaces. Left, or any other align value, gives "8.00" followed
            // by six spaces.
            switch (align)
            {
                case "right": return val.PadLeft(width);
                case "center": int totalPad = width - val.Length; int padL = totalPad / 2; int padR = totalPad - padL; return new string(' ', padL) + val + new string(' ', padR);
                default: return val.PadRight(width);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // BLUETOOTH PRINTER — serial port connection
        // ═══════════════════════════════════════════════════════════════════════════
        private string printByBluetooth(RecieptJsonClass recieptJsonClass)
        {
            // The status text goes to every client of this service, not only the sender.
            Sessions.Broadcast("going to print bluetooth reciept");
            ByteArrayBuilder arrayBuilder = new ByteArrayBuilder();

            // The port is opened once per process. The first Bluetooth job parses the port from
            // printerName and creates the static printer at 115200 baud. Later jobs reuse that
            // printer and ignore their own printerName.
            if (GlobalStaticVariablesMaintain.IsOpen == false)
            {
                GlobalStaticVariablesMaintain.IsOpen = true;
                // Splitting on "=" leaves the prefix at index 0 and the port at index 1, so
                // "BLUETOOTH=COM5" gives "COM5". A name without "=" has no index 1, and the lookup
                // throws.
                List<string> list = new List<string>(recieptJsonClass.printerName.ToString().Split("=".ToCharArray()));
                printerEpsonBluetooth = new SerialPrinter(list[1], 115200);
            }

            // Initialize command emitter
            var emitter = new EPSON();

            if (!recieptJsonClass.openDrawer.ToString().IsNullOrEmpty() && recieptJsonClass.openDrawer)
            {
                // The drawer command goes into the buffer ahead of every printing command.
                arrayBuilder.Append(emitter.CashDrawerOpenPin2());
            }

            // Column rows arrive here already merged, so each entry of mergedContent is one
            // printed item.
            var mergedContent = MergeColumnsInContent(recieptJsonClass.content);

            if (mergedContent.Count > 0)
            {

                foreach (var item in mergedContent)
                {

                    Content contentItem = JsonConvert.DeserializeObject<Content>(item.ToString());
                    bool isValueEmpty = contentItem.value.ToString().IsNullOrEmpty();
                    bool isBoldEmpty = contentItem.bold.ToString().IsNullOrEmpty();
                    bool isUnderlineEmpty = contentItem.underline.ToString().IsNullOrEmpty();
                    bool isFontTypeEmpty = contentItem.fontType.ToString().IsNullOrEmpty();
                    bool isSizeEmpty = contentItem.size.ToString().IsNullOrEmpty();
                    bool isBarCodeEmpty = contentItem.barcode.ToString().IsNullOrEmpty();
                    bool isQrCodeEmpty = contentItem.qrcode.ToString().IsNullOrEmpty();

                    // Only "left", "right" and "center" send an alignment command. Any other
                    // non-empty align string sends none, so the previous item's alignment stays in
                    // effect.
                    if (!contentItem.align.ToString().IsNullOrEmpty())
                    {
                        if (contentItem.align == "left" || contentItem.align == "right" || contentItem.align == "center")
                        {
                            if (contentItem.align == "left")
                            {
                                arrayBuilder.Append(emitter.LeftAlign());
                            }
                            else if (contentItem.align == "right")
                            {
                                arrayBuilder.Append(emitter.RightAlign());
                            }
                            else if (contentItem.align == "center")
                            {
                                arrayBuilder.Append(emitter.CenterAlign());
                            }
                            else
                            {
                                arrayBuilder.Append(emitter.LeftAlign());
                            }
                        }
                    }
                    else
                    {
                        arrayBuilder.Append(emitter.LeftAlign());
                    }

                    // ESC ! sets every style at once, so each style keeps the ones set before it
                    PrintStyle style = PrintStyle.None;
                    // Sizes "1" and "2" both select double width and height, and "3" selects bold.
                    // With no size or another value, styles are reset and style stays None.
                    if (!isSizeEmpty && contentItem.size.ToString().Equals("1"))
                    {
                        style = PrintStyle.DoubleWidth | PrintStyle.DoubleHeight;
                    }
                    else if (!isSizeEmpty && contentItem.size.ToString().Equals("2"))
                    {
                        style = PrintStyle.DoubleWidth | PrintStyle.DoubleHeight;
                    }
                    else if (!isSizeEmpty && contentItem.size.ToString().Equals("3"))
                    {
                        style = PrintStyle.Bold;
                    }
                    else
                    {
                        arrayBuilder.Append(emitter.SetStyles(PrintStyle.None));
                    }

                    // Exactly one SetStyles follows the size choice, so the style bits built so
                    // far always reach the printer, even when neither bold nor underline is set.
                    if (!isBoldEmpty && !isUnderlineEmpty && contentItem.bold && contentItem.underline)
                    {
                        style |= PrintStyle.Bold | PrintStyle.Underline;
                        arrayBuilder.Append(emitter.SetStyles(style));
                    }
                    else if (!isBoldEmpty && !isUnderlineEmpty && contentItem.bold && !contentItem.underline)
                    {
                        style |= PrintStyle.Bold;
                        arrayBuilder.Append(emitter.SetStyles(style));
                    }
                    else if (!isBoldEmpty && !isUnderlineEmpty && contentItem.underline && !contentItem.bold)
                    {
                        style |= PrintStyle.Underline;
                        arrayBuilder.Append(emitter.SetStyles(style));
                    }
                    else
                    {
                        arrayBuilder.Append(emitter.SetStyles(style));
                    }

                    // A barcode prints only when the item has no text, so a value and a barcode
                    // cannot share one item. The barcode is CODE128 with code set B and no label
                    // under the bars, and the blank line after it moves the next item clear of the
                    // bars.
                    if (!isBarCodeEmpty && isValueEmpty)
                    {
                        arrayBuilder.Append(emitter.SetBarcodeHeightInDots(300));
                        arrayBuilder.Append(emitter.SetBarWidth(BarWidth.Thin));
                        arrayBuilder.Append(emitter.SetBarLabelPosition(BarLabelPrintPosition.None));
                        arrayBuilder.Append(emitter.PrintBarcode(BarcodeType.CODE128, contentItem.barcode.ToString(), BarcodeCode.CODE_B));
                        arrayBuilder.Append(emitter.PrintLine(""));
                    }

                    bool isBlankValue = string.IsNullOrWhiteSpace(contentItem.value.ToString());
                    // A QR code needs blank text and a size. The size picks the module size: "0"
                    // is small, "1" is normal, and "2" or anything else is large, all with the 7
                    // percent correction level.
                    if (!isQrCodeEmpty && isBlankValue && !isSizeEmpty)
                    {
                        if (contentItem.size.ToString().Equals("1"))
                        {
                            arrayBuilder.Append(emitter.PrintQRCode(contentItem.qrcode.ToString(), TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.NORMAL, CorrectionLevel2DCode.PERCENT_7));
                            arrayBuilder.Append(emitter.PrintLine(""));
                        }
                        else if (!isSizeEmpty && contentItem.size.ToString().Equals("2"))
                        {
                            arrayBuilder.Append(emitter.PrintQRCode(contentItem.qrcode.ToString(), TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.LARGE, CorrectionLevel2DCode.PERCENT_7));
                            arrayBuilder.Append(emitter.PrintLine(""));
                        }
                        else if (!isSizeEmpty && contentItem.size.ToString().Equals("0"))
                        {
                            arrayBuilder.Append(emitter.PrintQRCode(contentItem.qrcode.ToString(), TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.SMALL, CorrectionLevel2DCode.PERCENT_7));
                            arrayBuilder.Append(emitter.PrintLine(""));
                        }
                        else
                        {
                            arrayBuilder.Append(emitter.PrintQRCode(contentItem.qrcode.ToString(), TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.LARGE, CorrectionLevel2DCode.PERCENT_7));
                            arrayBuilder.Append(emitter.PrintLine(""));
                        }
                    }

                    // Text prints only when fontType is one of "A" to "E"; a value with no
                    // fontType or another letter produces no text. Each raw escape string is
                    // written before the value exactly as given, and types B and D also resend the
                    // current style with FontB added.
                    if (!isValueEmpty && !isFontTypeEmpty)
                    {
                        if (contentItem.fontType.ToString().Equals("A"))
                        {
                            arrayBuilder.Append(emitter.Print("\x1BP\x01"));
                            arrayBuilder.Append(emitter.PrintLine(contentItem.value.ToString()));
                        }
                    }

                    if (!isValueEmpty && !isFontTypeEmpty)
                    {
                        if (contentItem.fontType.ToString().Equals("B"))
                        {
                            arrayBuilder.Append(emitter.SetStyles(style | PrintStyle.FontB));
                            arrayBuilder.Append(emitter.Print("\x1BP\x01"));
                            arrayBuilder.Append(emitter.PrintLine(contentItem.value.ToString()));
                        }
                    }

                    if (!isValueEmpty && !isFontTypeEmpty)
                    {
                        if (contentItem.fontType.ToString().Equals("C"))
                        {
                            arrayBuilder.Append(emitter.Print("\x1BT\x01"));
                            arrayBuilder.Append(emitter.PrintLine(contentItem.value.ToString()));
                        }
                    }

                    if (!isValueEmpty && !isFontTypeEmpty)
                    {
                        if (contentItem.fontType.ToString().Equals("D"))
                        {
                            arrayBuilder.Append(emitter.SetStyles(style | PrintStyle.FontB));
                            arrayBuilder.Append(emitter.Print("\x1BU\x01"));
                            arrayBuilder.Append(emitter.PrintLine(contentItem.value.ToString()));
                        }
                    }

                    if (!isValueEmpty && !isFontTypeEmpty)
                    {
                        if (contentItem.fontType.ToString().Equals("E"))
                        {
                            arrayBuilder.Append(emitter.Print("\x1BU\x01"));
                            arrayBuilder.Append(emitter.PrintLine(contentItem.value.ToString()));
                        }
                    }

                    // PrintLine already ends the text with one feed, so newLines n adds n-1 blank
                    // lines, and values 0 and 1 add none.
                    if (!contentItem.newLines.ToString().IsNullOrEmpty() && contentItem.newLines > 1)
                    {
                        // minus 1 because printline creates new line.
                        for (int i = 0; i < (contentItem.newLines) - 1; i++)
                        {
                            arrayBuilder.Append(emitter.PrintLine(""));
                        }
                    }

                    // The separator line is printed unstyled and centered. It repeats the first
                    // character of separator once per character of lineSeparators, whatever the
                    // paper size.
                    if (!contentItem.separator.ToString().IsNullOrEmpty())
                    {
                        arrayBuilder.Append(emitter.SetStyles(PrintStyle.None));
                        arrayBuilder.Append(emitter.CenterAlign());
                        string lineSeparators = "------------------------------------------------";
                        var lines = "";

                        foreach (var character in lineSeparators)
                        {
                            lines += contentItem.separator.ToString().ToCharArray()[0].ToString();
                        }

                        arrayBuilder.Append(emitter.PrintLine(lines));
                    }

                    // Styles are cleared after each item so the next item starts from none.
                    arrayBuilder.Append(emitter.SetStyles(PrintStyle.None));
                }
            }

            // Four empty lines feed paper past the last printed text before the optional full cut.
            arrayBuilder.Append(emitter.LeftAlign());
            arrayBuilder.Append(emitter.PrintLine(""));
            arrayBuilder.Append(emitter.PrintLine(""));
            arrayBuilder.Append(emitter.PrintLine(""));
            arrayBuilder.Append(emitter.PrintLine(""));

            if (!recieptJsonClass.autoCut.ToString().IsNullOrEmpty() && recieptJsonClass.autoCut)
            {
                arrayBuilder.Append(emitter.FullCut());
            }

            try
            {
                // All commands for the receipt are written to the serial port in one call. An
                // exception propagates to OnMessage, and the printer stays in the static field for
                // the next job.
                printerEpsonBluetooth.Write(arrayBuilder.ToArray());
            }
            catch (Exception e)
            {
                throw e;
            }
            arrayBuilder.Clear();
            return "ok";
        }

        /// <summary>
        /// Maps paperSize to characters per line for the three-column FormatColumns. Sizes other
        /// than 72, 76, 80 and 84 get 48.
        /// </summary>
        private int GetCharactersPerLine(int paperSize)
        {
            switch (paperSize)
            {
                case 72: return 40;
                case 76: return 42;
                case 80: return 48;
                case 84: return 52;
                default: return 48;
            }
        }

        /// <summary>
        /// Maps paperSize to a width value for the same four explicit sizes, with 640 as the
        /// default.
        /// </summary>
        private int GetPrinterWidth(int paperSize)
        {
            switch (paperSize)
            {
                case 72: return 512;
                case 76: return 576;
                case 80: return 640;
                case 84: return 672;
                default: return 640;
            }
        }

        /// <summary>
        /// Sends the alignment command for align. Anything other than "right" or "center", null
        /// included, selects left.
        /// </summary>
        private void ApplyAlignment(ByteArrayBuilder arrayBuilder, BaseCommandEmitter emitter, string align)
        {
            if (align == "right")
            {
                arrayBuilder.Append(emitter.RightAlign());
            }
            else if (align == "center")
            {
                arrayBuilder.Append(emitter.CenterAlign());
            }
            else
            {
                arrayBuilder.Append(emitter.LeftAlign());
            }
        }

        /// <summary>
        /// Prints one value with alignment. Merged column rows go out once, without their line
        /// ending. Other text is wrapped to separatorLength; if that yields several lines, each
        /// line gets its own alignment command and PrintLine. Single-line text is sent with Print,
        /// so no line feed follows it.
        /// </summary>
        private void PrintWrappedWithAlignment(
            ByteArrayBuilder arrayBuilder,
            BaseCommandEmitter emitter,
            string rawValue,
            string align,
            int separatorLength,
            bool isColumnLine)
        {
            // Column merged line: already fixed width, never re-wrap
            if (isColumnLine)
            {
                ApplyAlignment(arrayBuilder, emitter, align);
                arrayBuilder.Append(emitter.PrintLine(rawValue.TrimEnd('\r', '\n')));
                return;
            }

            // Example: separatorLength 10 and "Grand total due" wrap to "Grand" and "total due",
            // which print as two aligned lines.
            string wrapped = WrapText(rawValue, separatorLength);
            if (wrapped.Contains("\n"))
            {
                foreach (string line in wrapped.Split('\n'))
                {
                    ApplyAlignment(arrayBuilder, emitter, align);
                    arrayBuilder.Append(emitter.PrintLine(line));
                }
            }
            else
            {
                ApplyAlignment(arrayBuilder, emitter, align);
                arrayBuilder.Append(emitter.Print(wrapped));
            }
        }

        /// <summary>
        /// Lays out three values across 50, 20 and 30 percent of the line, with the first two
        /// left-aligned and the last right-aligned. Example: paperSize 80 gives 48 characters, so
        /// the widths are 24, 9 (48 × 0.20 = 9.6, truncated) and 15. PadRight and PadLeft never
        /// shorten a value, so longer values push the line past its width.
        /// </summary>
        private string FormatColumns(string col1, string col2, string col3, int paperSize)
        {
            int charsPerLine = GetCharactersPerLine(paperSize);
            int col1Width = (int)(charsPerLine * 0.50);    // 50%
            int col2Width = (int)(charsPerLine * 0.20);    // 20%
            int col3Width = charsPerLine - col1Width - col2Width; // Remaining

            return col1.PadRight(col1Width) + col2.PadRight(col2Width) + col3.PadLeft(col3Width);
        }

        /// <summary>
        /// Word-wraps text so that no line exceeds maxChars, splitting at spaces and cutting words
        /// longer than maxChars into maxChars pieces. Example with maxChars 4: "ABCDEFGHIJ KL"
        /// becomes "ABCD", "EFGH", "IJ" and "KL". Runs of spaces yield empty words that are
        /// skipped, so they collapse to one space.
        /// </summary>
        private string WrapText(string text, int maxChars)
        {
            // Null/empty — nothing to do
            if (string.IsNullOrEmpty(text) || maxChars <= 0 || text.Length <= maxChars)
                return text ?? "";

            // Preserve existing newlines (e.g. from MergeBufferedItems)
            if (text.Contains('\n'))
            {
                // Each existing line is wrapped on its own, so the existing breaks are kept.
                return string.Join("\n", text.Split('\n').Select(s => WrapText(s, maxChars)));
            }

            var lines = new System.Collections.Generic.List<string>();
            string[] words = text.Split(' ');
            var current = new System.Text.StringBuilder();

            foreach (string word in words)
            {
                // Break long words across lines
                string w = word;
                // Before a long word is broken, the line in progress is closed so the pieces start
                // on fresh lines. The remainder, now no longer than maxChars, then joins the
                // normal flow.
                while (w.Length > maxChars)
                {
                    if (current.Length > 0)
                    {
                        lines.Add(current.ToString());
                        current.Clear();
                    }
                    lines.Add(w.Substring(0, maxChars));
                    w = w.Substring(maxChars);
                }

                // An empty word comes from adjacent spaces, or is what remains when a long word
                // divides exactly into maxChars pieces; either way it adds nothing.
                if (w.Length == 0) continue; // original word was empty

                // The +1 counts the space that joins the word to the current line.
                if (current.Length == 0)
                    current.Append(w);
                else if (current.Length + 1 + w.Length <= maxChars)
                    current.Append(' ').Append(w);
                else
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    current.Append(w);
                }
            }

            // The unfinished last line is kept. An input made only of spaces and longer than
            // maxChars yields an empty result.
            if (current.Length > 0)
                lines.Add(current.ToString());

            return string.Join("\n", lines);
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // NETWORK PRINTER — raw TCP via ImmediateNetworkPrinter
        // ═══════════════════════════════════════════════════════════════════════════
        private void printByIPAddress(RecieptJsonClass recieptJsonClass)
        {
                // Builds the whole receipt in arrayBuilder and sends it to the network printer in
                // one write.
                ByteArrayBuilder arrayBuilder = new ByteArrayBuilder();

                // As on the Bluetooth path, the connection string is the text after the first "="
                // in printerName, and a name without "=" throws.
                List<string> list = new List<string>(recieptJsonClass.printerName.ToString().Split("=".ToCharArray()));
                string ipPart = list[1];

                var printer = new ESCPOS_NET.ImmediateNetworkPrinter(new ESCPOS_NET.ImmediateNetworkPrinterSettings
                {
                    ConnectionString = ipPart ?? "",
                    PrinterName = "Thermal Printerk"
                });

                var emitter = new ESCPOS_NET.Emitters.EPSON();

                if (!recieptJsonClass.openDrawer.ToString().IsNullOrEmpty() && recieptJsonClass.openDrawer)
                {
                    arrayBuilder.Append(emitter.CashDrawerOpenPin2());
                }

                new EscPrinter(ipPart, 9100);

                // The first content item's paperSize decides line length, bar width and QR size
                // for the entire receipt. The cast assumes the items were deserialized as Json.NET
                // objects.
                int paperSizeVal = (int)((JObject)recieptJsonClass.content[0])["paperSize"];
                int lineLength;
                BarWidth barWidth = BarWidth.Thin;
                Size2DCode qrSize = Size2DCode.SMALL;

                // Sizes 50 to 62 get the thinnest bars and tiny QR codes, and sizes 72 to 84 get
                // thin bars and small codes. An unlisted size gets 48 characters and keeps the
                // Thin and SMALL defaults.
                if (paperSizeVal == 50) { lineLength = 24; barWidth = BarWidth.Thinnest; qrSize = Size2DCode.TINY; }
                else if (paperSizeVal == 52) { lineLength = 25; barWidth = BarWidth.Thinnest; qrSize = Size2DCode.TINY; }
                else if (paperSizeVal == 54) { lineLength = 26; barWidth = BarWidth.Thinnest; qrSize = Size2DCode.TINY; }
                else if (paperSizeVal == 58) { lineLength = 37; barWidth = BarWidth.Thinnest; qrSize = Size2DCode.TINY; }
                else if (paperSizeVal == 62) { lineLength = 39; barWidth = BarWidth.Thinnest; qrSize = Size2DCode.TINY; }
                else if (paperSizeVal == 72) { lineLength = 43; barWidth = BarWidth.Thin; qrSize = Size2DCode.SMALL; }
                else if (paperSizeVal == 76) { lineLength = 45; barWidth = BarWidth.Thin; qrSize = Size2DCode.SMALL; }
                else if (paperSizeVal == 80) { lineLength = 48; barWidth = BarWidth.Thin; qrSize = Size2DCode.SMALL; }
                else if (paperSizeVal == 84) { lineLength = 50; barWidth = BarWidth.Thin; qrSize = Size2DCode.SMALL; }
                else { lineLength = 48; }

                // Image width is 12 pixels per character, so 48 characters give 576 and 37 give
                // 444.
                int printerWidthInPixels = lineLength * 12;

                // In graphic mode the receipt is a single image. Content, logo, trailing feeds and
                // cut are all skipped, so only the drawer command and the image are sent.
                if (recieptJsonClass.isGraphic)
                {
                    // Full graphic receipt mode
                    Console.WriteLine("Graphic_Receipt_Base_64: " + recieptJsonClass.graphicReceipt);
                    // An empty graphicReceipt sends only the drawer command, if one was requested.
                    if (!recieptJsonClass.graphicReceipt.IsNullOrEmpty())
                    {
                        try
                        {
                            var rawImage = base64ImageToBitmap(recieptJsonClass.graphicReceipt);
                            Console.WriteLine("Graphic_Receipt_Paper_Size: " + paperSizeVal.ToString());
                            Console.WriteLine("Graphic max printable px: " + printerWidthInPixels.ToString());

                            // Constrain to physical printer width
                            Bitmap bmResized = new Bitmap(rawImage, new Size(printerWidthInPixels, rawImage.Height * printerWidthInPixels / rawImage.Width));

                            // The image has been scaled to printerWidthInPixels with its height
                            // kept in proportion; for example, 1152 × 2000 at 576 becomes 576 ×
                            // 1000. EscPrinter.GetImageBytes takes a file path, so the scaled
                            // image goes through a temporary PNG that is deleted right after that
                            // call returns.
                            string tempGraphicPath = Path.GetTempFileName();
                            bmResized.Save(tempGraphicPath, ImageFormat.Png);
                            rawImage.Dispose();
                            bmResized.Dispose();

                            arrayBuilder.Append(emitter.CenterAlign());
                            IEnumerable<byte> imageBytes = EscPrinter.GetImageBytes(tempGraphicPath, 0, -1);
                            File.Delete(tempGraphicPath);
                            arrayBuilder.Append(imageBytes);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Graphic receipt error: " + ex.Message);
                            // Graphic errors are logged and rethrown, so nothing is written to the
                            // printer and OnMessage reports the error.
                            throw;
                        }
                    }
                }
                else
                {
                    // Image - Top Logo
                    if (!recieptJsonClass.topLogoBase64String.IsNullOrEmpty())
                    {
                        try
                        {
                            var rawImage = base64ImageToBitmap(recieptJsonClass.topLogoBase64String);

                            // Scale logo to a fixed width
                            int desiredWidth = 370;
                            // The logo is always scaled to 370 pixels wide, whatever the paper
                            // size, with its height in proportion.
                            Bitmap bmResized = new Bitmap(rawImage, new Size(desiredWidth, rawImage.Height * desiredWidth / rawImage.Width));

                            string tempPathLogo = Path.GetTempFileName();
                            bmResized.Save(tempPathLogo, ImageFormat.Png);
                            rawImage.Dispose();
                            bmResized.Dispose();

                            arrayBuilder.Append(emitter.CenterAlign());
                            IEnumerable<byte> logoBytes = EscPrinter.GetImageBytes(tempPathLogo, 0, -1);
                            File.Delete(tempPathLogo);
                            arrayBuilder.Append(logoBytes);
                        }
                        catch (Exception ex)
                        {
                            // Logo errors are only logged, so a bad logo drops the image while the
                            // text still prints.
                            Console.WriteLine("Logo error: " + ex.Message);
                        }
                    }

                    var mergedContent = MergeColumnsInContent(recieptJsonClass.content);
                    Console.WriteLine("MergedContent count: " + mergedContent.Count);
                    if (mergedContent.Count > 0)
                    {
                        foreach (var item in mergedContent)
                        {
                            Content contentItem = JsonConvert.DeserializeObject<Content>(item.ToString());
                            bool isBoldEmpty = contentItem.bold.ToString().IsNullOrEmpty();
                            bool isUnderlineEmpty = contentItem.underline.ToString().IsNullOrEmpty();
                            bool isSizeEmpty = contentItem.size.ToString().IsNullOrEmpty();
                            bool isBarCodeEmpty = contentItem.barcode.ToString().IsNullOrEmpty();
                            bool isQrCodeEmpty = contentItem.qrcode.ToString().IsNullOrEmpty();

                            // As on the Bluetooth path, an unrecognised non-empty align sends no
                            // command and leaves the previous alignment in place.
                            if (!contentItem.align.ToString().IsNullOrEmpty())
                            {
                                if (contentItem.align == "left" || contentItem.align == "right" || contentItem.align == "center")
                                {
                                    if (contentItem.align == "left")
                                    {
                                        arrayBuilder.Append(emitter.LeftAlign());
                                    }
                                    else if (contentItem.align == "right")
                                    {
                                        arrayBuilder.Append(emitter.RightAlign());
                                    }
                                    else if (contentItem.align == "center")
                                    {
                                        arrayBuilder.Append(emitter.CenterAlign());
                                    }
                                    else
                                    {
                                        arrayBuilder.Append(emitter.LeftAlign());
                                    }
                                }
                            }
                            else
                            {
                                arrayBuilder.Append(emitter.LeftAlign());
                            }

                            // ESC ! sets every style at once, so each style keeps the ones set before it
                            PrintStyle style = PrintStyle.None;
                            if (!isSizeEmpty && contentItem.size.ToString().Equals("1"))
                            {
                                style = PrintStyle.DoubleWidth | PrintStyle.DoubleHeight;
                            }
                            else if (!isSizeEmpty && contentItem.size.ToString().Equals("2"))
                            {
                                style = PrintStyle.DoubleWidth | PrintStyle.DoubleHeight;
                            }
                            else if (!isSizeEmpty && contentItem.size.ToString().Equals("3"))
                            {
                                style = PrintStyle.Bold;
                            }
                            else
                            {
                                arrayBuilder.Append(emitter.SetStyles(PrintStyle.None));
                            }

                            if (!isBoldEmpty && !isUnderlineEmpty && contentItem.bold && contentItem.underline)
                            {
                                style |= PrintStyle.Bold | PrintStyle.Underline;
                                arrayBuilder.Append(emitter.SetStyles(style));
                            }
                            else if (!isBoldEmpty && !isUnderlineEmpty && contentItem.bold && !contentItem.underline)
                            {
                                style |= PrintStyle.Bold;
                                arrayBuilder.Append(emitter.SetStyles(style));
                            }
                            else if (!isBoldEmpty && !isUnderlineEmpty && contentItem.underline && !contentItem.bold)
                            {
                                style |= PrintStyle.Underline;
                                arrayBuilder.Append(emitter.SetStyles(style));
                            }
                            else
                            {
                                arrayBuilder.Append(emitter.SetStyles(style));
                            }

                            // Wrap text to the line length and print each line separately
                            string rawValue = contentItem.value.ToString();
                            // Values ending in a newline, which includes every merged column row,
                            // print as they are because their layout is already fixed; other
                            // values are wrapped to lineLength. The newline test then picks
                            // PrintLine for multi-line text and Print for a one-line value, which
                            // leaves the next item on the same printed line.
                            string printableValue = rawValue.EndsWith("\n") || rawValue.EndsWith("\r\n")
                                       ? rawValue
                                       : WrapText(rawValue, lineLength);
                            PrintTextWithNewLineHandling(arrayBuilder, emitter, printableValue, printableValue.Contains("\n"));

                            bool isBlankValue = string.IsNullOrWhiteSpace(contentItem.value.ToString());
                            // Barcode and QR output need blank text, while text on this path
                            // prints for every item regardless of fontType.
                            if (!isBarCodeEmpty && isBlankValue)
                            {
                                arrayBuilder.Append(emitter.SetBarcodeHeightInDots(300));
                                arrayBuilder.Append(emitter.SetBarWidth(barWidth));
                                arrayBuilder.Append(emitter.SetBarLabelPosition(BarLabelPrintPosition.None));
                                arrayBuilder.Append(emitter.PrintBarcode(BarcodeType.CODE128, contentItem.barcode.ToString(), BarcodeCode.CODE_B));
                                arrayBuilder.Append(emitter.PrintLine(""));
                            }

                            // QR codes use qrSize from the paper size and the 25 percent
                            // correction level; the size field only needs to be present.
                            if (!isQrCodeEmpty && isBlankValue && !isSizeEmpty)
                            {
                                arrayBuilder.Append(emitter.PrintQRCode(contentItem.qrcode.ToString(), TwoDimensionCodeType.QRCODE_MODEL2, qrSize, CorrectionLevel2DCode.PERCENT_25));
                                arrayBuilder.Append(emitter.PrintLine(""));
                            }

                            // Same rule as the Bluetooth path: newLines n adds n-1 blank lines.
                            if (!contentItem.newLines.ToString().IsNullOrEmpty() && contentItem.newLines > 1)
                            {
                                // minus 1 because printline creates new line.
                                for (int i = 0; i < (contentItem.newLines) - 1; i++)
                                {
                                    arrayBuilder.Append(emitter.PrintLine(""));
                                }
                            }

                            if (!contentItem.separator.ToString().IsNullOrEmpty())
                            {
                                arrayBuilder.Append(emitter.SetStyles(PrintStyle.None));
                                arrayBuilder.Append(emitter.LeftAlign());
                                // The separator fills lineLength; for example, "-" at paper size
                                // 80 gives 48 dashes. It is printed left-aligned so that it spans
                                // the whole line.
                                string lines = new string(contentItem.separator.ToString().ToCharArray()[0], lineLength);
                                arrayBuilder.Append(emitter.PrintLine(lines));
                            }
                            
                            arrayBuilder.Append(emitter.SetStyles(PrintStyle.None));
                        }
                    }

                    // The empty lines and the string of newlines and spaces feed paper after the
                    // last item, before the optional cut.
                    arrayBuilder.Append(emitter.LeftAlign());
                    arrayBuilder.Append(emitter.PrintLine(""));
                    arrayBuilder.Append(emitter.Print("\n \n \n \n \n "));
                    arrayBuilder.Append(emitter.PrintLine(""));
                    arrayBuilder.Append(emitter.PrintLine(" "));

                    if (!recieptJsonClass.autoCut.ToString().IsNullOrEmpty() && recieptJsonClass.autoCut)
                    {
                        arrayBuilder.Append(emitter.FullCut());
                    }
                }

                try
                {
                    // The network write is waited on synchronously, so OnMessage does not return
                    // until the bytes are sent or the write fails. Failures are logged and
                    // rethrown to OnMessage.
                    printer.WriteAsync(arrayBuilder.ToArray()).GetAwaiter().GetResult();
                    Console.WriteLine("Write successful");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Write FAILED: " + e.Message);
                    throw e;
                }
                arrayBuilder.Clear();
        }

        /// <summary>
        /// Characters per line that printByUSB uses for wrapping and separators. Several sizes map
        /// differently than in MergeColumnsInContent (58 gives 28 here but 37 there), and unlisted
        /// sizes get 39.
        /// </summary>
        private int GetPaperWidth(int paperSize)
        {
            if (paperSize == 50) return 24;
            else if (paperSize == 52) return 25;
            else if (paperSize == 54) return 26;
            else if (paperSize == 58) return 28;
            else if (paperSize == 62) return 30;
            else if (paperSize == 72) return 35;
            else if (paperSize == 76) return 45;
            else if (paperSize == 80) return 48;
            else if (paperSize == 84) return 51;
            else return 39;
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // USB PRINTER — direct USB, no network needed
        // ═══════════════════════════════════════════════════════════════════════════
        private void printByUSB(RecieptJsonClass recieptJsonClass)
        {
            // printerName is passed unchanged as the printer name, and text is encoded with the
            // IBM860 code page.
            ESC_POS_USB_NET.Printer.Printer printer = new ESC_POS_USB_NET.Printer.Printer(recieptJsonClass.printerName.ToString(), "IBM860");

            if (!recieptJsonClass.openDrawer.ToString().IsNullOrEmpty() && recieptJsonClass.openDrawer)
            {
                printer.OpenDrawer();
            }

            // Graphic mode prints only the drawer command and the image, then calls PrintDocument;
            // content, logo and cut are skipped.
            if (recieptJsonClass.isGraphic)
            {
                if (!recieptJsonClass.graphicReceipt.ToString().IsNullOrEmpty())
                {
                    try
                    {
                        var rawGraphic = new Bitmap(base64ImageToBitmap(recieptJsonClass.graphicReceipt.ToString()));
                        int graphicWidth = rawGraphic.Width;
                        int graphicHeight = rawGraphic.Height;

                        // Draw onto a white background
                        Bitmap whiteGraphic = new Bitmap(graphicWidth, rawGraphic.Height);
                        // The image is drawn over a white fill of the same size, so transparent
                        // areas come out white.
                        using (Graphics g = Graphics.FromImage(whiteGraphic))
                        {
                            g.FillRectangle(System.Drawing.Brushes.White, 0, 0, graphicWidth, rawGraphic.Height);
                            g.DrawImage(rawGraphic, 0, 0, graphicWidth, graphicHeight);
                        }
                        
                        printer.AlignCenter();
                        printer.Image(whiteGraphic);
                        printer.NewLines(3);
                        Console.WriteLine("Image printed successfully!!");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("An error occurred: " + e.Message);
                        // The error is logged and rethrown, so OnMessage reports it to the client.
                        throw;
                    }
                }
                // PrintDocument runs even when graphicReceipt is empty.
                printer.PrintDocument();
            }
            else
            {
                // Print Top Logo
                if (!recieptJsonClass.topLogoBase64String.ToString().IsNullOrEmpty())
                {
                    try
                    {
                        var rawLogo = new Bitmap(base64ImageToBitmap(recieptJsonClass.topLogoBase64String.ToString()));
                        
                        int originalWidth = rawLogo.Width;
                        
                        int emptyLeft = 0;
                        int emptyRight = 0;
                        
                        // White margins are added on both sides of the logo at its own size: 100
                        // pixels each for sizes up to 62, and 120 for larger or unlisted sizes.
                        // The size comes from the top-level paperSize, not from the content items.
                        // Example: a 300-wide logo at size 80 sits at x 120 on a 540-wide canvas.
                        switch (recieptJsonClass.paperSize)
                        {
                            case 50:
                            case 52:
                            case 54:
                            case 58:
                            emptyLeft = 100;
                            emptyRight = 100;
                            break;
                            case 62:
                            emptyLeft = 100;
                            emptyRight = 100;
                            break;
                            case 72:
                            case 76:
                            case 80:
                            case 84:
                            emptyLeft = 120;
                            emptyRight = 120;
                            break;
                            default:
                            emptyLeft = 120;
                            emptyRight = 120;
                            break;
                        }
                        int totalCanvasWidth = originalWidth + emptyLeft + emptyRight;
                        
                        Bitmap bmResized = new Bitmap(totalCanvasWidth, rawLogo.Height);
                        using (Graphics graphics = Graphics.FromImage(bmResized))
                        {
                            graphics.FillRectangle(System.Drawing.Brushes.White, 0, 0, totalCanvasWidth, rawLogo.Height);
                            graphics.DrawImage(rawLogo, emptyLeft, 0, originalWidth, rawLogo.Height);
                        }
                        
                        printer.AlignCenter();
                        printer.Image(bmResized);
                        printer.NewLines(1);
                        Console.WriteLine("Image printed successfully!!");
                    }
                    catch (Exception e)
                    {
                        // Logo failures are logged and printing continues with the content.
                        Console.WriteLine("An error occurred: " + e.Message);
                    }
                }
                
                var mergedContent = MergeColumnsInContent(recieptJsonClass.content);

                if (mergedContent.Count > 0)
                {
                    foreach (var item in mergedContent)
                    {
                        Content contentItem = JsonConvert.DeserializeObject<Content>(item.ToString());
                        // Width, bold and underline are reset at the start of every item so
                        // settings never carry over from the previous one.
                        printer.NormalWidth();
                        printer.BoldMode(PrinterModeState.Off);
                        printer.UnderlineMode(PrinterModeState.Off);

                        bool isValueEmpty = contentItem.value.ToString().IsNullOrEmpty();
                        bool isBoldEmpty = contentItem.bold.ToString().IsNullOrEmpty();
                        bool isUnderlineEmpty = contentItem.underline.ToString().IsNullOrEmpty();
                        bool isFontTypeEmpty = contentItem.fontType.ToString().IsNullOrEmpty();
                        bool isSizeEmpty = contentItem.size.ToString().IsNullOrEmpty();
                        bool isBarCodeEmpty = contentItem.barcode.ToString().IsNullOrEmpty();
                        bool isQrCodeEmpty = contentItem.qrcode.ToString().IsNullOrEmpty();

                        if (!contentItem.align.ToString().IsNullOrEmpty())
                        {
                            if (contentItem.align == "left")
                            {
                                printer.AlignLeft();
                            }
                            else if (contentItem.align == "right")
                            {
                                printer.AlignRight();
                            }
                            else if (contentItem.align == "center")
                            {
                                printer.AlignCenter();
                            }
                            else
                            {
                                printer.AlignLeft();
                            }
                        }
                        else
                        {
                            printer.AlignLeft();
                        }

                        // Size "1" and a missing size keep normal width, while "2" and "3" select
                        // DoubleWidth2 and DoubleWidth3.
                        if (!isSizeEmpty && contentItem.size.ToString().Equals("1"))
                        {
                            printer.NormalWidth();
                        }
                        else if (!isSizeEmpty && contentItem.size.ToString().Equals("2"))
                        {
                            printer.DoubleWidth2();
                        }
                        else if (!isSizeEmpty && contentItem.size.ToString().Equals("3"))
                        {
                            printer.DoubleWidth3();
                        }
                        else
                        {
                            printer.NormalWidth();
                        }

                        if (!isBoldEmpty && !isUnderlineEmpty && contentItem.bold && contentItem.underline)
                        {
                            printer.BoldMode(PrinterModeState.On);
                            printer.UnderlineMode(PrinterModeState.On);
                        }
                        else if (!isBoldEmpty && !isUnderlineEmpty && contentItem.bold && !contentItem.underline)
                        {
                            printer.BoldMode(PrinterModeState.On);
                        }
                        else if (!isBoldEmpty && !isUnderlineEmpty && contentItem.underline && !contentItem.bold)
                        {
                            printer.UnderlineMode(PrinterModeState.On);
                        }
                        else
                        {
                            printer.BoldMode(PrinterModeState.Off);
                            printer.UnderlineMode(PrinterModeState.Off);
                        }

                        // Unlike the other paths, a barcode prints whenever barcode is set, even
                        // alongside text, using Positions.NotPrint.
                        if (!isBarCodeEmpty)
                        {
                            printer.Code128(contentItem.barcode.ToString(), Positions.NotPrint);
                        }

                        // A QR code needs only qrcode and size, and it is always printed at
                        // QrCodeSize.Size1.
                        if (!isQrCodeEmpty && !isSizeEmpty)
                        {
                            printer.QrCode(contentItem.qrcode.ToString(), QrCodeSize.Size1);
                        }

                        // An item-level image prints only when the item has no text.
                        if (!contentItem.logoBase64String.ToString().IsNullOrEmpty() && isValueEmpty)
                        {
                            Bitmap bm = new Bitmap(base64ImageToBitmap(contentItem.logoBase64String.ToString()));
                            printer.Image(bm);
                        }

                        // The width is read again from the first content item for every item, so
                        // all items wrap to the same width.
                        int paperSize = (int)((JObject)recieptJsonClass.content[0])["paperSize"];
                        int paperWidth = GetPaperWidth(paperSize);

                        if (!isValueEmpty && !isFontTypeEmpty)
                        {
                            string rawVal = contentItem.value.ToString();
                            // Text needs a fontType to print; "A" and any unrecognised letter use
                            // FontA. Values ending in a newline, such as merged column rows, skip
                            // wrapping.
                            string printableVal = rawVal.EndsWith("\n") || rawVal.EndsWith("\r\n")
                                    ? rawVal
                                    : WrapText(rawVal, paperWidth);

                            Fonts font = Fonts.FontA;
                            if (contentItem.fontType.ToString().Equals("B")) font = Fonts.FontB;
                            else if (contentItem.fontType.ToString().Equals("C")) font = Fonts.FontC;
                            else if (contentItem.fontType.ToString().Equals("D")) font = Fonts.FontD;
                            else if (contentItem.fontType.ToString().Equals("E")) font = Fonts.FontE;

                            // Handle multi-line text — print each line individually
                            if (printableVal.Contains("\n"))
                            {
                                // Empty lines are skipped, so blank lines inside a value do not
                                // print on this path.
                                string[] lines = printableVal.Split(new[] { '\n' });
                                foreach (string line in lines)
                                {
                                    string cleanedLine = line.TrimEnd('\r');
                                    if (!string.IsNullOrEmpty(cleanedLine))
                                    {
                                        printer.Font(cleanedLine, font);
                                    }
                                }
                            }
                            else
                            {
                                printer.Font(printableVal, font);
                            }
                        }

                        // Here newLines n adds n blank lines rather than n-1 as on the other two
                        // paths, so a value of 1 already adds one.
                        if (contentItem.newLines.ToString().IsNullOrEmpty() == false && contentItem.newLines > 0)
                        {
                            printer.NewLines(contentItem.newLines);
                        }

                        if (!contentItem.separator.ToString().IsNullOrEmpty())
                        {
                            // The separator is the first character repeated paperWidth times in
                            // FontA; for example, "=" at size 80 gives 48.
                            char separator = contentItem.separator.ToCharArray()[0];
                            
                            // Separator spans the character width of the paper
                            string lines = new string(separator, paperWidth);
                            printer.Font(lines, Fonts.FontA);
                        }
                    }
                }

                // Five blank lines feed paper before the optional cut. PrintDocument then sends
                // the receipt and rethrows any failure to OnMessage.
                printer.AlignLeft();
                printer.NewLines(5);

                if (!recieptJsonClass.autoCut.ToString().IsNullOrEmpty() && recieptJsonClass.autoCut)
                {
                    printer.FullPaperCut();
                }

                try
                {
                    printer.PrintDocument();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        // Handles incoming messages
        protected override void OnMessage(MessageEventArgs e)
        {
            // Every failure in parsing or printing, from any channel, is caught below and sent
            // back as error JSON carrying the exception message, so the session keeps taking jobs.
            try
            {
                if (e.Data != null)
                {
                    Console.WriteLine("e.Data : " + e.Data);
                    RecieptJsonClass recieptJsonClass = JsonConvert.DeserializeObject<RecieptJsonClass>(e.Data);
                    var channel = "";

                    if (!recieptJsonClass.printerName.ToString().IsNullOrEmpty())
                    {
                        // A job with a printer name but no content prints nothing and answers
                        // success; printerType is still empty at this point.
                        if (recieptJsonClass.content == null || recieptJsonClass.content.Count == 0)
                        {
                            var responseSuccess = new
                            {
                                status = "success",
                                code = "200",
                                printerName = recieptJsonClass.printerName,
                                printerType = channel,
                                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                            };
                            Send(JsonConvert.SerializeObject(responseSuccess));
                            Console.WriteLine("Response sent: success");
                        }
                        else
                        {
                            // The channel is chosen by substring, and "IP=" is checked before
                            // "BLUETOOTH=". Any name containing neither reaches printByUSB through
                            // one of the two remaining branches. A successful print sends no reply
                            // from here.
                            if (recieptJsonClass.printerName.ToString().Contains("IP="))
                            {
                                channel = "IP";
                                printByIPAddress(recieptJsonClass);
                            }
                            else if (recieptJsonClass.printerName.ToString().Contains("BLUETOOTH="))
                            {
                                channel = "BLUETOOTH";
                                printByBluetooth(recieptJsonClass);
                            }
                            else if (!recieptJsonClass.printerName.ToString().Contains("USB="))
                            {
                                channel = "USB";
                                printByUSB(recieptJsonClass);
                            }
                            else if (!recieptJsonClass.printerName.ToString().Contains("IP=") && !recieptJsonClass.printerName.ToString().Contains("BLUETOOTH="))
                            {
                                channel = "USB";
                                printByUSB(recieptJsonClass);
                            }
                        }
                    }
                    else
                    {
                        var responseError = new
                        {
                            status = "error",
                            message = "Printer name is empty or not provided",
                            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        };
                        Send(JsonConvert.SerializeObject(responseError));
                    }
                    
                }
                else
                {
                    Console.WriteLine("e.Data was null");
                    var responseError = new
                    {
                        status = "error",
                        message = "No data received",
                        timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    Send(JsonConvert.SerializeObject(responseError));
                }
            }
            catch (Exception ex)
            {
                var responseError = new
                {
                    status = "error",
                    message = ex.Message,
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                Send(JsonConvert.SerializeObject(responseError));
                // The full exception, including its stack trace, goes to the console, while the
                // client receives only the message.
                Console.WriteLine(ex);
            }
        }
    }
}
