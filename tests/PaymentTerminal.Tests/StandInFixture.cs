using System;
using System.IO;
using PaymentTerminal.Config;
using TerminalStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaymentTerminal.Tests
{
    /// <summary>One card-machine stand-in on 127.0.0.1 (and a serial reader on a pty) for the tests that talk to it.</summary>
    public class StandInFixture : IDisposable
    {
        public const string Address = "127.0.0.1";
        public const string SilentAddress = "127.0.0.2"; // nothing serves here

        /// <summary>
        /// The process id keeps the serial path distinct between separate test processes.
        /// </summary>
        public string SerialPath { get; } = Path.Combine(Path.GetTempPath(), "edc-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        public StandIn StandIn { get; }

        public StandInFixture()
        {
            StandIn = new StandIn(Address, SerialPath);
        }

        public TerminalConfig Config(TerminalProviderType type, int port, string address = Address)
        {
            return new TerminalConfig { ProviderType = type, IpAddress = address, Port = port, ComPort = SerialPath, TimeoutSeconds = 10 };
        }

        public void Dispose()
        {
            StandIn.Dispose();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
