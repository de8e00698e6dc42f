/*
 * Starts a websocket server on the loopback address that hands every connection on /POSMSGES to a
 * POSMSGES service, then blocks forever.
 */
using System;
using System.Net;
using System.Threading;
using WebSocketSharp.Server;

namespace PrinterApp
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8181;
            StartServer(port);
            Console.WriteLine("Listening on ws://localhost:" + port + "/POSMSGES");
            Thread.Sleep(Timeout.Infinite);
        }

        public static WebSocketServer StartServer(int port)
        {
            // The server binds only to loopback and without TLS, so only local clients can reach
            // it.
            var server = new WebSocketServer(IPAddress.Loopback, port, false);
            server.AddWebSocketService<POSMSGES>("/POSMSGES");
            server.Start();
            return server;
        }
    }
}
