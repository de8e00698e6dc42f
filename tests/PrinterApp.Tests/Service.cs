using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrinterApp;
using WebSocketSharp;
using Xunit;

// Bluetooth printing broadcasts to every session: tests run one at a time so that no other test reads it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterApp.Tests
{
    /// <summary>The service as Program starts it, and a WebSocket client for it.</summary>
    public static class Service
    {
        private static readonly Lazy<int> Port = new Lazy<int>(() =>
        {
            int port = FreePort();
            Program.StartServer(port);
            return port;
        });

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sends each message on one new connection, then a printer check; returns the replies before the check's.</summary>
        public static List<string> Send(params string[] messages)
        {
            var replies = new BlockingCollection<string>();
            using (var socket = new WebSocket("ws://localhost:" + Port.Value + "/POSMSGES"))
            {
                socket.OnMessage += (sender, e) => replies.Add(e.Data);
                socket.Connect();
                foreach (string message in messages)
                {
                    socket.Send(message);
                }
                socket.Send("{\"printerName\":\"check\"}");
                var received = new List<string>();
                while (replies.TryTake(out string reply, 10000))
                {
                    if (reply.Contains("\"printerName\":\"check\"")) return received;
                    received.Add(reply);
                }
                throw new TimeoutException("no reply to the printer check");
            }
        }

        public static JObject Reply(string message) => JObject.Parse(Assert.Single(Send(message)));

        /// <summary>Prints a receipt to a listener on 127.0.0.1 standing in for the network printer; returns what it received.</summary>
        public static string PrintOverNetwork(string receipt)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                JObject message = JObject.Parse(receipt);
                message["printerName"] = "IP=127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.Empty(Send(message.ToString()));
                Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
                Assert.True(accepted.Wait(10000), "the printer got no connection");
                using (TcpClient client = accepted.Result)
                {
                    var bytes = new MemoryStream();
                    client.GetStream().CopyTo(bytes);
                    return Latin1(bytes.ToArray());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>Prints a receipt to a temporary file standing in for the USB printer; returns what it holds.</summary>
        public static string PrintOverUsb(string receipt)
        {
            string device = Path.GetTempFileName();
            JObject message = JObject.Parse(receipt);
            message["printerName"] = device;
            Assert.Empty(Send(message.ToString()));
            string printed = Latin1(File.ReadAllBytes(device));
            File.Delete(device);
            return printed;
        }

        public static string Latin1(byte[] bytes) => Encoding.GetEncoding(28591).GetString(bytes);

        /// <summary>A black PNG in base64.</summary>
        public static string Png(int width, int height)
        {
            using (var image = new Bitmap(width, height))
            using (var png = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.Black);
                }
                image.Save(png, ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
        }

        /// <summary>The header of a GS v 0 raster command of the given width in bytes and height in dots.</summary>
        public static string Raster(int widthBytes, int height) =>
            "\u001Dv0\0" + (char)(widthBytes % 256) + (char)(widthBytes / 256) + (char)(height % 256) + (char)(height / 256);
    }
}
