/*
 * Runs a card sale on an Innoviti UniPay terminal over a plain TCP socket by sending one
 * newline-terminated key=value command and reading one newline-terminated reply.
 * TestConnectionAsync and SaleAsync each open their own TcpClient and fall back to port 8081 when
 * the configured port is zero or negative. TestConnectionAsync also replaces the stored config, so
 * later sales go to whatever host was last tested. SaleAsync raises StatusChanged as
 * WaitingForCard, then Processing, then Approved or Declined, and returns a declined response
 * instead of throwing when it catches an exception. Refund, void and status queries return
 * UNSUPPORTED declines, while settlement and cancel report success without contacting the
 * terminal.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    public class InnovitiUniPayDriver : ITerminalProvider, IDisposable
    {
        /// <summary>
        /// Host, port and terminal id read by SaleAsync; loaded through TerminalConfig.Load when
        /// the constructor gets null, and overwritten by each TestConnectionAsync call.
        /// </summary>
        private TerminalConfig _config;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public string ProviderId => "InnovitiUniPay";
        public string DisplayName => "Innoviti UniPay (Local TCP Port 8081 / HTTP)";
        public TerminalProviderType ProviderType => TerminalProviderType.InnovitiUniPay;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public InnovitiUniPayDriver(TerminalConfig config = null)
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
                    // A port of 0 or below means unset and maps to 8081; any positive value is
                    // used as given.
                    int port = _config.Port > 0 ? _config.Port : 8081;
                    var connectTask = client.ConnectAsync(_config.IpAddress, port);
                    var delayTask = Task.Delay(3000, ct);
                    // Task.WhenAny never throws, so a refused connect, a connect slower than 3000
                    // ms or a cancelled token all fall through to the failure result below rather
                    // than into the catch; Connected is still checked because a faulted connect
                    // task also wins the race.
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && client.Connected)
                    {
                        sw.Stop();
                        return new ConnectionTestResult
                        {
                            IsSuccess = true,
                            Message = "Innoviti UniPay Bridge Connected & Ready",
                            LatencyMs = sw.ElapsedMilliseconds,
                            DeviceModel = "Innoviti UniPay POS",
                            TerminalId = _config.TerminalId
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions raised outside the race land here, such as one thrown
                // synchronously by ConnectAsync; the warning is logged and the failure result
                // below is returned.
                sw.Stop();
                _logger.Warn(ex, "Innoviti TestConnection failed");
            }
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Innoviti UniPay bridge not reachable on {_config.IpAddress}:{_config.Port}",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.WaitingForCard, "Connecting to Innoviti UniPay Terminal...", null, 0));
                int port = _config.Port > 0 ? _config.Port : 8081;
                using (var client = new TcpClient())
                {
                    // Uses the same 3000 ms figure as TestConnectionAsync, and passes the caller's
                    // token so a cancelled sale stops at the connect step.
                    await client.ConnectAsync(_config.IpAddress, port, 3000, ct);
                    using (var stream = client.GetStream())
                    {
                        // Scaling by 100 and casting to long drops any fraction below one paisa,
                        // so 150.75 becomes 15075 and 10.999 becomes 1099.
                        long amountInPaise = (long)(request.Amount * 100);
                        // For amount 150.75 and invoice INV1 this sends
                        // TXN_TYPE=SALE&AMOUNT=15075&INVOICE=INV1 followed by CR LF.
                        string command = $"TXN_TYPE=SALE&AMOUNT={amountInPaise}&INVOICE={request.InvoiceNumber}\r\n";
                        byte[] data = Encoding.UTF8.GetBytes(command);
                        await stream.WriteAsync(data, 0, data.Length, ct);

                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Processing, "Customer Authorizing on Innoviti Terminal...", null, 0));
                        byte[] buffer = new byte[2048];
                        // Passes '\n' as the reply's end byte; only the returned count of bytes is
                        // decoded, so leftover buffer contents are ignored.
                        int bytesRead = await stream.ReadReplyAsync(buffer, (byte)'\n', ct);
                        string response = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                        // Both tests are substring searches over the whole reply text, and either
                        // marker on its own counts as approval.
                        if (response.Contains("STATUS=APPROVED") || response.Contains("RESP_CODE=00"))
                        {
                            // The reply is split on '&' so that RRN, AUTH_CODE, CARD_TYPE and PAN
                            // can be looked up by key; the tender type is always reported as
                            // "Card".
                            var fields = TerminalReply.Fields(response, '&');
                            string rrn = TerminalReply.Value(fields, "RRN");
                            string auth = TerminalReply.Value(fields, "AUTH_CODE");
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Approved, "Innoviti Transaction Approved", null, 0));
                            return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, TerminalReply.Value(fields, "CARD_TYPE"), TerminalReply.Value(fields, "PAN"), _config.TerminalId, "Card");
                        }
                        else
                        {
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Declined, "Innoviti Transaction Declined", null, 0));
                            // Every reply without an approval marker gets the fixed code "51",
                            // whatever code the terminal actually sent.
                            return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "51", "Innoviti Transaction Declined");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Connect failures, timeouts, cancellation and socket errors all end here as an
                // EX_ERR decline carrying the exception message; no Declined event is raised on
                // this path, so listeners last saw WaitingForCard or Processing.
                _logger.Error(ex, "Innoviti Sale error");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        public Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            // Returns the decline at once without opening a connection.
            return Task.FromResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "UNSUPPORTED", "Refund not supported on Innoviti: refund on the terminal"));
        }

        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            // Copies the void into a RefundRequest, so a void gets the same UNSUPPORTED decline
            // and message as a refund.
            return RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        }

        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            // The amount is 0 because no transaction is looked up.
            return Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0m, "UNSUPPORTED", "Last status query not supported on Innoviti"));
        }

        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            // Reports success without any terminal traffic; the batch number is the local date as
            // yyyyMMdd, so every settlement on the same day gets the same number.
            return Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "Innoviti UniPay Batch Settled", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        }

        /// <summary>
        /// Returns true without sending anything; a running SaleAsync is stopped only through its
        /// own cancellation token.
        /// </summary>
        public Task<bool> CancelAsync() => Task.FromResult(true);

        /// <summary>
        /// There is nothing to release, because each call disposes its own TcpClient and stream.
        /// </summary>
        public void Dispose() { }
    }
}
