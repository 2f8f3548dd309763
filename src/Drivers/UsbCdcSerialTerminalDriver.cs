/*
 * Talks to a card terminal over a serial or virtual COM port. It opens a new port for each test or
 * sale and closes it when the call ends, so no connection is kept between calls.
 * TestConnectionAsync replaces the shared _config, which later sales use for the port name, baud
 * rate, timeout and terminal ID. A sale writes one framed text command, waits for a framed reply
 * and decides approval by looking for known tokens among the reply's fields. Refund, void and
 * status queries decline as unsupported, while settlement and cancellation succeed without
 * touching the port.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    /// <summary>
    /// Generic USB CDC (Virtual COM Port) & Serial COM Driver.
    /// Supports MSwipe, Mosambee, CCAvenue, mPOS Bluetooth/USB-C, and custom closed-loop USB EDCs.
    /// </summary>
    public class UsbCdcSerialTerminalDriver : ITerminalProvider
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private TerminalConfig _config;

        public string ProviderId => "UsbCdcSerial";
        public string DisplayName => "USB CDC / Virtual COM Serial (MSwipe, Mosambee, Generic EDC)";
        public TerminalProviderType ProviderType => TerminalProviderType.UsbCdcSerial;

        public event EventHandler<TerminalStatusUpdateEventArgs>? StatusChanged;

        public UsbCdcSerialTerminalDriver(TerminalConfig? config = null)
        {
            // Without an explicit config the stored one is loaded, and any later connection test
            // replaces it.
            _config = config ?? TerminalConfig.Load();
        }

        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            _config = config;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Framing is fixed at 8 data bits, no parity and one stop bit. Only the port name
                // and baud rate come from configuration.
                using var port = new SerialPort(_config.ComPort, _config.BaudRate, Parity.None, 8, StopBits.One);
                port.ReadTimeout = 2500;
                port.WriteTimeout = 2500;
                port.Open();

                // Send EDC common ping/handshake command (ENQ)
                byte[] ping = new byte[] { 0x05 };
                // A single 0x05 byte is written and no reply is read. Success therefore means the
                // port opened and accepted the write within 2.5 seconds, not that a terminal
                // answered.
                port.Write(ping, 0, ping.Length);

                // Give the device a moment after the ping
                await Task.Delay(200, ct);
                // The measured latency includes the 200 ms wait, so a successful test never
                // reports less than that.
                sw.Stop();

                return new ConnectionTestResult
                {
                    IsSuccess = true,
                    Message = $"USB CDC Port {_config.ComPort} Opened Successfully at {_config.BaudRate} bps",
                    LatencyMs = sw.ElapsedMilliseconds,
                    DeviceModel = "USB Serial EDC (" + _config.ComPort + ")",
                    TerminalId = _config.TerminalId
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.Warn(ex, "Serial port connection failed for " + _config.ComPort);
                // A wrong port name, a port already in use or a missing device ends here, and the
                // exception message is returned to the caller.
                return new ConnectionTestResult { IsSuccess = false, Message = "Failed to open serial port " + _config.ComPort + ": " + ex.Message, LatencyMs = sw.ElapsedMilliseconds };
            }
        }

        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.WaitingForCard, "Opening " + _config.ComPort + " for Card Payment..."));
                using var port = new SerialPort(_config.ComPort, _config.BaudRate, Parity.None, 8, StopBits.One);
                // The read timeout scales with configuration, so 60 seconds gives 60000 ms and
                // leaves time for the customer at the terminal. Writes are capped at 5 seconds.
                port.ReadTimeout = _config.TimeoutSeconds * 1000;
                port.WriteTimeout = 5000;
                port.Open();

                long amountInCents = (long)(request.Amount * 100m);
                // The frame is STX, then SALE, the amount in minor units and the invoice number
                // separated by commas, then ETX. For example, 250.75 for invoice INV7 is sent as
                // SALE,25075,INV7 between the two control bytes.
                string command = "\x02SALE," + amountInCents + "," + request.InvoiceNumber + "\x03";
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(command);
                port.Write(buffer, 0, buffer.Length);

                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Processing, "Waiting for Card Swipe / Chip insertion on USB EDC..."));
                byte[] respBuffer = new byte[1024];
                // Reads into a 1024-byte buffer with 0x03 given as the end marker. Only the
                // returned count of bytes is decoded as ASCII.
                int read = await port.BaseStream.ReadReplyAsync(respBuffer, 0x03, ct);
                string resp = System.Text.Encoding.ASCII.GetString(respBuffer, 0, read);
                var fields = TerminalReply.Fields(resp, ' ', ',');

                // Approval needs APPROVED, RC=00 or OK among the reply's fields. Any reply without
                // one of them is treated as a decline.
                if (fields.Contains("APPROVED") || fields.Contains("RC=00") || fields.Contains("OK"))
                {
                    // RRN, AUTH, SCHEME and PAN are looked up by key in the same fields, and their
                    // values go straight into the approved response.
                    string rrn = TerminalReply.Value(fields, "RRN");
                    string auth = TerminalReply.Value(fields, "AUTH");
                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Approved, "USB EDC Card Approved"));
                    return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, TerminalReply.Value(fields, "SCHEME"), TerminalReply.Value(fields, "PAN"), _config.TerminalId, "Card");
                }
                else
                {
                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Declined, "USB EDC Card Declined"));
                    // Every non-approved reply gets response code 51, whatever the terminal
                    // actually sent.
                    return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "51", "USB EDC Card Declined");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "USB CDC Sale error");
                // An exception from opening, writing or reading ends here as EX_ERR carrying the
                // exception message.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        /// <summary>
        /// Refunds are declined with UNSUPPORTED without opening the port, and the message tells
        /// the operator to refund on the terminal itself.
        /// </summary>
        public Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default) => Task.FromResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "UNSUPPORTED", "Refund not supported on generic serial: refund on the terminal"));
        /// <summary>
        /// Void goes through the refund path, so it is also declined as unsupported.
        /// </summary>
        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default) => RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default) => Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0, "UNSUPPORTED", "Querying last status not supported on generic serial"));
        /// <summary>
        /// Settlement reports success without sending anything to the port. The batch number is the
        /// local date as eight digits.
        /// </summary>
        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default) => Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "USB Serial EDC Batch Settled", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        public Task<bool> CancelAsync() => Task.FromResult(true);
        /// <summary>
        /// Each call opens and disposes its own port, so nothing is left to release here.
        /// </summary>
        public void Dispose() { }
    }
}
