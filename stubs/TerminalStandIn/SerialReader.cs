// Card-machine stand-in (stubs/TerminalStandIn): a USB CDC or Bluetooth SPP card reader on a serial port.
// socat links two pseudo-terminals: the driver opens the given path as its COM port, and the stand-in
// answers on the other end (path + ".standin"). Not a real card reader. Needs socat (Linux).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TerminalStandIn
{
    public class SerialReader : IDisposable
    {
        private const byte Stx = 0x02, Etx = 0x03, Enq = 0x05;

        private readonly CardMachine _machine;
        private readonly string _path, _ownEnd;
        private readonly Process _socat;
        private readonly FileStream _input, _output;

        public SerialReader(string path, CardMachine machine)
        {
            _machine = machine;
            _path = path;
            _ownEnd = path + ".standin";
            File.Delete(_path);
            File.Delete(_ownEnd);
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={_path} pty,raw,echo=0,link={_ownEnd}") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(_path) && File.Exists(_ownEnd)); i++) Thread.Sleep(100);

            // Apart: one buffered stream for both would send what it read back with the reply
            _input = new FileStream(_ownEnd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _output = new FileStream(_ownEnd, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Frames end with ETX; an ENQ (the drivers' connection ping) gets no answer; a reply goes out in two pieces
        private void Serve()
        {
            var frame = new List<byte>();
            try
            {
                int b;
                while ((b = _input.ReadByte()) >= 0)
                {
                    if (b == Enq || b == Stx) continue;
                    if (b != Etx)
                    {
                        frame.Add((byte)b);
                        continue;
                    }
                    byte[] reply = Encoding.ASCII.GetBytes(Answer(Encoding.ASCII.GetString(frame.ToArray())) + (char)Etx);
                    frame.Clear();
                    Bridge.WriteInTwoPieces(_output, reply);
                }
            }
            catch (IOException)
            {
                // socat has gone: the port is closed
            }
        }

        /// <summary>SALE,cents,invoice (USB CDC, framed by STX) or +T_SALE,cents,invoice (Bluetooth).</summary>
        private string Answer(string command)
        {
            string[] fields = command.Split(',');
            if (fields.Length < 3 || (fields[0] != "SALE" && fields[0] != "+T_SALE") || !long.TryParse(fields[1], out long cents))
            {
                return "ERROR RC=30";
            }
            var sale = _machine.Charge(fields[2], cents / 100m);
            return sale == null ? $"DECLINED RC={CardMachine.DeclineCode}" : $"APPROVED RC=00 RRN={sale.Rrn} AUTH={sale.AuthCode} SCHEME={sale.Scheme} PAN=XXXX-XXXX-XXXX-{sale.Last4}";
        }

        public void Dispose()
        {
            try { _socat.Kill(); } catch (InvalidOperationException) { }
            _input.Dispose();
            _output.Dispose();
            File.Delete(_path);
            File.Delete(_ownEnd);
        }
    }
}
