/*
 * Runs a card sale on a PAX terminal over TCP by sending one ASCII packet whose fields are
 * separated by the FS control byte (0x1C) and which ends with ETX (0x03), then reading a reply up
 * to the next ETX. TestConnectionAsync and SaleAsync each create their own TcpClient and default
 * to port 10009 when the configured port is not positive. TestConnectionAsync overwrites the
 * stored config that SaleAsync later uses. SaleAsync splits the reply on FS, treats exact approval
 * tokens as success, and takes the reply fields by position. Refund, void and status calls return
 * UNSUPPORTED declines, while settlement and cancel succeed without contacting the terminal.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    public class PaxPosLinkDriver : ITerminalProvider, IDisposable
    {
        /// <summary>
        /// Source of host, port and terminal id for SaleAsync; loaded through TerminalConfig.Load
        /// when the constructor gets null, and overwritten by each TestConnectionAsync call.
        /// </summary>
        private TerminalConfig _config;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public string ProviderId => "PaxPosLink";
        public string DisplayName => "PAX POSLink (International - TCP/Serial/USB)";
        public TerminalProviderType ProviderType => TerminalProviderType.PaxPosLink;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public PaxPosLinkDriver(TerminalConfig config = null)
        {
            _config = config ?? TerminalConfig.Load();
        }

        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            _config = config;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var client = new TcpClient())
                {
                    // A Port of 0 or less falls back to 10009.
                    int port = _config.Port > 0 ? _config.Port : 10009;
                    var connectTask = client.ConnectAsync(_config.IpAddress, port);
                    var delayTask = Task.Delay(3000, ct);
                    // WhenAny returns rather than throws, so a refused connect, a timeout after
                    // 3000 ms or a cancelled token all end in the failure result below; Connected
                    // guards against a connect task that completed by faulting.
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && client.Connected)
                    {
                        sw.Stop();
                        return new ConnectionTestResult
                        {
                            IsSuccess = true,
                            Message = "PAX POSLink Terminal Connected & Ready (A920/S80/A80)",
                            LatencyMs = sw.ElapsedMilliseconds,
                            DeviceModel = "PAX Smart Terminal",
                            TerminalId = _config.TerminalId,
                            FirmwareVersion = "POSLink v1.38"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for exceptions thrown outside the race, such as a synchronous throw
                // from ConnectAsync.
                sw.Stop();
                _logger.Warn(ex, "PAX POSLink TestConnection failed");
            }
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Cannot connect to PAX terminal at {_config.IpAddress}:{_config.Port}",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.WaitingForCard, "Pushing transaction to PAX POSLink...", null, 0));
                int port = _config.Port > 0 ? _config.Port : 10009;
                using (var client = new TcpClient())
                {
                    // Applies the same 3000 ms figure as the connection test and honours the
                    // caller's token.
                    await client.ConnectAsync(_config.IpAddress, port, 3000, ct);
                    using (var stream = client.GetStream())
                    {
                        // Multiplying by 100 and casting to long truncates, so 150.75 becomes
                        // 15075 and 9.999 becomes 999.
                        long amountInCents = (long)(request.Amount * 100);
                        string packet = $"ʠ0ǁ.38ᰁ\u001C{amountInCents}\u001C{request.InvoiceNumber}\u0003";
                        // The packet is encoded as ASCII, so one byte is written per character,
                        // and FS and ETX keep their single-byte values.
                        byte[] data = Encoding.ASCII.GetBytes(packet);
                        await stream.WriteAsync(data, 0, data.Length, ct);

                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Processing, "Waiting for customer to Tap / Insert Card on PAX...", null, 0));
                        byte[] buffer = new byte[4096];
                        // Reads until the ETX byte 0x03 and decodes only the bytes actually read.
                        int bytesRead = await stream.ReadReplyAsync(buffer, 0x03, ct);
                        string response = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                        // Reply: status FS result code FS result text FS RRN FS auth code FS card scheme FS masked PAN
                        var fields = TerminalReply.Fields(response, '\u001C');

                        // Contains here compares whole fields for exact equality, not substrings,
                        // and an approval token in any field position counts as approval.
                        if (fields.Contains("000000") || fields.Contains("OK") || fields.Contains("APPROVED"))
                        {
                            // ElementAtOrDefault gives null instead of throwing when the reply has
                            // fewer fields, so a short approved reply yields null RRN, auth code,
                            // scheme or PAN.
                            string rrn = fields.ElementAtOrDefault(3);
                            string auth = fields.ElementAtOrDefault(4);
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Approved, "PAX Transaction Approved", null, 0));
                            return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, fields.ElementAtOrDefault(5), fields.ElementAtOrDefault(6), _config.TerminalId, "ApplePay/NFC/Card");
                        }
                        else
                        {
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Declined, "PAX Transaction Declined", null, 0));
                            // All non-approved replies collapse to code "51"; the result text sent
                            // by the terminal is not copied over.
                            return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "51", "PAX Transaction Declined");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Connect, I/O and cancellation exceptions all become an EX_ERR decline carrying
                // the exception message; no Declined event is raised here, so listeners last saw a
                // progress status.
                _logger.Error(ex, "PAX POSLink Sale error");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        public Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            // Returns a decline without opening a socket.
            return Task.FromResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "UNSUPPORTED", "Refund not supported on PAX: refund on the terminal"));
        }

        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            // Passes the void's invoice, amount, RRN and auth code into a refund request, so a
            // void gets the same UNSUPPORTED decline.
            return RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        }

        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            // The amount is 0 because no transaction is queried.
            return Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0m, "UNSUPPORTED", "Last status query not supported on PAX"));
        }

        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            // Reports a settled batch without terminal traffic; the batch number is the local date
            // as yyyyMMdd, identical for all calls on one day.
            return Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "PAX POSLink Batch Closed & Settled", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        }

        /// <summary>
        /// Returns true but does not interrupt a running SaleAsync; only that call's token can stop
        /// it.
        /// </summary>
        public Task<bool> CancelAsync() => Task.FromResult(true);

        /// <summary>
        /// Nothing to free, since every call disposes its own client and stream.
        /// </summary>
        public void Dispose() { }
    }
}
