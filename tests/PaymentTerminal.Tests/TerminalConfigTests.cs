/*
 * These tests exercise TerminalConfig's save and load against the real config file next to the
 * assembly. One test saves a config and loads it back. The other checks what Load does when the
 * file is missing or cannot be parsed.
 */
using System.IO;
using PaymentTerminal.Config;
using Xunit;

namespace PaymentTerminal.Tests
{
    public class TerminalConfigTests
    {
        [Fact]
        public void SaveThenLoadReturnsTheSavedValues()
        {
            // Save writes to the same path that Load reads, so this overwrites any config left by
            // other tests.
            new TerminalConfig { ProviderType = TerminalProviderType.PineLabsPlutus, IpAddress = "127.0.0.1", Port = 8082, ComPort = "COM7", BaudRate = 115200, HighValueThreshold = 1234.5m }.Save();

            var loaded = TerminalConfig.Load();

            Assert.Equal(TerminalProviderType.PineLabsPlutus, loaded.ProviderType);
            Assert.Equal(8082, loaded.Port);
            Assert.Equal("COM7", loaded.ComPort);
            Assert.Equal(115200, loaded.BaudRate);
            Assert.Equal(1234.5m, loaded.HighValueThreshold);
        }

        [Fact]
        public void LoadWritesTheDefaultsWhereNoFileIsAndKeepsAnUnreadableFile()
        {
            string path = TerminalConfig.GetConfigFilePath();
            Assert.Equal(Path.GetDirectoryName(typeof(TerminalConfig).Assembly.Location), Path.GetDirectoryName(path));
            // The file is deleted so that Load has to take its missing-file path.
            File.Delete(path);

            var loaded = TerminalConfig.Load();

            Assert.Equal(TerminalProviderType.VirtualSimulator, loaded.ProviderType);
            Assert.Equal(9600, loaded.BaudRate);
            Assert.True(File.Exists(path));
            // The defaults are written as indented JSON, and this exact spacing is what the
            // assertion matches.
            Assert.Contains("\"DuplicateChargeWindowSeconds\": 15", File.ReadAllText(path));

            // This JSON is cut off mid-object. Load is expected to fall back to the defaults
            // rather than read ProviderType 2 from it.
            File.WriteAllText(path, "{ \"ProviderType\": 2, \"IpAddress\": ");
            Assert.Equal(TerminalProviderType.VirtualSimulator, TerminalConfig.Load().ProviderType);
            // The unreadable file is left exactly as it was, not replaced by the defaults.
            Assert.Equal("{ \"ProviderType\": 2, \"IpAddress\": ", File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
