// Stand-in for the printers of an outside ESC/POS library that no registry serves here.
// SerialPrinter: the Bluetooth printer is a device; its serial port (/dev/rfcomm0, or any file path)
// is opened as a file and each write is appended to it.
// ImmediateNetworkPrinter: sends the bytes by TCP to "host:port" (a bare host means port 9100).
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ESCPOS_NET
{
    public class SerialPrinter
    {
        private readonly string portName;

        public SerialPrinter(string portName, int baudRate)
        {
            this.portName = portName;
        }

        public void Write(byte[] data)
        {
            using (var port = new FileStream(portName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                port.Write(data, 0, data.Length);
                port.Flush();
            }
        }
    }

    public class ImmediateNetworkPrinterSettings
    {
        public string ConnectionString { get; set; }

        public string PrinterName { get; set; }
    }

    public class ImmediateNetworkPrinter
    {
        private readonly ImmediateNetworkPrinterSettings settings;

        public ImmediateNetworkPrinter(ImmediateNetworkPrinterSettings settings)
        {
            this.settings = settings;
        }

        public async Task WriteAsync(byte[] data)
        {
            string[] parts = settings.ConnectionString.Split(':');
            int port = parts.Length > 1 ? int.Parse(parts[1]) : 9100;
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(parts[0], port);
                NetworkStream stream = client.GetStream();
                await stream.WriteAsync(data, 0, data.Length);
                await stream.FlushAsync();
            }
        }
    }
}
