/*
 * Drives a payment terminal through a local HTTP bridge. Each operation builds a JSON body or
 * query to a path under BaseUrl, adds a Bearer header when an API key is configured, and maps the
 * reply's status and fields onto a PaymentResponse or ConnectionTestResult. Sale and refund catch
 * exceptions inside their request code and return a declined response, so callers get a result
 * object instead of an exception. Progress goes out through SafeRaiseStatus, which hops to the WPF
 * UI thread when needed. TestConnectionAsync replaces the stored config, so later calls use the
 * address and keys it was last given.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PaymentTerminal.Core;
using PaymentTerminal.Config;

namespace PaymentTerminal.Drivers
{
    /// <summary>
    /// PayU POS Terminal Driver — Connects to PayU POS / PayU Hub API / Local IP terminal.
    /// </summary>
    public class PayUPosDriver : ITerminalProvider, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One client is shared by every request this driver sends, so its timeout applies to all
        /// of them; Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Not readonly because TestConnectionAsync swaps it, and BaseUrl, credentials and IDs then
        /// follow the config last tested.
        /// </summary>
        private TerminalConfig _config;

        public string ProviderId => "PayUPos";
        public string DisplayName => "PayU POS / PayU Hub (Local IP / Cloud API)";
        public TerminalProviderType ProviderType => TerminalProviderType.PayUPos;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public PayUPosDriver(TerminalConfig config = null)
        {
            _config = config ?? TerminalConfig.Load();
            // The timeout is floored at 10 seconds: a configured 3 becomes 10, a 60 stays 60. A
            // sale that waits on the customer longer than this is cancelled by HttpClient and ends
            // in the catch of SaleAsync as EX_ERR.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 10))
            };
        }

        /// <summary>
        /// Rebuilt from the current config on each use, so a config swapped in by
        /// TestConnectionAsync takes effect on the next request.
        /// </summary>
        private string BaseUrl => $"http://{_config.IpAddress}:{_config.Port}";

        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            // The passed config is stored before probing, so it stays in place for later calls
            // even when the test fails.
            _config = config;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var url = $"{BaseUrl}/payu/device/status";
                var requestMsg = new HttpRequestMessage(HttpMethod.Get, url);
                // The header is added only for a non-empty key; otherwise the request goes out
                // without authorization.
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    requestMsg.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
                }
                
                var response = await _httpClient.SendAsync(requestMsg, ct);
                // Stopped right after the reply arrives, so LatencyMs covers the round trip but
                // not reading or parsing the body.
                sw.Stop();

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // A body that isn't a JSON object throws here and falls to the catch, giving
                    // the same failed result as an unreachable device.
                    var json = JObject.Parse(content);
                    // Missing reply fields fall back: model to a fixed label and tid to the
                    // configured TerminalId, while the other fields stay null.
                    return new ConnectionTestResult
                    {
                        IsSuccess = true,
                        Message = "PayU POS Device Connected & Ready",
                        LatencyMs = sw.ElapsedMilliseconds,
                        DeviceModel = json["model"]?.ToString() ?? "PayU Smart EDC",
                        SerialNumber = json["serialNumber"]?.ToString(),
                        TerminalId = json["tid"]?.ToString() ?? _config.TerminalId,
                        BatteryLevel = json["batteryLevel"]?.ToString(),
                        FirmwareVersion = json["firmwareVersion"]?.ToString()
                    };
                }
            }
            catch (Exception ex)
            {
                // Stopped again because an exception from SendAsync skips the earlier Stop; a
                // second Stop after a parse failure does no harm.
                sw.Stop();
                _logger.Warn(ex, "PayU POS TestConnection failed");
            }

            // Reached both on a non-success HTTP status and after an exception; the message quotes
            // the configured address, not the cause.
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Cannot connect to PayU POS bridge on {_config.IpAddress}:{_config.Port}. Please ensure PayU POS Desktop Agent is active.",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        /// <summary>
        /// Sends one sale and gets its outcome from the same HTTP call. The result is approved only
        /// when the HTTP status is a success and the reply's status is SUCCESS or APPROVED,
        /// compared ignoring case; every other path returns a declined response with an error code.
        /// </summary>
        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            // Raised before the try, which is safe because SafeRaiseStatus swallows its own
            // errors.
            SafeRaiseStatus(TerminalStatusEnum.WaitingForCard, "Pushing Payment to PayU POS...");
            
            try
            {
                var url = $"{BaseUrl}/payu/transaction/initiate";
                // Json.NET writes the anonymous type's property names as the JSON keys exactly as
                // spelled here.
                var payload = new
                {
                    merchantId = _config.MerchantId,
                    tid = _config.TerminalId,
                    invoiceNumber = request.InvoiceNumber,
                    amount = request.Amount,
                    customerUserName = request.CustomerName,
                    customerMobile = request.CustomerPhone,
                    enableDynamicQr = _config.EnableDynamicQr
                };

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var requestMsg = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    requestMsg.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
                }

                // Raised before sending because the reply only returns once the customer finishes
                // on the device, so this state is shown for the whole wait.
                SafeRaiseStatus(TerminalStatusEnum.PinEntry, "Customer presenting card/UPI on PayU terminal...");
                
                var response = await _httpClient.SendAsync(requestMsg, ct);
                // The body is read even on an error status so it can be quoted in the COMM_ERR
                // message below.
                var responseStr = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(responseStr);
                    // A missing status becomes an empty string, which matches neither accepted
                    // value and leads to the declined branch.
                    var status = json["status"]?.ToString() ?? "";
                    
                    if (status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) || 
                        status.Equals("APPROVED", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each field tries a second key when the first is absent; for example,
                        // bankRefNum is used when rrn is missing.
                        var rrn = json["rrn"]?.ToString() ?? json["bankRefNum"]?.ToString();
                        var authCode = json["authCode"]?.ToString() ?? json["txnId"]?.ToString();
                        var cardScheme = json["cardScheme"]?.ToString() ?? json["paymentMode"]?.ToString();
                        var maskedPan = json["maskedCardNumber"]?.ToString() ?? json["vpa"]?.ToString();
                        // The reply's amount takes precedence over the requested one: a request of
                        // 500 with a reply amount of 450 is approved for 450. A non-numeric amount
                        // makes Convert.ToDecimal throw into the catch, which returns EX_ERR.
                        var approvedAmount = json["amount"] != null ? Convert.ToDecimal(json["amount"]) : request.Amount;
                        
                        SafeRaiseStatus(TerminalStatusEnum.Approved, "Payment Approved via PayU");
                        return PaymentResponse.CreateApproved(
                            request.InvoiceNumber, 
                            approvedAmount, 
                            rrn, 
                            authCode, 
                            cardScheme, 
                            maskedPan, 
                            _config.TerminalId, 
                            json["walletType"]?.ToString()
                        );
                    }
                    else
                    {
                        // When the reply omits its error fields, the code DECLINED and a generic
                        // message are used.
                        var errCode = json["errorCode"]?.ToString() ?? "DECLINED";
                        var errMsg = json["errorMessage"]?.ToString() ?? "PayU Transaction Declined";
                        SafeRaiseStatus(TerminalStatusEnum.Declined, errMsg);
                        return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, errCode, errMsg);
                    }
                }
                else
                {
                    SafeRaiseStatus(TerminalStatusEnum.Declined, "PayU Communication Error");
                    // The numeric HTTP code and the raw body go into the message; a 502 reads
                    // "PayU POS HTTP 502: " followed by the body.
                    return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "COMM_ERR", $"PayU POS HTTP {(int)response.StatusCode}: {responseStr}");
                }
            }
            catch (Exception ex)
            {
                // Covers network failure, HttpClient timeout, cancellation through ct and JSON
                // parse errors; all of them become EX_ERR carrying the exception message.
                _logger.Error(ex, "PayU POS SaleAsync Exception");
                SafeRaiseStatus(TerminalStatusEnum.Declined, ex.Message);
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        /// <summary>
        /// Posts a refund that names the original sale by its RRN, sent as originalTransactionId.
        /// Approval needs a success HTTP status and a status of SUCCESS or APPROVED; unlike
        /// SaleAsync, no status event is raised on the declined or exception paths.
        /// </summary>
        public async Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            SafeRaiseStatus(TerminalStatusEnum.Processing, "Initiating PayU Refund...");
            
            try
            {
                var url = $"{BaseUrl}/payu/transaction/refund";
                var payload = new
                {
                    merchantId = _config.MerchantId,
                    tid = _config.TerminalId,
                    invoiceNumber = request.InvoiceNumber,
                    originalTransactionId = request.OriginalRrn,
                    amount = request.Amount,
                    reason = request.Reason
                };

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var requestMsg = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    requestMsg.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
                }

                var response = await _httpClient.SendAsync(requestMsg, ct);
                var responseStr = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(responseStr);
                    // A missing status becomes an empty string and falls through to the
                    // REFUND_FAILED return.
                    var status = json["status"]?.ToString() ?? "";
                    if (status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) || status.Equals("APPROVED", StringComparison.OrdinalIgnoreCase))
                    {
                        var rrn = json["rrn"]?.ToString();
                        var authCode = json["refundId"]?.ToString();
                        // As in a sale, the reply's amount wins over the requested amount, and a
                        // non-numeric value throws into the catch.
                        var refundedAmount = json["amount"] != null ? Convert.ToDecimal(json["amount"]) : request.Amount;
                        
                        SafeRaiseStatus(TerminalStatusEnum.Approved, "Refund Successful");
                        // The reply's refundId serves as the auth code, while scheme, masked-card
                        // and wallet values are fixed labels rather than read from the reply.
                        var resp = PaymentResponse.CreateApproved(request.InvoiceNumber, refundedAmount, rrn, authCode, "PayU-Reversal", "REFUND", _config.TerminalId, "Card");
                        // The original RRN is copied onto the response so the refund can be
                        // matched back to its sale.
                        resp.OriginalRrn = request.OriginalRrn;
                        return resp;
                    }
                }

                // Reached for a non-success HTTP status and for a success reply with any other
                // status; the raw body is appended to the message.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "REFUND_FAILED", "PayU Refund Rejected: " + responseStr);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "PayU RefundAsync error");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "REFUND_EX", ex.Message);
            }
        }

        /// <summary>
        /// Always declines with VOID_NOT_SUPP without contacting the device, so callers must
        /// reverse a sale through RefundAsync.
        /// </summary>
        public async Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            return await Task.FromResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "VOID_NOT_SUPP", "Void is handled via Refund in PayU POS"));
        }

        /// <summary>
        /// Looks up an earlier sale by invoice number to recover its outcome. Only status SUCCESS
        /// gives an approval. A 404, or a success reply with any other status, ends as NOT_FOUND;
        /// other HTTP errors give COMM_ERR; exceptions give EX_ERR.
        /// </summary>
        public async Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            try
            {
                var url = $"{BaseUrl}/payu/transaction/query?invoiceNumber={invoiceNo}";
                var requestMsg = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    requestMsg.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
                }
                var response = await _httpClient.SendAsync(requestMsg, ct);
                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(res);
                    // A missing status makes the null-conditional chain yield null, and the
                    // comparison with true treats that as not successful.
                    if (json["status"]?.ToString().Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // The amount becomes 0 when the reply has none, and the scheme and masked
                        // PAN fall back to "Card" and "****".
                        return PaymentResponse.CreateApproved(
                            invoiceNo, 
                            Convert.ToDecimal(json["amount"] ?? 0), 
                            json["rrn"]?.ToString(), 
                            json["authCode"]?.ToString(), 
                            json["cardScheme"]?.ToString() ?? "Card", 
                            json["maskedPan"]?.ToString() ?? "****", 
                            _config.TerminalId, 
                            "Card"
                        );
                    }
                }
                else if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    // The amount is 0m because no transaction amount is known on this path.
                    return PaymentResponse.CreateDeclined(invoiceNo, 0m, "COMM_ERR", $"PayU POS HTTP {(int)response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                return PaymentResponse.CreateDeclined(invoiceNo, 0m, "EX_ERR", ex.Message);
            }
            
            return PaymentResponse.CreateDeclined(invoiceNo, 0m, "NOT_FOUND", "No prior transaction found");
        }

        /// <summary>
        /// Makes no network call: it always reports success with zero totals and a batch number of
        /// "BATCH-" followed by the local date in yyMMdd form.
        /// </summary>
        public async Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            return await Task.FromResult(new BatchSettlementResult
            {
                IsSuccess = true,
                BatchNumber = "BATCH-" + DateTime.Now.ToString("yyMMdd"),
                TotalAmount = 0,
                TotalTransactions = 0,
                Message = "PayU automatically settles batches daily directly into merchant bank account."
            });
        }

        /// <summary>
        /// Posts an empty JSON object to the cancel path and returns true only for a success
        /// status, or false on an error status or any exception. It takes no token, so the call can
        /// only end by reply or client timeout.
        /// </summary>
        public async Task<bool> CancelAsync()
        {
            try
            {
                var url = $"{BaseUrl}/payu/transaction/cancel";
                var requestMsg = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    requestMsg.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
                }
                var response = await _httpClient.SendAsync(requestMsg);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// When called off the UI thread, it queues the event on the WPF dispatcher so handlers can
        /// touch the UI. InvokeAsync doesn't wait, so the driver carries on while the handler runs
        /// later. On the UI thread, or with no WPF Application, handlers run inline. Handler
        /// exceptions are swallowed on both paths so a failing subscriber can't turn a payment
        /// result into an error.
        /// </summary>
        private void SafeRaiseStatus(TerminalStatusEnum status, string msg)
        {
            try
            {
                var app = global::System.Windows.Application.Current;
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                {
                    app.Dispatcher.InvokeAsync(() =>
                    {
                        try { StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(status, msg, null, 0)); } catch { }
                    });
                }
                else
                {
                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(status, msg, null, 0));
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases only the shared client; the request messages are not disposed by this driver.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
