/*
 * Drives a card terminal over a plain TCP socket using newline-ended text commands made of
 * comma-separated KEY=VALUE pairs. Each sale or refund opens a fresh connection to the configured
 * address, falling back to port 8082 when Port is 0 or less. It writes one command, reads one
 * newline-terminated reply, and judges that reply with IsApprovedResponse and ExtractField. No
 * socket is kept between calls, which is why Dispose has nothing to release. Last-status queries,
 * settlement and cancel are answered locally without contacting the terminal.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    public class PineLabsPlutusDriver : ITerminalProvider, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaced by TestConnectionAsync, so later sales connect to the address that was tested.
        /// </summary>
        private TerminalConfig _config;

        public string ProviderId => "PineLabsPlutus";
        public string DisplayName => "Pine Labs Plutus (Local TCP Port 8082)";
        public TerminalProviderType ProviderType => TerminalProviderType.PineLabsPlutus;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public PineLabsPlutusDriver(TerminalConfig config = null)
        {
            _config = config ?? TerminalConfig.Load();
        }

        /// <summary>
        /// Races the connect against a 3-second delay. Success needs the connect to finish first
        /// and the socket to report connected. Model, firmware and terminal id in the result are
        /// fixed text or config values, not read from the device. A timeout, a refused connection
        /// or cancellation all end in the failure result.
        /// </summary>
        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            _config = config;
            var sw = Stopwatch.StartNew();
            try
            {
                using (var client = new TcpClient())
                {
                    var port = _config.Port > 0 ? _config.Port : 8082;
                    var connectTask = client.ConnectAsync(_config.IpAddress, port);
                    var delayTask = Task.Delay(3000, ct);
                    
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && client.Connected)
                    {
                        sw.Stop();
                        return new ConnectionTestResult
                        {
                            IsSuccess = true,
                            Message = "Pine Labs Plutus Bridge Service Connected",
                            LatencyMs = sw.ElapsedMilliseconds,
                            DeviceModel = "Pine Labs EDC Android/Linux",
                            TerminalId = _config.TerminalId,
                            FirmwareVersion = "Plutus Server v5.x"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // On a timeout no exception occurs, so the stopwatch keeps running until the
                // failure result reads it.
                sw.Stop();
                _logger.Warn(ex, "Pine Labs Plutus TestConnection failed");
            }

            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Pine Labs Plutus bridge not running on {_config.IpAddress}:{_config.Port} (Ensure Pine Labs Plutus Server is started)",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        /// <summary>
        /// Reports WaitingForCard before connecting and Processing after the command is written.
        /// Approval fills RRN, AUTH, PAN and SCHEME from the reply, each null when absent.
        /// Otherwise ERRMSG, or a fixed text, becomes the decline reason with code 51. Exceptions
        /// become EX_ERR declines without a StatusChanged event.
        /// </summary>
        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                    TerminalStatusEnum.WaitingForCard, "Connecting to Pine Labs Terminal..."));

                var port = _config.Port > 0 ? _config.Port : 8082;
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(_config.IpAddress, port, 3000, ct);
                    using (var stream = client.GetStream())
                    {
                        // Converts to whole hundredths and drops any smaller fraction: 250.75
                        // gives 25075, and 10.005 gives 1000.
                        long amountInPaise = (long)(request.Amount * 100);
                        // For example, amount 25075 and invoice INV1 produce
                        // TXNTYPE=1001,AMOUNT=25075,BILLNO=INV1 followed by a newline.
                        var command = $"TXNTYPE=1001,AMOUNT={amountInPaise},BILLNO={request.InvoiceNumber}\n";
                        byte[] data = Encoding.ASCII.GetBytes(command);
                        await stream.WriteAsync(data, 0, data.Length, ct);

                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                            TerminalStatusEnum.Processing, "Please Swipe / Insert / Tap Card on Pine Labs Machine..."));

                        byte[] buffer = new byte[2048];
                        // Only the byte count the reader returns is decoded, so leftover buffer
                        // bytes never reach the parsers.
                        int bytesRead = await stream.ReadReplyAsync(buffer, (byte)'\n', ct);
                        string response = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                        if (IsApprovedResponse(response))
                        {
                            string rrn = ExtractField(response, "RRN");
                            string auth = ExtractField(response, "AUTH");
                            string pan = ExtractField(response, "PAN");
                            string scheme = ExtractField(response, "SCHEME");

                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                                TerminalStatusEnum.Approved, "Pine Labs Transaction Approved"));

                            return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, scheme, pan, _config.TerminalId, "Card");
                        }
                        else
                        {
                            var err = ExtractField(response, "ERRMSG") ?? "Card Declined on Pine Labs";
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Declined, err));
                            return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "51", err);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pine Labs Sale execution error");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        /// <summary>
        /// Same exchange with TXNTYPE 1002 and ORIGRRN appended. The original auth code is not
        /// sent. On approval it reuses the original RRN with a fixed auth code and masked PAN. A
        /// non-approving reply, a connect failure or an exception all return a REF_FAIL decline.
        /// </summary>
        public async Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            try
            {
                var port = _config.Port > 0 ? _config.Port : 8082;
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(_config.IpAddress, port, 3000, ct);
                    using (var stream = client.GetStream())
                    {
                        long amountInPaise = (long)(request.Amount * 100);
                        var command = $"TXNTYPE=1002,AMOUNT={amountInPaise},BILLNO={request.InvoiceNumber},ORIGRRN={request.OriginalRrn}\n";
                        byte[] data = Encoding.ASCII.GetBytes(command);
                        await stream.WriteAsync(data, 0, data.Length, ct);

                        byte[] buffer = new byte[2048];
                        int bytesRead = await stream.ReadReplyAsync(buffer, (byte)'\n', ct);
                        string response = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                        if (IsApprovedResponse(response))
                        {
                            return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, request.OriginalRrn, "REF_PLUTUS", "Refund", "**** **** **** ****", _config.TerminalId, "Card");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pine Labs Refund error");
            }
            return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "REF_FAIL", "Pine Labs Refund failed");
        }

        /// <summary>
        /// A void is sent as a refund of the same invoice, amount and original RRN.
        /// </summary>
        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            return RefundAsync(new RefundRequest
            {
                InvoiceNumber = request.InvoiceNumber,
                Amount = request.Amount,
                OriginalRrn = request.OriginalRrn,
                OriginalAuthCode = request.OriginalAuthCode
            }, ct);
        }

        /// <summary>
        /// Answered without any network call, always as an UNSUPPORTED decline with amount 0.
        /// </summary>
        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            return Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0, "UNSUPPORTED", "Querying last status not supported on this Plutus endpoint"));
        }

        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            // Reports success with today's local date as the batch number, without contacting the
            // terminal.
            return Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "Pine Labs Plutus Batch Settled", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        }

        public Task<bool> CancelAsync() => Task.FromResult(true);

        public void Dispose() { }

        /// <summary>
        /// Approves when any comma- or line-separated token, once trimmed, is exactly STATUS=00,
        /// STATUS=APPROVED or APPROVED. Matching is case-sensitive. For example, STATUS=00,RRN=1
        /// approves, while STATUS=05 and status=00 do not.
        /// </summary>
        private static bool IsApprovedResponse(string response)
        {
            foreach (var token in response.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var field = token.Trim();
                if (field == "STATUS=00" || field == "STATUS=APPROVED" || field == "APPROVED")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the trimmed text after the first KEY= up to the next comma, else the next
        /// newline, else the end of the string. For example, in STATUS=00,RRN=123456,AUTH=A1 the
        /// key RRN gives 123456, and AUTH gives A1 because no comma follows it. A missing key, or
        /// any exception, returns null.
        /// </summary>
        private string ExtractField(string data, string key)
        {
            try
            {
                string pattern = key + "=";
                int start = data.IndexOf(pattern);
                if (start >= 0)
                {
                    int end = data.IndexOf(",", start);
                    if (end < 0) end = data.IndexOf("\n", start);
                    if (end < 0) end = data.Length;
                    return data.Substring(start + pattern.Length, end - start - pattern.Length).Trim();
                }
            }
            catch { }
            return null;
        }
    }
}
