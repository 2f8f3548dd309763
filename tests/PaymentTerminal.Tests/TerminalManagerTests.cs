using System.Linq;
using System.Threading.Tasks;
using PaymentTerminal.Config;
using PaymentTerminal.Core;
using PaymentTerminal.Drivers;
using Xunit;

namespace PaymentTerminal.Tests
{
    [Collection("StandIn")]
    public class TerminalManagerTests
    {
        private readonly StandInFixture _fx;

        public TerminalManagerTests(StandInFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void ActiveProviderFollowsTheProviderTypeAndUnknownTypesFallBackToTheSimulator()
        {
            Assert.IsType<OpiNexoStandardDriver>(new TerminalManager(_fx.Config(TerminalProviderType.OpiNexoStandard, 20002)).ActiveProvider);
            // A SquareTerminal config gets the simulator as its active provider, so the port it
            // carries never matters.
            Assert.IsType<VirtualSimulatorDriver>(new TerminalManager(_fx.Config(TerminalProviderType.SquareTerminal, 0)).ActiveProvider);
        }

        [Fact]
        public async Task ConnectionTestReachesTheStandInThroughTheManager()
        {
            var result = await new TerminalManager(_fx.Config(TerminalProviderType.PayUPos, 8085)).TestConnectionAsync();

            Assert.True(result.IsSuccess, result.Message);
            Assert.Equal("PayU POS Device Connected & Ready", result.Message);
        }

        [Fact]
        public async Task SettlementTotalsTheApprovedSalesSinceTheLastOne()
        {
            var manager = new TerminalManager(_fx.Config(TerminalProviderType.PaytmEdc, 8080));
            // This first settlement clears any approved sales that earlier tests left behind, so
            // the next batch counts only this test's sales.
            await manager.SettleBatchAsync();
            await new PineLabsPlutusDriver(_fx.Config(TerminalProviderType.PineLabsPlutus, 8082)).SaleAsync(new PaymentRequest { InvoiceNumber = "SET-1", Amount = 100.25m });
            _fx.StandIn.Machine.Charge("SET-2", 50m);
            _fx.StandIn.Machine.Charge("SET-3", 10.51m); // declined: not in the batch

            var batch = await manager.SettleBatchAsync();
            // Settling again straight away must open a new batch with nothing in it.
            var empty = await manager.SettleBatchAsync();

            Assert.True(batch.IsSuccess);
            Assert.Equal(2, batch.TotalTransactions);
            // The total is 100.25 plus 50, which makes 150.25; the declined 10.51 charge is not
            // included.
            Assert.Equal(150.25m, batch.TotalAmount);
            Assert.NotEqual(batch.BatchNumber, empty.BatchNumber);
            Assert.Equal(0, empty.TotalTransactions);
        }

        [Fact]
        public void UpdateConfigSavesItSwapsTheDriverAndSaysReady()
        {
            var manager = new TerminalManager(_fx.Config(TerminalProviderType.VirtualSimulator, 0));
            TerminalStatusUpdateEventArgs raised = null;
            // The handler keeps only the last event raised, so the assertion below sees the final
            // status.
            manager.StatusChanged += (s, e) => raised = e;

            manager.UpdateConfig(_fx.Config(TerminalProviderType.PineLabsPlutus, 8082));

            Assert.IsType<PineLabsPlutusDriver>(manager.ActiveProvider);
            // Loading from disk confirms that UpdateConfig saved the new config, and did not just
            // swap the driver.
            Assert.Equal(TerminalProviderType.PineLabsPlutus, TerminalConfig.Load().ProviderType);
            Assert.Equal(TerminalStatusEnum.Ready, raised.Status);
        }

        [Fact]
        public async Task AutoDetectionFindsTheFirstBridgeInProbeOrder()
        {
            var result = await TerminalAutoDetector.AutoDetectAndConfigureAsync(StandInFixture.Address);

            Assert.True(result.IsFound);
            Assert.Equal(TerminalProviderType.PaytmEdc, result.DetectedProvider);
            Assert.Equal(TerminalProviderType.PaytmEdc, result.Config.ProviderType);
            Assert.Equal(StandInFixture.Address, result.Config.IpAddress);
            Assert.Equal(8080, result.Config.Port);
        }

        [Fact]
        public async Task AutoDetectionWithNoBridgeGoesOnToTheComPorts()
        {
            // The ports are scanned before detection runs, so the expected outcome depends on what
            // this machine has.
            var ports = PortDiscoveryHelper.ScanPorts();

            // Nothing serves this address, so network probing finds nothing. Detection then either
            // picks the first scanned port as USB CDC serial or falls back to the simulator.
            var result = await TerminalAutoDetector.AutoDetectAndConfigureAsync(StandInFixture.SilentAddress);

            if (ports.Count > 0)
            {
                Assert.True(result.IsFound);
                Assert.Equal(TerminalProviderType.UsbCdcSerial, result.Config.ProviderType);
                Assert.Equal(ports.First().PortName, result.Config.ComPort);
            }
            else
            {
                Assert.False(result.IsFound);
                Assert.Equal(TerminalProviderType.VirtualSimulator, result.Config.ProviderType);
            }
        }
    }
}
