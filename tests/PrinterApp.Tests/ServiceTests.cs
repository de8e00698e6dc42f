/*
 * Checks the service from outside: the built program listens on the port it is given and stays up.
 * Each request gets a JSON reply with a status: success for a bare printer check, and error for a
 * missing printer name, bad JSON or an unreachable network printer.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterApp.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartPrintsWhereItListensAndKeepsRunning()
        {
            int port = Service.FreePort();
            // Runs the built PrinterApp.exe under mono with the port as its only argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterApp.exe") + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process program = Process.Start(start))
            {
                try
                {
                    Assert.Equal("Listening on ws://localhost:" + port + "/POSMSGES", program.StandardOutput.ReadLine());
                    // The program is still running after a second, because Main sleeps forever.
                    Assert.False(program.WaitForExit(1000));
                }
                finally
                {
                    // Kill sits in finally so the process ends even when an assertion fails.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void PrinterCheckAnswersSuccessWithThePrinterName()
        {
            JObject reply = Service.Reply("{\"printerName\":\"POS80(2)\",\"content\":[]}");

            Assert.Equal("success", (string)reply["status"]);
            Assert.Equal("200", (string)reply["code"]);
            Assert.Equal("POS80(2)", (string)reply["printerName"]);
        }

        [Fact]
        public void ErrorsAreAnswered()
        {
            JObject noPrinter = Service.Reply("{\"content\":[{\"value\":\"x\\n\"}]}");
            Assert.Equal("error", (string)noPrinter["status"]);
            Assert.Equal("Printer name is empty or not provided", (string)noPrinter["message"]);

            JObject notJson = Service.Reply("not json");
            Assert.Equal("error", (string)notJson["status"]);
            Assert.StartsWith("Unexpected character", (string)notJson["message"]);

            // Nothing listens on a free port, so the network print fails.
            JObject noNetworkPrinter = Service.Reply("{\"printerName\":\"IP=127.0.0.1:" + Service.FreePort() + "\",\"content\":[{\"value\":\"x\\n\",\"paperSize\":80}]}");
            Assert.Equal("error", (string)noNetworkPrinter["status"]);
        }
    }
}
