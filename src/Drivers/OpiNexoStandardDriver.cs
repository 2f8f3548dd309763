/*
 * Runs a card payment on an OPI/Nexo-style terminal over TCP by sending one CardServiceRequest XML
 * element on a single line and reading one newline-terminated reply. TestConnectionAsync and
 * SaleAsync each open their own TcpClient and use port 20002 when the configured port is not
 * positive. TestConnectionAsync also replaces the stored config that later sales connect to.
 * SaleAsync reports progress through StatusChanged, decides approval by searching the reply text
 * for success markers, and pulls the RRN, approval code, card circuit and PAN out as XML
 * attributes. Refund, void and last-status calls are declined as UNSUPPORTED, while settlement and
 * cancel return success without terminal traffic.
 */
using System;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    public class OpiNexoStandardDriver : ITerminalProvider, IDisposable
    {
        /// <summary>
        /// Read by SaleAsync for host, port and terminal id; loaded through TerminalConfig.Load
        /// when the constructor gets null, and replaced by every TestConnectionAsync call.
        /// </summary>
        private TerminalConfig _config;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public string ProviderId => "OpiNexoStandard";
        public string DisplayName => "Ingenico / Verifone / Worldline (OPI / Nexo TCP Standard)";
        public TerminalProviderType ProviderType => TerminalProviderType.OpiNexoStandard;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public OpiNexoStandardDriver(TerminalConfig config = null)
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
                    // Zero or negative Port selects 20002.
                    int port = _config.Port > 0 ? _config.Port : 20002;
                    var connectTask = client.ConnectAsync(_config.IpAddress, port);
                    var delayTask = Task.Delay(3000, ct);
                    // Because the awaited WhenAny cannot throw, a refused connect, a 3000 ms
                    // timeout or cancellation all reach the failure result below; the Connected
                    // check rejects a connect task that finished by faulting.
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && client.Connected)
                    {
                        sw.Stop();
                        return new ConnectionTestResult
                        {
                            IsSuccess = true,
                            Message = "OPI / Nexo Terminal Connected (Ingenico / Verifone / Worldline)",
                            LatencyMs = sw.ElapsedMilliseconds,
                            DeviceModel = "OPI Standard Terminal",
                            TerminalId = _config.TerminalId,
                            FirmwareVersion = "OPI Protocol v2.1"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches only what escapes the race itself, for example a synchronous throw from
                // ConnectAsync, and then falls through to the failure result.
                sw.Stop();
                _logger.Warn(ex, "OPI TestConnection failed");
            }
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Cannot connect to OPI/Nexo host at {_config.IpAddress}:{_config.Port}",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.WaitingForCard, "Sending OPI CardServiceRequest...", null, 0));
                int port = _config.Port > 0 ? _config.Port : 20002;
                using (var client = new TcpClient())
                {
                    // The 3000 ms value matches the test timeout, and the caller's token can abort
                    // the connect.
                    await client.ConnectAsync(_config.IpAddress, port, 3000, ct);
                    using (var stream = client.GetStream())
                    {
                        // Currency and invoice are escaped because they are written inside
                        // double-quoted XML attributes, where quotes, ampersands or angle brackets
                        // would otherwise break the element.
                        string currency = SecurityElement.Escape(request.CurrencySymbol);
                        string invoice = SecurityElement.Escape(request.InvoiceNumber);
                        // Unlike the integer minor units used by the other drivers, the amount
                        // goes out as a decimal with two places (150.75 gives Amount="150.75"),
                        // and the line ends with CR LF.
                        string xml = $"<?xml version=\"1.0\"?><CardServiceRequest RequestType=\"CardPayment\" Amount=\"{request.Amount:F2}\" Currency=\"{currency}\" Invoice=\"{invoice}\"/>\r\n";
                        byte[] data = Encoding.UTF8.GetBytes(xml);
                        await stream.WriteAsync(data, 0, data.Length, ct);

                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Processing, "Waiting for customer on Ingenico/Verifone terminal...", null, 0));
                        byte[] buffer = new byte[4096];
                        // Reads into a 4096-byte buffer with '\n' passed as the end byte; only the
                        // returned byte count is decoded.
                        int bytesRead = await stream.ReadReplyAsync(buffer, (byte)'\n', ct);
                        string response = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                        // These are plain substring checks, so any reply containing one of the
                        // three markers anywhere counts as approved.
                        if (response.Contains("OverallResult=\"Success\"") || response.Contains("APPROVED") || response.Contains("Result=\"Success\""))
                        {
                            // Each field is taken from the reply as the value of the named XML
                            // attribute, and the tender type is fixed as "ApplePay/NFC/Card".
                            string rrn = TerminalReply.Attribute(response, "RRN");
                            string auth = TerminalReply.Attribute(response, "ApprovalCode");
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Approved, "OPI Payment Approved", null, 0));
                            return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, TerminalReply.Attribute(response, "CardCircuit"), TerminalReply.Attribute(response, "CardPAN"), _config.TerminalId, "ApplePay/NFC/Card");
                        }
                        else
                        {
                            StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Declined, "OPI Payment Declined", null, 0));
                            // Every non-approved reply maps to code "51" with a generic message;
                            // the terminal's own reason is not passed on.
                            return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "51", "OPI Payment Declined");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure after the Connecting event, including cancellation, becomes an
                // EX_ERR decline carrying the exception text, and no Declined status is raised, so
                // listeners stay on the last progress state.
                _logger.Error(ex, "OPI Sale error");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        public Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            // Declined immediately; no connection is made.
            return Task.FromResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "UNSUPPORTED", "Refund not supported on OPI standard: refund on the terminal"));
        }

        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            // A void is turned into a refund, so it returns the same UNSUPPORTED decline as
            // RefundAsync.
            return RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        }

        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            // Returns amount 0 because no lookup happens.
            return Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0m, "UNSUPPORTED", "Querying last status not supported on OPI standard"));
        }

        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            // Success is reported without contacting the terminal, and the batch number is the
            // local date formatted as yyyyMMdd, repeated for every settlement on that day.
            return Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "OPI DayEnd Settlement Successful", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        }

        /// <summary>
        /// Always true and has no effect on a sale in progress; only the sale's own token can
        /// cancel it.
        /// </summary>
        public Task<bool> CancelAsync() => Task.FromResult(true);

        /// <summary>
        /// Empty because sockets live only within each call's using blocks.
        /// </summary>
        public void Dispose() { }
    }
}
