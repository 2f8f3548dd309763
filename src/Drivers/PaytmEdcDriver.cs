/*
 * Drives a card and QR payment terminal through an HTTP bridge on the local network. Each
 * ITerminalProvider operation becomes a JSON GET or POST against BaseUrl, and the JSON reply is
 * mapped onto ConnectionTestResult, PaymentResponse or BatchSettlementResult. One HttpClient
 * serves every call, so a bearer token installed by RefreshSessionTokenAsync travels on all later
 * requests. A sale runs SaleAsync → ExecuteSaleInternalAsync, which refreshes the token on an
 * expired-session reply and replays itself once with retry disabled. HTTP failures and exceptions
 * come back as declined or unsuccessful results instead of being thrown, while StatusChanged
 * reports sale progress.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    /// <summary>
    /// Driver for Paytm All-in-One EDC / Soundbox Smart POS.
    /// Connects to the HTTP REST Bridge running on the Paytm EDC Machine (LAN IP).
    /// </summary>
    public class PaytmEdcDriver : ITerminalProvider, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Created once in the constructor and reused for every request. Its default headers carry
        /// the session token, and Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Not readonly, because TestConnectionAsync swaps it. BaseUrl and every payload read it at
        /// call time, so later requests follow the newest config.
        /// </summary>
        private TerminalConfig _config;

        public string ProviderId => "PaytmEdc";
        public string DisplayName => "Paytm All-In-One EDC / Soundbox";
        public TerminalProviderType ProviderType => TerminalProviderType.PaytmEdc;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        /// <summary>
        /// A null config falls back to TerminalConfig.Load(). The timeout is at least 10 seconds:
        /// TimeoutSeconds 5 gives 10, and 30 gives 30. It is fixed here and does not change when
        /// TestConnectionAsync replaces the config.
        /// </summary>
        public PaytmEdcDriver(TerminalConfig config = null)
        {
            _config = config ?? TerminalConfig.Load();
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 10))
            };
        }

        /// <summary>
        /// Rebuilt from the current IpAddress and Port on every use, so it never caches an old
        /// address.
        /// </summary>
        private string BaseUrl => $"http://{_config.IpAddress}:{_config.Port}";

        /// <summary>
        /// Stores the given config first, so the probe and all later calls use its address. A
        /// success status with a JSON body yields IsSuccess true, with missing fields falling back
        /// to fixed text or the configured TerminalId. A non-success status yields IsSuccess false
        /// with the elapsed latency. So does any exception, including a body that is not JSON or a
        /// cancelled token.
        /// </summary>
        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            _config = config;
            var sw = Stopwatch.StartNew();
            try
            {
                var url = $"{BaseUrl}/checkStatus";
                var response = await _httpClient.GetAsync(url, ct);
                sw.Stop();

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(content);
                    return new ConnectionTestResult
                    {
                        IsSuccess = true,
                        Message = "Paytm EDC Bridge Connected & Ready",
                        LatencyMs = sw.ElapsedMilliseconds,
                        DeviceModel = json["deviceModel"]?.ToString() ?? "Paytm Smart POS",
                        SerialNumber = json["serialNumber"]?.ToString(),
                        TerminalId = json["tid"]?.ToString() ?? _config.TerminalId,
                        BatteryLevel = json["battery"]?.ToString(),
                        FirmwareVersion = json["version"]?.ToString()
                    };
                }
                return new ConnectionTestResult
                {
                    IsSuccess = false,
                    Message = $"Paytm Bridge HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                    LatencyMs = sw.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Stopped again here so LatencyMs measures time up to the failure when the
                // exception came before the earlier Stop.
                sw.Stop();
                _logger.Warn(ex, "Paytm TestConnection failed");
                return new ConnectionTestResult
                {
                    IsSuccess = false,
                    Message = $"Cannot connect to Paytm Bridge on {_config.IpAddress}:{_config.Port} ({ex.Message})",
                    LatencyMs = sw.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// Allows exactly one token refresh and replay. The replay passes canAutoRetry false, so a
        /// second expiry returns a result instead of looping.
        /// </summary>
        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            return await ExecuteSaleInternalAsync(request, ct, canAutoRetry: true);
        }

        /// <summary>
        /// The same POST both pushes the amount and waits for the customer's outcome, so the
        /// HttpClient timeout bounds the whole card or QR interaction. Every path returns a
        /// PaymentResponse: approved on status SUCCESS, declined with the bridge's code otherwise,
        /// HTTP_ERR on a non-success status, or EX_ERR on an exception.
        /// </summary>
        private async Task<PaymentResponse> ExecuteSaleInternalAsync(PaymentRequest request, CancellationToken ct, bool canAutoRetry = false)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                    TerminalStatusEnum.WaitingForCard, "Pushing amount to Paytm Card Machine / QR Screen..."));

                // The invoice number doubles as the order id, and the amount is sent as a
                // two-decimal string, so 150 becomes 150.00.
                var payload = new
                {
                    orderId = request.InvoiceNumber,
                    amount = request.Amount.ToString("F2"),
                    mid = _config.MerchantId,
                    tid = _config.TerminalId,
                    enableDynamicQr = _config.EnableDynamicQr,
                    currency = "INR"
                };

                var jsonStr = JsonConvert.SerializeObject(payload);
                var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                    TerminalStatusEnum.Processing, "Waiting for customer to Tap Card, Enter PIN or Scan UPI QR..."));

                var response = await _httpClient.PostAsync($"{BaseUrl}/initTransaction", content, ct);
                var respContent = await response.Content.ReadAsStringAsync();

                // Check for Session Token Expiration (e.g. 401 status)
                if (canAutoRetry && (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || 
                    respContent.Contains("SESSION_EXPIRED") || respContent.Contains("TOKEN_EXPIRED")))
                {
                    _logger.Warn("Paytm API session expired. Refreshing token and auto-retrying transaction...");
                    
                    TrayIconManager.Instance?.ShowNotification("Renewing Paytm Session",
                        "Terminal authentication token expired. Refreshing token with Paytm Bridge and auto-retrying payment...",
                        System.Windows.Forms.ToolTipIcon.Info);

                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                        TerminalStatusEnum.Processing, "Renewing Paytm session token & auto-retrying payment (please wait)..."));

                    // If the refresh fails or the caller has cancelled, control falls through. The
                    // original unauthorized or expired reply is then handled below like any other
                    // response.
                    bool refreshed = await RefreshSessionTokenAsync(ct);
                    if (refreshed && !ct.IsCancellationRequested)
                    {
                        // The replay rebuilds the payload and re-posts it with the new
                        // Authorization header. With retry off, its result is returned as is.
                        return await ExecuteSaleInternalAsync(request, ct, canAutoRetry: false);
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(respContent);
                    // Only a status equal to SUCCESS, ignoring case, approves. A missing status
                    // counts as a decline.
                    bool isApproved = json["status"]?.ToString().Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) ?? false;

                    if (isApproved)
                    {
                        // Several fields fall back to a second key: rrn to bankTxnId, and
                        // cardScheme to paymentMode. paymentMode itself defaults to Card, and tid
                        // always comes from the config.
                        var result = PaymentResponse.CreateApproved(
                            request.InvoiceNumber,
                            request.Amount,
                            rrn: json["rrn"]?.ToString() ?? json["bankTxnId"]?.ToString(),
                            authCode: json["authCode"]?.ToString(),
                            cardScheme: json["cardScheme"]?.ToString() ?? json["paymentMode"]?.ToString(),
                            maskedPan: json["maskedPan"]?.ToString(),
                            tid: _config.TerminalId,
                            paymentMode: json["paymentMode"]?.ToString() ?? "Card"
                        );
                        // Only approved results keep the raw bridge reply.
                        result.RawResponse = respContent;
                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                            TerminalStatusEnum.Approved, "Paytm Transaction Approved!"));
                        return result;
                    }
                    else
                    {
                        var err = json["responseMessage"]?.ToString() ?? "Transaction Declined by Bank";
                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                            TerminalStatusEnum.Declined, err));
                        // When the bridge sends no responseCode, the decline is recorded with code
                        // 51.
                        return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount,
                            json["responseCode"]?.ToString() ?? "51", err);
                    }
                }
                // Reached for a non-success HTTP status that was not retried or whose retry was
                // skipped.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount,
                    "HTTP_ERR", $"Paytm Bridge Error {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                // Timeouts and cancellation also land here, becoming an Error status event and an
                // EX_ERR decline instead of an exception.
                _logger.Error(ex, "Error processing Paytm Sale");
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                    TerminalStatusEnum.Error, ex.Message));
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        /// <summary>
        /// Posts the merchant id, terminal id and API key to /refreshToken. If the reply has a
        /// non-empty token or sessionToken, it becomes the Bearer header on the shared client for
        /// all later requests. A non-success status, a missing token or any exception returns false
        /// and leaves the previous header in place.
        /// </summary>
        private async Task<bool> RefreshSessionTokenAsync(CancellationToken ct = default)
        {
            try
            {
                _logger.Info("Refreshing Paytm session token with bridge...");
                var refreshPayload = new
                {
                    mid = _config.MerchantId,
                    tid = _config.TerminalId,
                    apiKey = _config.ApiKey
                };
                var content = new StringContent(JsonConvert.SerializeObject(refreshPayload), Encoding.UTF8, "application/json");
                var resp = await _httpClient.PostAsync($"{BaseUrl}/refreshToken", content, ct);
                if (resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    var json = JObject.Parse(body);
                    string newToken = json["token"]?.ToString() ?? json["sessionToken"]?.ToString();
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", newToken);
                        _logger.Info("Paytm session token refreshed successfully.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to refresh Paytm session token");
            }
            return false;
        }

        /// <summary>
        /// Sends the original RRN and auth code and approves only when the reply status is SUCCESS.
        /// Every other reply becomes a REF_FAIL decline, and an exception becomes EX_ERR. This path
        /// has no token retry and raises StatusChanged only at the start. An approved refund reuses
        /// the original RRN when the reply has none and reports a fixed masked PAN.
        /// </summary>
        public async Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(
                    TerminalStatusEnum.Processing, "Initiating Paytm Refund Reversal..."));

                var payload = new
                {
                    orderId = request.InvoiceNumber,
                    originalRrn = request.OriginalRrn,
                    originalAuthCode = request.OriginalAuthCode,
                    amount = request.Amount.ToString("F2"),
                    mid = _config.MerchantId
                };

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/refundTransaction", content, ct);
                var respContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(respContent);
                    bool isApproved = json["status"]?.ToString().Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) ?? false;
                    if (isApproved)
                    {
                        return PaymentResponse.CreateApproved(
                            request.InvoiceNumber,
                            request.Amount,
                            rrn: json["rrn"]?.ToString() ?? request.OriginalRrn,
                            authCode: json["authCode"]?.ToString(),
                            cardScheme: "Refund",
                            maskedPan: "**** **** **** ****",
                            tid: _config.TerminalId,
                            paymentMode: "Card"
                        );
                    }
                }
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "REF_FAIL", "Paytm refund declined");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error processing Paytm Refund");
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "EX_ERR", ex.Message);
            }
        }

        /// <summary>
        /// A void is sent as a refund of the same invoice, amount and original references, so the
        /// bridge receives a refundTransaction request.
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
        /// Returns an approved response only for a SUCCESS reply, using the bridge's amount or 0
        /// when it is absent. A 404, or a success status without SUCCESS, falls through to
        /// NOT_FOUND. Any other status gives HTTP_ERR and an exception gives EX_ERR, and every
        /// decline carries amount 0.
        /// </summary>
        public async Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/lastTransaction?invoice={invoiceNo}", ct);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(content);
                    if (json["status"]?.ToString().Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) ?? false)
                    {
                        return PaymentResponse.CreateApproved(invoiceNo,
                            Convert.ToDecimal(json["amount"] ?? 0),
                            rrn: json["rrn"]?.ToString(),
                            authCode: json["authCode"]?.ToString(),
                            cardScheme: json["scheme"]?.ToString() ?? "Card",
                            maskedPan: json["maskedPan"]?.ToString(),
                            tid: _config.TerminalId,
                            paymentMode: "Card");
                    }
                }
                else if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    return PaymentResponse.CreateDeclined(invoiceNo, 0, "HTTP_ERR", $"Paytm Bridge Error {(int)response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to get last transaction status from Paytm");
                return PaymentResponse.CreateDeclined(invoiceNo, 0, "EX_ERR", ex.Message);
            }
            return PaymentResponse.CreateDeclined(invoiceNo, 0, "NOT_FOUND", "No previous transaction record found");
        }

        /// <summary>
        /// Posts an empty JSON object. On success, the count and total come from the reply,
        /// defaulting to 0. The batch number falls back to today's local date as yyyyMMdd. A
        /// non-success status or an exception yields IsSuccess false with a fixed message.
        /// </summary>
        public async Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            try
            {
                var response = await _httpClient.PostAsync($"{BaseUrl}/settleBatch", new StringContent("{}", Encoding.UTF8, "application/json"), ct);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(content);
                    return new BatchSettlementResult 
                    { 
                        IsSuccess = true, 
                        Message = "Paytm EDC Batch Settled Successfully",
                        BatchNumber = json["batchNo"]?.ToString() ?? DateTime.Now.ToString("yyyyMMdd"),
                        TotalTransactions = Convert.ToInt32(json["totalCount"] ?? 0),
                        TotalAmount = Convert.ToDecimal(json["totalAmount"] ?? 0)
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error settling Paytm batch");
            }
            return new BatchSettlementResult { IsSuccess = false, Message = "Failed to settle Paytm batch" };
        }

        /// <summary>
        /// Asks the bridge to abort the pending transaction. It takes no cancellation token, so
        /// only the client timeout bounds it. It returns true only on a success status and false on
        /// any exception.
        /// </summary>
        public async Task<bool> CancelAsync()
        {
            try
            {
                var response = await _httpClient.PostAsync($"{BaseUrl}/cancelTransaction", new StringContent("{}", Encoding.UTF8, "application/json"));
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
