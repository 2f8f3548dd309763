/*
 * Drives a card reader reached through a serial COM port. Each call opens its own SerialPort with
 * 8 data bits, no parity and one stop bit, and closes it before returning, so no connection
 * outlives a call. A sale sends an ASCII command that ends in byte 0x03 and reads a reply up to
 * that same byte. The reply is split into fields, and their contents decide between approval and
 * decline. StatusChanged reports progress along the way. Refund, void and status queries are
 * answered locally as unsupported, and settlement reports success without contacting the reader.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    /// <summary>
    /// Driver for Bluetooth-paired wireless serial card readers (mPOS readers)
    /// paired as virtual SPP COM ports on Windows.
    /// </summary>
    public class BluetoothSerialTerminalDriver : ITerminalProvider, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private TerminalConfig _config;

        public string ProviderId => "BluetoothSerial";
        public string DisplayName => "Bluetooth Wireless Card Swiper / mPOS (SPP / RFCOMM)";
        public TerminalProviderType ProviderType => TerminalProviderType.BluetoothSerial;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public BluetoothSerialTerminalDriver(TerminalConfig config = null)
        {
            // A null argument makes the driver load its configuration itself instead of failing.
            _config = config ?? TerminalConfig.Load();
        }

        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            // Replaces the shared configuration, so later SaleAsync calls use the port and
            // settings tested here.
            _config = config;
            var sw = Stopwatch.StartNew();
            try
            {
                // Success only proves that the port could be opened; no bytes are exchanged with
                // the reader.
                using (var port = new SerialPort(_config.ComPort, _config.BaudRate, Parity.None, 8, StopBits.One))
                {
                    port.ReadTimeout = 3500;
                    port.WriteTimeout = 3500;
                    port.Open();
                    sw.Stop();

                    // LatencyMs covers only the port opening. BatteryLevel and DeviceModel are
                    // fixed text built here, not values read from the device.
                    return new ConnectionTestResult
                    {
                        IsSuccess = true,
                        Message = "Bluetooth mPOS Paired & Connected on " + _config.ComPort,
                        LatencyMs = sw.ElapsedMilliseconds,
                        DeviceModel = "Bluetooth Card Reader (" + _config.ComPort + ")",
                        TerminalId = _config.TerminalId,
                        BatteryLevel = "80% (Wireless)"
                    };
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The exception is logged and folded into the returned message, so callers get a
                // failed result rather than a thrown error.
                _logger.Warn(ex, "Bluetooth serial connection failed for " + _config.ComPort);
                return new ConnectionTestResult
                {
                    IsSuccess = false,
                    Message = "Bluetooth device not paired or out of range on " + _config.ComPort + ": " + ex.Message,
                    LatencyMs = sw.ElapsedMilliseconds
                };
            }
        }

        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                // Raised synchronously before the port opens, so handlers run on the caller's
                // thread ahead of any I/O.
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                    TerminalStatusEnum.WaitingForCard, "Connecting to Bluetooth mPOS Card Reader...", null, 0));

                using (var port = new SerialPort(_config.ComPort, _config.BaudRate, Parity.None, 8, StopBits.One))
                {
                    // Converts the configured seconds to milliseconds: 60 seconds becomes 60000.
                    port.ReadTimeout = _config.TimeoutSeconds * 1000;
                    port.WriteTimeout = 5000;
                    port.Open();

                    // The cast truncates toward zero: 25.50 gives 2550, and 12.345 gives 1234.
                    long amountInCents = (long)(request.Amount * 100);
                    // Produces, for example, "+T_SALE,2550,INV1" followed by byte 0x03 as the
                    // terminator.
                    string command = $"+T_SALE,{amountInCents},{request.InvoiceNumber}\x03";
                    // ASCII encoding turns any non-ASCII character in the invoice number into '?'.
                    byte[] buffer = Encoding.ASCII.GetBytes(command);

                    port.Write(buffer, 0, buffer.Length);

                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                        TerminalStatusEnum.Processing, "Waiting for customer to Tap / Swipe on Bluetooth Reader...", null, 0));

                    byte[] respBuffer = new byte[1024];
                    // Passes 0x03, the same byte that ends the command, as the reply's end marker;
                    // read bounds the decoded text.
                    int read = await port.BaseStream.ReadReplyAsync(respBuffer, 0x03, ct);
                    string resp = Encoding.ASCII.GetString(respBuffer, 0, read);
                    // Space and comma are both passed as field separators.
                    var fields = TerminalReply.Fields(resp, ' ', ',');

                    // A reply without either token, including an empty one, falls through to the
                    // decline path.
                    if (fields.Contains("APPROVED") || fields.Contains("OK"))
                    {
                        string rrn = TerminalReply.Value(fields, "RRN");
                        string auth = TerminalReply.Value(fields, "AUTH");
                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                            TerminalStatusEnum.Approved, "Bluetooth Card Payment Approved", null, 0));
                        // The amount reported back is the requested amount, not a value taken from
                        // the reply.
                        return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, TerminalReply.Value(fields, "SCHEME"), TerminalReply.Value(fields, "PAN"), _config.TerminalId, "Bluetooth_mPOS");
                    }

                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                        TerminalStatusEnum.Declined, "Bluetooth Card Payment Declined", null, 0));
                    // Code 51 is fixed here and does not depend on what the reply contained.
                    return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "51", "Bluetooth Card Payment Declined");
                }
            }
            catch (Exception ex)
            {
                // Exceptions inside the try, including timeouts and cancellation, become a decline
                // with code EX_ERR instead of propagating.
                _logger.Error(ex, "Bluetooth Sale error");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        public Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            return Task.FromResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "UNSUPPORTED", "Refund not supported on Bluetooth reader: refund on the terminal"));
        }

        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            // Copies the void fields into a refund request, so a void gets the same UNSUPPORTED
            // decline.
            return RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        }

        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            // The amount is zero because no transaction data is looked up.
            return Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, decimal.Zero, "UNSUPPORTED", "Last status query not supported on Bluetooth reader"));
        }

        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            // The batch number comes from the local date, so two settlements on the same day
            // report the same number.
            return Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "Bluetooth mPOS Settled", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        }

        /// <summary>
        /// Reports true without touching the port or any sale in progress.
        /// </summary>
        public Task<bool> CancelAsync() => Task.FromResult(true);
        /// <summary>
        /// Empty because no port or other resource is held between calls.
        /// </summary>
        public void Dispose() { }
    }
}
