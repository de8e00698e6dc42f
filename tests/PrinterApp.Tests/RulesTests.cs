/*
 * Checks the layout through the printed text. Lines are 37 characters for paper size 58 on the
 * network path and 28 on USB, 24 for size 50, and 48 for size 80 or 0.
 */
using Xunit;

namespace PrinterApp.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ColumnsMergeToTheWidthOfTheirPaperSize()
        {
            string printed = Service.PrintOverNetwork("{'content':[" +
                "{'value':'Name\\t','paperSize':58},{'value':'9.99\\n','align':'right','paperSize':58}," +
                "{'value':'a\\t','paperSize':50},{'value':'b\\t','align':'center','paperSize':50},{'value':'c\\n','paperSize':50}," +
                "{'value':'A very long product name that wraps\\t','paperSize':0},{'value':'1\\n','paperSize':0}," +
                "{'value':'Total\\t','paperSize':80},{'value':'','paperSize':80}]}");

            // The 37 characters split into columns of 19 and 18.
            Assert.Contains("Name".PadRight(19) + "9.99".PadLeft(18) + "\n", printed);
            Assert.Contains("a".PadRight(8) + "   b    " + "c".PadRight(8) + "\n", printed);
            // Text too long for its 24-character column wraps at a word, and the rest gets a full
            // 48-character line.
            Assert.Contains("A very long product name" + "1".PadRight(24) + "\n" + "that wraps".PadRight(48) + "\n", printed);
            Assert.Contains("Total".PadRight(48) + "\n", printed);
        }

        [Fact]
        public void LongValueWrapsAtWordsAndBreaksLongWords()
        {
            string printed = Service.PrintOverNetwork("{'content':[{'value':'Thank you for shopping with us today, please come again " + new string('W', 40) + "','paperSize':58}]}");

            // The 37-character first line stays unpadded, and the 40-character word breaks into 37
            // and 3.
            Assert.Contains(string.Join("\n", "Thank you for shopping with us today,", "please come again".PadRight(37), new string('W', 37), "WWW".PadRight(37)) + "\n", printed);
        }

        [Fact]
        public void SeparatorSpansThePaperWidth()
        {
            const string receipt = "{'content':[{'value':'','separator':'*','paperSize':58}]}";

            Assert.Contains("\u001Ba\0" + new string('*', 37) + "\n", Service.PrintOverNetwork(receipt));
            Assert.Contains("\u001BM\0" + new string('*', 28) + "\n", Service.PrintOverUsb(receipt));
        }

        [Fact]
        public void FormatColumnsSpreadsTabbedTextOverTheLine()
        {
            var service = new POSMSGES();

            // The 7 spaces spread over the two gaps as 4 and 3.
            Assert.Equal("A    B   C", service.FormatColumns("A\tB\tC", 10));
            // Text too long for its column is cut to fit, and a line without tabs passes through
            // unchanged, even past the width.
            Assert.Equal("Too  Z\nplain", service.FormatColumns("Toolong\tZ\nplain", 6));
            Assert.Equal("no tabs", service.FormatColumns("no tabs", 6));
        }
    }
}
