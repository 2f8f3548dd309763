/*
 * Drives a Stripe reader over HTTPS at the configured IP address and port, turning sale, refund
 * and void requests into JSON posts and turning the replies into PaymentResponse values. Sales go
 * through ExecuteSaleInternalAsync: on an unauthorized or token-expired reply it calls
 * RefreshConnectionTokenAsync once, then re-sends the same request with retry turned off. Every
 * HTTP call reads the shared _config, and TestConnectionAsync replaces it, so a connection test
 * changes the address, key and reader that later calls use. Void goes through the refund path,
 * while status queries, settlement and cancellation return fixed results without contacting the
 * reader.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Drivers
{
    /// <summary>
    /// Stripe Terminal Integration (Supports Stripe WisePOS E, BBPOS WisePad 3, Verifone P400 
    /// running Stripe Local / Cloud connection protocols).
    /// </summary>
    public class StripeLocalDriver : ITerminalProvider
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly System.Net.Http.HttpClient _httpClient;
        /// <summary>
        /// Every request reads this field. It starts from the constructor argument or
        /// TerminalConfig.Load() and is overwritten by each TestConnectionAsync call.
        /// </summary>
        private TerminalConfig _config;

        public string ProviderId => "StripeLocal";
        public string DisplayName => "Stripe Terminal (Local IP / Cloud Reader)";
        public TerminalProviderType ProviderType => TerminalProviderType.StripeLocal;

        public event EventHandler<TerminalStatusUpdateEventArgs>? StatusChanged;

        public StripeLocalDriver(TerminalConfig? config = null)
        {
            _config = config ?? TerminalConfig.Load();
            // This shared client is used only for the reader ping in TestConnectionAsync. Its
            // timeout is set once here with a floor of 10 seconds (a configured 3 gives 10, 30
            // gives 30) and does not follow later configuration changes.
            _httpClient = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 10))
            };
        }

        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            _config = config;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Supports Stripe Local network connection reader ping
                var resp = await _httpClient.GetAsync($"https://{_config.IpAddress}:{_config.Port}/v1/reader", ct);
                // Only a 2xx reply counts as connected. A non-success status, a TLS or network
                // failure, or cancellation throws and is reported as unreachable below.
                resp.EnsureSuccessStatusCode();
                sw.Stop();
                return new ConnectionTestResult
                {
                    IsSuccess = true,
                    Message = "Stripe Local Terminal Reader Connected",
                    LatencyMs = sw.ElapsedMilliseconds,
                    DeviceModel = "BBPOS WisePOS E / Verifone P400",
                    TerminalId = _config.TerminalId
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.Warn(ex, "Stripe Local TestConnection failed");
            }
            // This line is reached only after the catch block, because success returns inside the
            // try. The latency is the time until the failure.
            return new ConnectionTestResult { IsSuccess = false, Message = $"Cannot reach Stripe Reader on {_config.IpAddress}", LatencyMs = sw.ElapsedMilliseconds };
        }

        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            // Public sales allow one token-refresh retry. The nested call passes false, so a
            // second expired reply is judged as it is instead of being retried again.
            return await ExecuteSaleInternalAsync(request, ct, canAutoRetry: true);
        }

        private async Task<PaymentResponse> ExecuteSaleInternalAsync(PaymentRequest request, CancellationToken ct, bool canAutoRetry = false)
        {
            try
            {
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.WaitingForCard, "Pushing transaction to Stripe Local Reader..."));
                // Each sale builds its own client with a 5-second timeout floor. It adds the
                // bearer header only when an API key is configured, and that header never touches
                // the shared test client.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 5)) };
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_config.ApiKey}");
                }

                // Minor units come from truncation: 1250.50 becomes 125050, and 10.005 becomes
                // 1000.5 and then 1000, dropping the half unit.
                long amountInCents = (long)(request.Amount * 100m);
                var payload = new
                {
                    amount = amountInCents,
                    currency = "inr",
                    invoice_no = request.InvoiceNumber,
                    reader = _config.TerminalId
                };

                string json = JsonConvert.SerializeObject(payload);
                var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                var response = await http.PostAsync($"https://{_config.IpAddress}:{_config.Port}/v1/terminal/readers/process_payment_intent", content, ct);
                string respContent = await response.Content.ReadAsStringAsync();

                // Auto-refresh and auto-retry if connection token expired
                if (canAutoRetry && (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || respContent.Contains("connection_token_expired") || respContent.Contains("secret_expired")))
                {
                    _logger.Warn("Stripe Terminal connection token expired. Refreshing token and auto-retrying transaction...");
                    TrayIconManager.Instance?.ShowNotification("Renewing Stripe Reader Session", "Connection token expired. Creating fresh reader session and auto-retrying payment...", System.Windows.Forms.ToolTipIcon.Info);
                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Processing, "Renewing Stripe terminal connection token & auto-retrying (please wait)..."));

                    bool refreshed = await RefreshConnectionTokenAsync(ct);
                    if (refreshed && !ct.IsCancellationRequested)
                    {
                        return await ExecuteSaleInternalAsync(request, ct, canAutoRetry: false);
                    }
                }

                // Approval needs both a 2xx reply and a status of succeeded or requires_capture,
                // compared case-insensitively. Any other status, a missing status or a non-2xx
                // reply ends in the generic DECLINED response.
                if (response.IsSuccessStatusCode)
                {
                    var resJson = Newtonsoft.Json.Linq.JObject.Parse(respContent);
                    string status = resJson["status"]?.ToString() ?? "";
                    if (status.Equals("succeeded", StringComparison.OrdinalIgnoreCase) ||
                        status.Equals("requires_capture", StringComparison.OrdinalIgnoreCase))
                    {
                        // The payment intent id becomes the RRN, which RefundAsync later sends
                        // back as payment_intent. card_last4 is padded into a masked 16-digit
                        // form, and any missing field stays null.
                        string rrn = resJson["id"]?.ToString();
                        string auth = resJson["authorization_code"]?.ToString();
                        string pan = resJson["card_last4"] != null ? $"**** **** **** {resJson["card_last4"]}" : null;
                        string scheme = resJson["brand"]?.ToString();

                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Approved, "Stripe Terminal Payment Approved"));
                        return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, scheme, pan, _config.TerminalId, "Stripe_ApplePay");
                    }
                }

                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "DECLINED", "Payment declined on Stripe Reader");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Stripe Terminal Sale error");
                // Timeouts, network errors, cancellation and unparsable JSON bodies all land here
                // as HW_ERR. The message names the reader's address and port so the operator
                // checks the reader before charging again.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "HW_ERR", $"No readable reply from Stripe Reader on {_config.IpAddress}:{_config.Port} ({ex.Message}): check the reader before charging again");
            }
        }

        /// <summary>
        /// Returns true only when the connection_tokens post gets a 2xx reply whose JSON carries a
        /// non-empty secret. Every other outcome, including an exception, yields false, so the
        /// caller falls back to judging the original sale reply.
        /// </summary>
        private async Task<bool> RefreshConnectionTokenAsync(CancellationToken ct = default)
        {
            try
            {
                _logger.Info("Refreshing Stripe Terminal connection token...");
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 5)) };
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_config.ApiKey}");
                }

                var content = new System.Net.Http.StringContent("{}", System.Text.Encoding.UTF8, "application/json");
                var resp = await http.PostAsync($"https://{_config.IpAddress}:{_config.Port}/v1/terminal/connection_tokens", content, ct);
                if (resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    var json = Newtonsoft.Json.Linq.JObject.Parse(body);
                    string? secret = json["secret"]?.ToString();
                    if (!string.IsNullOrEmpty(secret))
                    {
                        _logger.Info("Stripe connection token refreshed successfully.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to refresh Stripe connection token");
            }
            return false;
        }

        /// <summary>
        /// Refunds against request.OriginalRrn as the payment intent, converting Amount to minor
        /// units by the same truncation that sales use.
        /// </summary>
        public async Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 5)) };
                if (!string.IsNullOrEmpty(_config.ApiKey))
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_config.ApiKey}");
                }

                var payload = new
                {
                    payment_intent = request.OriginalRrn,
                    amount = (long)(request.Amount * 100m)
                };
                string json = JsonConvert.SerializeObject(payload);
                var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                var response = await http.PostAsync($"https://{_config.IpAddress}:{_config.Port}/v1/refunds", content, ct);
                // The body is parsed only for 2xx replies. A missing status becomes an empty
                // string, which still passes the check below, so only an explicit failed or
                // canceled status rejects a 2xx reply.
                string status = response.IsSuccessStatusCode ? Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync())["status"]?.ToString() ?? "" : "";

                if (response.IsSuccessStatusCode && status != "failed" && status != "canceled")
                {
                    // Without an original RRN the response carries REF_STRIPE as its reference.
                    // The auth code, scheme and masked card are fixed text.
                    return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, request.OriginalRrn ?? "REF_STRIPE", "AUTH_REF", "Refund", "**** **** **** ****", _config.TerminalId, "Card");
                }
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "REF_DECLINED", "Refund declined on Stripe Reader");
            }
            catch (Exception ex)
            {
                // Unlike sales, refund errors are not logged here and return only the raw
                // exception message.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "HW_ERR", ex.Message);
            }
        }

        /// <summary>
        /// A void becomes a refund of the full stated amount against the original intent, so it
        /// follows every rule of RefundAsync.
        /// </summary>
        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default) => RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        /// <summary>
        /// This always returns a decline with code UNSUPPORTED and amount 0, without contacting the
        /// reader.
        /// </summary>
        public Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default) => Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0, "UNSUPPORTED", "Not supported"));
        /// <summary>
        /// Reports success without contacting the reader. The batch number is the local date as
        /// eight digits, year first.
        /// </summary>
        public Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default) => Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "Stripe Cloud Automatic Daily Payout", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        /// <summary>
        /// No request is sent, and cancellation always reports true.
        /// </summary>
        public Task<bool> CancelAsync() => Task.FromResult(true);

        public void Dispose()
        {
            // Only the shared test client is disposed here, because each per-call client is
            // disposed by its own using declaration.
            _httpClient?.Dispose();
        }
    }
}
