/*
 * Drives a POS device over plain HTTP at its local address, using the configured port or 9090 when
 * unset. Sale, refund and token refresh each create a short-lived HttpClient, while the long-lived
 * _httpClient serves only the connection test. A sale answered as unauthorized, or with an expiry
 * marker in the body, triggers one session-token refresh and one retry. After that, the token
 * replaces the API key in the X-Api-Key header. Void runs as a refund, and the status query,
 * settlement and cancel answer locally without calling the device.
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
    /// Razorpay POS / Ezetap Driver — Communicates with Razorpay POS Machine (Ezetap App) over Local Network
    /// </summary>
    public class RazorpayPosDriver : ITerminalProvider, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only by TestConnectionAsync; sale, refund and refresh build their own clients.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Replaced by TestConnectionAsync, so addresses, IDs and the API key follow the config
        /// last tested.
        /// </summary>
        private TerminalConfig _config;
        private string _sessionToken; // from refresh_token; sent in place of the API key, which stays for the next refresh

        public string ProviderId => "RazorpayPos";
        public string DisplayName => "Razorpay POS / Ezetap (WebSocket / REST)";
        public TerminalProviderType ProviderType => TerminalProviderType.RazorpayPos;

        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public RazorpayPosDriver(TerminalConfig config = null)
        {
            _config = config ?? TerminalConfig.Load();
            // The timeout is floored at 10 seconds, so a configured 3 becomes 10.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 10)) };
        }

        /// <summary>
        /// A port of 0 or below falls back to 9090, while a set port such as 8080 is used as given.
        /// </summary>
        private int Port => _config.Port > 0 ? _config.Port : 9090;

        /// <summary>
        /// Probes GET /status, and any success status counts as connected. The body is not read, so
        /// the model is a fixed label and the TerminalId comes from config.
        /// </summary>
        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            // The config is stored before probing, so it stays in effect for later calls even if
            // the probe fails.
            _config = config;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var resp = await _httpClient.GetAsync($"http://{_config.IpAddress}:{Port}/status", ct);
                sw.Stop();

                if (resp.IsSuccessStatusCode)
                {
                    return new ConnectionTestResult
                    {
                        IsSuccess = true,
                        Message = "Razorpay POS / Ezetap Service Connected",
                        LatencyMs = sw.ElapsedMilliseconds,
                        DeviceModel = "Razorpay Smart POS",
                        TerminalId = _config.TerminalId
                    };
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.Warn(ex, "Razorpay POS TestConnection failed");
            }

            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Razorpay POS service not reachable on {_config.IpAddress}:{_config.Port}",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        /// <summary>
        /// The public entry allows one automatic retry after a session refresh.
        /// </summary>
        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            return await ExecuteSaleInternalAsync(request, ct, canAutoRetry: true);
        }

        /// <summary>
        /// Runs one push payment. canAutoRetry is true on the first call and false on the retry, so
        /// a sale posts at most twice. Approval needs a success status and a status of AUTHORIZED
        /// or SUCCESS, compared ignoring case; every other outcome is declined.
        /// </summary>
        private async Task<PaymentResponse> ExecuteSaleInternalAsync(PaymentRequest request, CancellationToken ct, bool canAutoRetry = false)
        {
            // We send the push-payment request via REST API
            try
            {
                // StatusChanged is raised directly on the calling thread with no exception guard,
                // so a throwing handler lands in the catch below and the sale returns HW_ERR.
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.WaitingForCard, "Pushing transaction to Razorpay POS / Ezetap...", null, 0));

                // A fresh client per call, disposed at scope end, has a 5-second timeout floor
                // rather than 10, and picks up whatever token is current when it is built.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 5)) };
                
                // Add credentials if configured
                if (!string.IsNullOrEmpty(_sessionToken ?? _config.ApiKey))
                {
                    // Once a refresh has succeeded, the session token is sent; before that the API
                    // key is sent; with neither, no header is added.
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", _sessionToken ?? _config.ApiKey);
                }

                var payload = new
                {
                    type = "push_payment",
                    amount = request.Amount,
                    reference_id = request.InvoiceNumber,
                    merchant_id = _config.MerchantId,
                    tid = _config.TerminalId
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await http.PostAsync($"http://{_config.IpAddress}:{Port}/push_payment", content, ct);
                // The body is read before any status check because the expiry markers are searched
                // for in it whatever the HTTP status.
                var respContent = await response.Content.ReadAsStringAsync();

                // Auto-Retry Login if Session/Unauthorized
                if (canAutoRetry && (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || respContent.Contains("TOKEN_EXPIRED") || respContent.Contains("AUTH_EXPIRED")))
                {
                    // The markers are plain substring matches, so a 200 reply containing
                    // TOKEN_EXPIRED also triggers a refresh. If the refresh fails or ct is
                    // cancelled, control falls through and the first reply is judged below.
                    _logger.Warn("Razorpay POS session expired. Refreshing token and auto-retrying transaction...");
                    // The null-conditional call skips the tray notification when no
                    // TrayIconManager instance exists.
                    TrayIconManager.Instance?.ShowNotification("Renewing Razorpay POS Session", "Device token expired. Refreshing POS credentials and auto-retrying payment...", System.Windows.Forms.ToolTipIcon.Info);
                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Processing, "Renewing Razorpay session token & auto-retrying payment (please wait)...", null, 0));

                    var refreshed = await RefreshSessionTokenAsync(ct);
                    if (refreshed && !ct.IsCancellationRequested)
                    {
                        // The retry passes canAutoRetry false so a second expiry can't loop, and
                        // its new client carries the refreshed token.
                        return await ExecuteSaleInternalAsync(request, ct, canAutoRetry: false);
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    // A body that isn't a JSON object throws here and ends as HW_ERR in the catch.
                    var resJson = JObject.Parse(respContent);
                    var status = resJson["status"]?.ToString() ?? "";
                    
                    if (status.Equals("AUTHORIZED", StringComparison.OrdinalIgnoreCase) || 
                        status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                    {
                        var rrn = resJson["rrn"]?.ToString();
                        var auth = resJson["auth_code"]?.ToString();
                        // A card_last4 of 1234 becomes "**** **** **** 1234"; when the field is
                        // absent, the PAN is null.
                        var pan = resJson["card_last4"] != null ? $"**** **** **** {resJson["card_last4"]}" : null;
                        var scheme = resJson["card_type"]?.ToString();

                        StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(TerminalStatusEnum.Approved, "Razorpay POS Transaction Approved", null, 0));
                        // The requested amount is reported as approved, because the reply's amount
                        // is not read.
                        return PaymentResponse.CreateApproved(
                            request.InvoiceNumber, request.Amount, rrn, auth, scheme, pan, _config.TerminalId, "Razorpay_POS"
                        );
                    }
                }
                
                // Covers a non-success HTTP status and a success reply with any other status, both
                // with one fixed message.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "DECLINED", "Card declined or cancelled on Razorpay POS");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Razorpay POS Sale error");
                // An exception such as a timeout leaves the device's outcome unknown, which is why
                // the message asks for the terminal to be checked before charging again.
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "HW_ERR", $"No readable reply from Razorpay POS on {_config.IpAddress}:{Port} ({ex.Message}): check the terminal before charging again");
            }
        }

        /// <summary>
        /// Posts the merchant ID, TID and configured API key without any auth header, and reads the
        /// token from token or session_token. Only a non-empty token is stored. It returns false on
        /// any failure and leaves the previous token in place.
        /// </summary>
        private async Task<bool> RefreshSessionTokenAsync(CancellationToken ct = default)
        {
            try
            {
                _logger.Info("Refreshing Razorpay POS device session token...");
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 5)) };
                
                var payload = new
                {
                    type = "refresh_token",
                    merchant_id = _config.MerchantId,
                    tid = _config.TerminalId,
                    api_key = _config.ApiKey
                };

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var resp = await http.PostAsync($"http://{_config.IpAddress}:{Port}/refresh_token", content, ct);

                if (resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    var json = JObject.Parse(body);
                    var newToken = json["token"]?.ToString() ?? json["session_token"]?.ToString();
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        _sessionToken = newToken;
                        _logger.Info("Razorpay POS session token refreshed successfully.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to refresh Razorpay POS session token");
            }
            return false;
        }

        /// <summary>
        /// Posts a refund tied to the original RRN. Approval needs a success status whose reply
        /// status is neither FAILED nor DECLINED, so a success reply with no status, such as {},
        /// counts as approved.
        /// </summary>
        public async Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 5)) };
                if (!string.IsNullOrEmpty(_sessionToken ?? _config.ApiKey))
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", _sessionToken ?? _config.ApiKey);
                }

                var payload = new { type = "refund", amount = request.Amount, reference_id = request.InvoiceNumber, original_rrn = request.OriginalRrn };
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await http.PostAsync($"http://{_config.IpAddress}:{Port}/refund", content, ct);
                // The body is parsed only on a success status, and a non-JSON success body throws
                // into the catch as HW_ERR.
                var status = response.IsSuccessStatusCode ? JObject.Parse(await response.Content.ReadAsStringAsync())["status"]?.ToString() ?? "" : "";
                if (response.IsSuccessStatusCode && !status.Equals("FAILED", StringComparison.OrdinalIgnoreCase) && !status.Equals("DECLINED", StringComparison.OrdinalIgnoreCase))
                {
                    // The reply supplies no RRN or auth code here: the original RRN, or REF_RZP
                    // when it is null, is reused, and the auth code, scheme and masked PAN are
                    // fixed labels.
                    return PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, request.OriginalRrn ?? "REF_RZP", "AUTH_REF", "Refund", "**** **** **** ****", _config.TerminalId, "Card");
                }
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "REF_DECLINED", "Refund declined on Razorpay POS");
            }
            catch (Exception ex)
            {
                return PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "HW_ERR", ex.Message);
            }
        }

        /// <summary>
        /// Maps the void onto a refund carrying the same invoice, amount, RRN and auth code,
        /// leaving Reason unset.
        /// </summary>
        public async Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default)
        {
            return await RefundAsync(new RefundRequest { InvoiceNumber = request.InvoiceNumber, Amount = request.Amount, OriginalRrn = request.OriginalRrn, OriginalAuthCode = request.OriginalAuthCode }, ct);
        }

        /// <summary>
        /// Always returns UNSUPPORTED with amount 0 and makes no device call.
        /// </summary>
        public async Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            return await Task.FromResult(PaymentResponse.CreateDeclined(invoiceNo, 0m, "UNSUPPORTED", "Not supported on Razorpay POS bridge"));
        }

        public async Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            // Reports success without contacting the device, with a batch number of the local date
            // in yyyyMMdd form.
            return await Task.FromResult(new BatchSettlementResult { IsSuccess = true, Message = "Razorpay POS Settled", BatchNumber = DateTime.Now.ToString("yyyyMMdd") });
        }

        /// <summary>
        /// Always reports success and sends nothing to the device.
        /// </summary>
        public async Task<bool> CancelAsync() => await Task.FromResult(true);

        /// <summary>
        /// Only the shared client needs disposing, because the per-call clients are disposed by
        /// their using declarations.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
