// Card-machine stand-in (stubs/TerminalStandIn): stands in for the card machines and local bridges that the
// plug-in's drivers talk to, so that their code runs on this machine. Each protocol is served on its
// default port of one loopback address; one CardMachine decides every charge. Not a real terminal.
//   mono TerminalStandIn.exe [--address 127.0.0.1] [--serial /tmp/edc0]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TerminalStandIn
{
    public class StandIn : IDisposable
    {
        public const string CertificatePassword = "standin";

        private readonly List<IDisposable> _parts = new List<IDisposable>();

        public CardMachine Machine { get; } = new CardMachine();

        public StandIn(string address = "127.0.0.1", string serialPath = null)
        {
            var ip = IPAddress.Parse(address);
            string dir = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
            var certificate = new X509Certificate2(Path.Combine(dir, "localhost.pfx"), CertificatePassword);

            _parts.Add(new HttpBridge(ip, 8080, null, (r, q, b) => HttpProtocols.Paytm(Machine, r, q, b)));
            _parts.Add(new HttpBridge(ip, 9090, null, (r, q, b) => HttpProtocols.Razorpay(Machine, r, q, b)));
            _parts.Add(new HttpBridge(ip, 8085, null, (r, q, b) => HttpProtocols.PayU(Machine, r, q, b)));
            _parts.Add(new HttpBridge(ip, 4443, certificate, (r, q, b) => HttpProtocols.Stripe(Machine, r, q, b)));
            _parts.Add(new LineBridge(ip, 8082, (byte)'\n', line => LineProtocols.PineLabs(Machine, line)));
            _parts.Add(new LineBridge(ip, 8081, (byte)'\n', line => LineProtocols.Innoviti(Machine, line)));
            _parts.Add(new LineBridge(ip, 10009, 0x03, packet => LineProtocols.Pax(Machine, packet)));
            _parts.Add(new LineBridge(ip, 20002, (byte)'\n', xml => LineProtocols.Opi(Machine, xml)));
            if (serialPath != null)
            {
                _parts.Add(new SerialReader(serialPath, Machine));
            }
        }

        public void Dispose()
        {
            _parts.ForEach(p => p.Dispose());
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = "127.0.0.1", serialPath = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--address") address = args[i + 1];
                else if (args[i] == "--serial") serialPath = args[i + 1];
            }

            using (new StandIn(address, serialPath))
            {
                Console.WriteLine($"Card-machine stand-in on {address}: Paytm 8080, Razorpay 9090, PayU 8085, Stripe https 4443, " +
                    $"Pine Labs 8082, Innoviti 8081, PAX 10009, OPI 20002{(serialPath != null ? ", serial reader on " + serialPath : "")}. Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
