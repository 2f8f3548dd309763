// Card-machine stand-in (stubs/TerminalStandIn): what every bridge of the stand-in shares, a TCP listener on
// one loopback port that serves each connection on its own task.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalStandIn
{
    public abstract class Bridge : IDisposable
    {
        private readonly TcpListener _listener;

        protected Bridge(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
        }

        protected int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Called by each bridge once its own fields are set.</summary>
        protected void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        protected abstract void Serve(TcpClient client);

        /// <summary>Sends a reply in two pieces with a pause between, as a card machine's reply often arrives.</summary>
        public static void WriteInTwoPieces(Stream stream, byte[] reply)
        {
            int half = reply.Length / 2;
            stream.Write(reply, 0, half);
            stream.Flush();
            Thread.Sleep(100);
            stream.Write(reply, half, reply.Length - half);
            stream.Flush();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
