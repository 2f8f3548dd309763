using System.Threading.Tasks;
using PaymentTerminal.Config;
using PaymentTerminal.Core;
using PaymentTerminal.Drivers;
using TerminalStandIn;
using Xunit;

namespace PaymentTerminal.Tests
{
    // Each driver is built from a TerminalConfig as TerminalManager.InitializeProvider builds it, and talks
    // to the card-machine stand-in. Its rule: amounts ending in .51 are declined with code 51.
    [Collection("StandIn")]
    public class DriverTests
    {
        /// <summary>
        /// The shared fixture: xUnit builds a new DriverTests for each test but hands each one the
        /// same StandInFixture, so every test talks to the same CardMachine and its stored sales.
        /// </summary>
        private readonly StandInFixture _fx;

        public DriverTests(StandInFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// Only the invoice and amount are set; every other PaymentRequest field keeps its default.
        /// </summary>
        private static PaymentRequest Sale(string invoice, decimal amount) => new PaymentRequest { InvoiceNumber = invoice, Amount = amount };

        // Approves 250.00 with the card machine's RRN, auth code and card (returned for the caller's own checks)
        // and declines 100.51. The stand-in sends each TCP and serial reply in two pieces.
        private async Task<PaymentResponse> AssertApprovesThenDeclines(ITerminalProvider driver, string invoice)
        {
            // The "-A" and "-D" suffixes keep the two sales apart in the machine's invoice-keyed
            // store. 250.00 has minor units 00 and is approved; 100.51 gives Math.Round(10051) %
            // 100 = 51 and is declined.
            var approved = await driver.SaleAsync(Sale(invoice + "-A", 250m));
            var declined = await driver.SaleAsync(Sale(invoice + "-D", 100.51m));

            // The stored sale holds the RRN and auth code the machine drew at random, so a driver
            // that made up its own values, or read the wrong reply fields, fails the equality
            // checks below.
            var sale = _fx.StandIn.Machine.Find(invoice + "-A");
            Assert.True(approved.IsSuccess, approved.ErrorMessage);
            Assert.Equal(250m, approved.Amount);
            Assert.Equal(250m, sale.Amount);
            Assert.Equal(sale.Rrn, approved.RRN);
            Assert.Equal(sale.AuthCode, approved.ApprovalCode);
            Assert.Equal(sale.Scheme, approved.CardScheme);
            Assert.EndsWith(sale.Last4, approved.MaskedPan);
            Assert.False(declined.IsSuccess);
            Assert.Equal("51", declined.ErrorCode);
            // A declined charge returns null before anything is stored, so the "-D" invoice must
            // be absent; finding it would mean the decline went through as a sale.
            Assert.Null(_fx.StandIn.Machine.Find(invoice + "-D"));
            return approved;
        }

        [Fact]
        public async Task PineLabsSaleCarriesTheCardMachinesAnswer()
        {
            var approved = await AssertApprovesThenDeclines(new PineLabsPlutusDriver(_fx.Config(TerminalProviderType.PineLabsPlutus, 8082)), "PL-1");

            // The Pine Labs reply carries the machine's full masked PAN, so here the whole string
            // must match, not just its last four digits.
            Assert.Equal(_fx.StandIn.Machine.Find("PL-1-A").MaskedPan, approved.MaskedPan);
        }

        [Fact]
        public async Task PineLabsRefundIsApprovedAgainstTheOriginalRrnOrDeclined()
        {
            var driver = new PineLabsPlutusDriver(_fx.Config(TerminalProviderType.PineLabsPlutus, 8082));

            var refund = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "PL-2", Amount = 80m, OriginalRrn = "261210000001" });
            var declined = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "PL-3", Amount = 80.51m, OriginalRrn = "261210000002" });

            Assert.True(refund.IsSuccess);
            Assert.Equal("261210000001", refund.RRN);
            Assert.False(declined.IsSuccess);
            Assert.Equal("REF_FAIL", declined.ErrorCode);
        }

        // These drivers have no refund message: a refund is never reported approved without the terminal
        [Fact]
        public async Task RefundWhereTheDriverHasNoRefundMessageIsNotApproved()
        {
            // One request is reused for all five drivers; none of them should approve it.
            var refund = new RefundRequest { InvoiceNumber = "NOREF-1", Amount = 30m, OriginalRrn = "261210000009" };
            var drivers = new ITerminalProvider[]
            {
                new InnovitiUniPayDriver(_fx.Config(TerminalProviderType.InnovitiUniPay, 8081)),
                new PaxPosLinkDriver(_fx.Config(TerminalProviderType.PaxPosLink, 10009)),
                new OpiNexoStandardDriver(_fx.Config(TerminalProviderType.OpiNexoStandard, 20002)),
                new UsbCdcSerialTerminalDriver(_fx.Config(TerminalProviderType.UsbCdcSerial, 0)),
                new BluetoothSerialTerminalDriver(_fx.Config(TerminalProviderType.BluetoothSerial, 0))
            };

            foreach (var driver in drivers)
            {
                // Each driver must answer with the UNSUPPORTED code; an approval or any other code
                // fails the loop at that driver.
                Assert.Equal("UNSUPPORTED", (await driver.RefundAsync(refund)).ErrorCode);
            }
        }

        [Fact]
        public async Task InnovitiSale()
        {
            await AssertApprovesThenDeclines(new InnovitiUniPayDriver(_fx.Config(TerminalProviderType.InnovitiUniPay, 8081)), "INN-1");
        }

        [Fact]
        public async Task PaxSale()
        {
            await AssertApprovesThenDeclines(new PaxPosLinkDriver(_fx.Config(TerminalProviderType.PaxPosLink, 10009)), "PAX-1");
        }

        [Fact]
        public async Task OpiNexoSale()
        {
            await AssertApprovesThenDeclines(new OpiNexoStandardDriver(_fx.Config(TerminalProviderType.OpiNexoStandard, 20002)), "OPI-1");
        }

        [Fact]
        public async Task UsbCdcSerialConnectionAndSale()
        {
            var driver = new UsbCdcSerialTerminalDriver(_fx.Config(TerminalProviderType.UsbCdcSerial, 0));

            // The connection test runs on the same driver that then makes the sales, so a sale
            // must still succeed after it.
            var connection = await driver.TestConnectionAsync(_fx.Config(TerminalProviderType.UsbCdcSerial, 0));

            Assert.True(connection.IsSuccess, connection.Message);
            await AssertApprovesThenDeclines(driver, "USB-1");
        }

        [Fact]
        public async Task BluetoothSerialSale()
        {
            await AssertApprovesThenDeclines(new BluetoothSerialTerminalDriver(_fx.Config(TerminalProviderType.BluetoothSerial, 0)), "BT-1");
        }

        [Fact]
        public async Task PaytmConnectionTestReadsTheDeviceStatus()
        {
            var config = _fx.Config(TerminalProviderType.PaytmEdc, 8080);

            var result = await new PaytmEdcDriver(config).TestConnectionAsync(config);

            Assert.True(result.IsSuccess, result.Message);
            Assert.Equal(HttpProtocols.DeviceModel, result.DeviceModel);
            Assert.Equal(HttpProtocols.SerialNumber, result.SerialNumber);
            Assert.Equal(HttpProtocols.TerminalId, result.TerminalId);
            Assert.Equal("100%", result.BatteryLevel);
            Assert.Equal(HttpProtocols.Version, result.FirmwareVersion);
        }

        [Fact]
        public async Task PaytmRefundIsApprovedOrDeclined()
        {
            var driver = new PaytmEdcDriver(_fx.Config(TerminalProviderType.PaytmEdc, 8080));

            var refund = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "PTM-R1", Amount = 40m, OriginalRrn = "261210000003" });
            var declined = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "PTM-R2", Amount = 40.51m, OriginalRrn = "261210000004" });

            Assert.True(refund.IsSuccess);
            Assert.Equal(12, refund.RRN.Length);
            Assert.NotEqual("261210000003", refund.RRN);
            Assert.False(declined.IsSuccess);
            Assert.Equal("REF_FAIL", declined.ErrorCode);
        }

        [Fact]
        public async Task PaytmLastTransactionRecoversASaleTheMachineApprovedAndTellsAnUnreachableBridgeFromNoSale()
        {
            var driver = new PaytmEdcDriver(_fx.Config(TerminalProviderType.PaytmEdc, 8080));
            // The charge is made directly on the machine, bypassing the driver, so only the status
            // query can bring it back; 399.99 has minor units 99 and is approved.
            var sale = _fx.StandIn.Machine.Charge("PTM-L1", 399.99m); // approved on the machine while the POS lost the link

            var found = await driver.GetLastTransactionStatusAsync("PTM-L1");
            var missing = await driver.GetLastTransactionStatusAsync("PTM-L2");
            // Nothing answers on the silent address, so the query fails with EX_ERR rather than
            // NOT_FOUND; this is how an unreachable bridge is told apart from an invoice the
            // machine never approved.
            var unreachable = await new PaytmEdcDriver(_fx.Config(TerminalProviderType.PaytmEdc, 8080, StandInFixture.SilentAddress)).GetLastTransactionStatusAsync("PTM-L1");

            Assert.True(found.IsSuccess);
            Assert.Equal(399.99m, found.Amount);
            Assert.Equal(sale.Rrn, found.RRN);
            Assert.Equal(sale.AuthCode, found.ApprovalCode);
            Assert.Equal(sale.Scheme, found.CardScheme);
            Assert.Equal(sale.MaskedPan, found.MaskedPan);
            Assert.False(missing.IsSuccess);
            Assert.Equal("NOT_FOUND", missing.ErrorCode);
            Assert.False(unreachable.IsSuccess);
            Assert.Equal("EX_ERR", unreachable.ErrorCode);
        }

        // Port 0 (unset) is the bridge's default 9090; a refund the bridge answers FAILED (HTTP 200) is declined
        [Fact]
        public async Task RazorpayConnectionAndRefundOnTheDefaultPort()
        {
            var config = _fx.Config(TerminalProviderType.RazorpayPos, 0);
            var driver = new RazorpayPosDriver(config);

            var connection = await driver.TestConnectionAsync(config);
            var refund = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "RZP-R1", Amount = 60m, OriginalRrn = "261210000005" });
            var declined = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "RZP-R2", Amount = 60.51m, OriginalRrn = "261210000006" });

            Assert.True(connection.IsSuccess, connection.Message);
            Assert.True(refund.IsSuccess);
            // Razorpay reports a declined refund as REF_DECLINED, where the Pine Labs and Paytm
            // drivers report REF_FAIL.
            Assert.Equal("REF_DECLINED", declined.ErrorCode);
        }

        [Fact]
        public async Task StripeConnectionAndRefundOverTls()
        {
            var config = _fx.Config(TerminalProviderType.StripeLocal, 4443, "localhost");
            var driver = new StripeLocalDriver(config);

            var connection = await driver.TestConnectionAsync(config);
            var refund = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "STR-R1", Amount = 70m, OriginalRrn = "pi_261210000007" });
            var declined = await driver.RefundAsync(new RefundRequest { InvoiceNumber = "STR-R2", Amount = 70.51m, OriginalRrn = "pi_261210000008" });

            Assert.True(connection.IsSuccess, connection.Message);
            Assert.True(refund.IsSuccess, refund.ErrorMessage);
            Assert.Equal("REF_DECLINED", declined.ErrorCode);
        }

        [Fact]
        public async Task PayUConnectionAndTransactionQuery()
        {
            var config = _fx.Config(TerminalProviderType.PayUPos, 8085);
            var driver = new PayUPosDriver(config);
            // 149.5 gives 14950 % 100 = 50, so the machine approves it and keeps it under PAYU-Q1
            // for the query below.
            var sale = _fx.StandIn.Machine.Charge("PAYU-Q1", 149.5m);

            var connection = await driver.TestConnectionAsync(config);
            var found = await driver.GetLastTransactionStatusAsync("PAYU-Q1");
            var missing = await driver.GetLastTransactionStatusAsync("PAYU-Q2");
            var unreachable = await new PayUPosDriver(_fx.Config(TerminalProviderType.PayUPos, 8085, StandInFixture.SilentAddress)).GetLastTransactionStatusAsync("PAYU-Q1");

            Assert.True(connection.IsSuccess, connection.Message);
            // Only the device model and terminal id are checked for PayU's connection test.
            Assert.Equal(HttpProtocols.DeviceModel, connection.DeviceModel);
            Assert.Equal(HttpProtocols.TerminalId, connection.TerminalId);
            Assert.True(found.IsSuccess);
            Assert.Equal(149.5m, found.Amount);
            Assert.Equal(sale.Rrn, found.RRN);
            Assert.Equal(sale.MaskedPan, found.MaskedPan);
            Assert.Equal("NOT_FOUND", missing.ErrorCode);
            Assert.Equal("EX_ERR", unreachable.ErrorCode);
        }

        [Fact]
        public async Task ConnectionTestWhereNothingListensFailsWithTheDriversMessage()
        {
            string silent = StandInFixture.SilentAddress;
            var pineLabs = _fx.Config(TerminalProviderType.PineLabsPlutus, 8082, silent);
            var innoviti = _fx.Config(TerminalProviderType.InnovitiUniPay, 8081, silent);
            var pax = _fx.Config(TerminalProviderType.PaxPosLink, 10009, silent);
            var opi = _fx.Config(TerminalProviderType.OpiNexoStandard, 20002, silent);
            var paytm = _fx.Config(TerminalProviderType.PaytmEdc, 8080, silent);
            var serial = _fx.Config(TerminalProviderType.UsbCdcSerial, 0);
            // The "-missing" suffix gives a path that socat never linked, so opening the serial
            // port fails.
            serial.ComPort = _fx.SerialPath + "-missing";

            // Messages checked with StartsWith may go on after the shown text; Innoviti, PAX and
            // OPI messages must match exactly.
            Assert.StartsWith("Pine Labs Plutus bridge not running on 127.0.0.2:8082", (await new PineLabsPlutusDriver(pineLabs).TestConnectionAsync(pineLabs)).Message);
            Assert.Equal("Innoviti UniPay bridge not reachable on 127.0.0.2:8081", (await new InnovitiUniPayDriver(innoviti).TestConnectionAsync(innoviti)).Message);
            Assert.Equal("Cannot connect to PAX terminal at 127.0.0.2:10009", (await new PaxPosLinkDriver(pax).TestConnectionAsync(pax)).Message);
            Assert.Equal("Cannot connect to OPI/Nexo host at 127.0.0.2:20002", (await new OpiNexoStandardDriver(opi).TestConnectionAsync(opi)).Message);
            Assert.StartsWith("Cannot connect to Paytm Bridge on 127.0.0.2:8080", (await new PaytmEdcDriver(paytm).TestConnectionAsync(paytm)).Message);
            Assert.StartsWith("Failed to open serial port " + serial.ComPort, (await new UsbCdcSerialTerminalDriver(serial).TestConnectionAsync(serial)).Message);
        }
    }
}
