/*
 * Coordinates card-terminal payments through one shared manager obtained via Instance. It builds a
 * driver from the configured provider type and listens to that driver's status events, which it
 * republishes on the WPF dispatcher thread. A sale runs in a fixed order: fraud evaluation,
 * optional supervisor approval, marking the request in flight, the driver call, an integrity check
 * on approved responses, outcome recording, then audio and tray notifications. Refunds, status
 * recovery, settlement and cancellation pass straight to the active driver. Driver exceptions
 * become declined responses rather than being thrown to the caller. UpdateConfig replaces the
 * configuration and rebuilds the driver.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;
using PaymentTerminal.Drivers;

namespace PaymentTerminal
{
    public class TerminalManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards only the lazy creation in Instance; the other members of the class take no lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static TerminalManager _instance;

        /// <summary>
        /// Builds the shared manager on first access from the saved configuration. Later reads
        /// return that same object, and the lock stops two threads that arrive together from each
        /// building one.
        /// </summary>
        public static TerminalManager Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new TerminalManager(PaymentTerminal.Config.TerminalConfig.Load());
                    }
                    return _instance;
                }
            }
        }

        public TerminalConfig CurrentConfig { get; private set; }
        public ITerminalProvider ActiveProvider { get; private set; }
        /// <summary>
        /// Sale and refund set this field directly to Processing and then to Idle without raising
        /// StatusChanged. Only values that come from the driver reach subscribers.
        /// </summary>
        public TerminalStatusEnum CurrentStatus { get; private set; } = TerminalStatusEnum.Idle;
        public string LastErrorMessage { get; private set; }
        public PaymentResponse LastPaymentResponse { get; private set; }

        /// <summary>
        /// Raised by OnProviderStatusChanged, which runs it on the WPF dispatcher thread when an
        /// application dispatcher exists, and once by UpdateConfig on the caller's thread.
        /// </summary>
        public event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;

        public TerminalManager(TerminalConfig config)
        {
            // A null argument falls back to the saved configuration, so CurrentConfig is never
            // null after construction, and InitializeProvider can read ProviderType safely.
            CurrentConfig = config ?? TerminalConfig.Load();
            InitializeProvider();
        }

        /// <summary>
        /// The new configuration is saved before the driver is rebuilt, so the saved file already
        /// matches the new mode even if driver creation fails and falls back to the simulator.
        /// </summary>
        public void UpdateConfig(TerminalConfig config)
        {
            CurrentConfig = config;
            CurrentConfig.Save();
            InitializeProvider();
            try
            {
                // Reports Idle for the simulator and Ready for any other provider type. The empty
                // catch keeps a failing subscriber from aborting a configuration change that has
                // already been saved.
                StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(CurrentConfig.ProviderType == TerminalProviderType.VirtualSimulator ? TerminalStatusEnum.Idle : TerminalStatusEnum.Ready, $"Mode changed to {CurrentConfig.ProviderType}"));
            }
            catch { }
        }

        /// <summary>
        /// Maps ProviderType to a driver built from CurrentConfig and subscribes to that driver's
        /// status events. If a driver constructor throws, the catch installs the simulator instead,
        /// so ActiveProvider is always set when this method returns.
        /// </summary>
        private void InitializeProvider()
        {
            try
            {
                // Releases the previous driver before a new one is created, so two drivers never
                // hold the same port or connection at the same time.
                ActiveProvider?.Dispose();

                switch (CurrentConfig.ProviderType)
                {
                    case TerminalProviderType.PaytmEdc:
                        ActiveProvider = new PaytmEdcDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.PineLabsPlutus:
                        ActiveProvider = new PineLabsPlutusDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.InnovitiUniPay:
                        ActiveProvider = new InnovitiUniPayDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.PaxPosLink:
                        ActiveProvider = new PaxPosLinkDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.OpiNexoStandard:
                        ActiveProvider = new OpiNexoStandardDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.UsbCdcSerial:
                        ActiveProvider = new UsbCdcSerialTerminalDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.BluetoothSerial:
                        ActiveProvider = new BluetoothSerialTerminalDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.RazorpayPos:
                        ActiveProvider = new RazorpayPosDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.StripeLocal:
                        ActiveProvider = new StripeLocalDriver(CurrentConfig);
                        break;
                    case TerminalProviderType.PayUPos:
                        ActiveProvider = new PayUPosDriver(CurrentConfig);
                        break;
                    // The simulator type, the type listed directly below it, and any unlisted enum
                    // value all get the simulator driver. That simulator driver takes no
                    // configuration.
                    case TerminalProviderType.VirtualSimulator:
                    case TerminalProviderType.PhonePePos:
                    default:
                        ActiveProvider = new VirtualSimulatorDriver();
                        break;
                }

                if (ActiveProvider != null)
                {
                    ActiveProvider.StatusChanged += OnProviderStatusChanged;
                }

                _logger.Info($"TerminalManager initialized provider: {ActiveProvider?.DisplayName} ({CurrentConfig.ProviderType})");
            }
            catch (Exception ex)
            {
                // The simulator is constructed outside the try block, so an exception from it
                // would leave the constructor or UpdateConfig.
                _logger.Error(ex, "Failed to initialize active terminal provider. Falling back to Virtual Simulator.");
                ActiveProvider = new VirtualSimulatorDriver();
                ActiveProvider.StatusChanged += OnProviderStatusChanged;
            }
        }

        /// <summary>
        /// Records the driver's status first, on whatever thread raised it. It then forwards the
        /// event to subscribers on the UI thread, so WPF handlers can touch controls directly.
        /// </summary>
        private void OnProviderStatusChanged(object sender, TerminalStatusUpdateEventArgs e)
        {
            CurrentStatus = e.Status;

            // Marshal status change notifications back onto Dispatcher UI Thread
            try
            {
                // InvokeAsync queues the notification and returns at once, so the driver thread is
                // never blocked by UI handlers. The else branch runs synchronously when already on
                // the UI thread or when no WPF application exists.
                if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Exceptions thrown inside the queued call would surface on the dispatcher
                        // rather than in the outer catch, so they are swallowed there.
                        try { StatusChanged?.Invoke(this, e); } catch { }
                    });
                }
                else
                {
                    StatusChanged?.Invoke(this, e);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Error notifying StatusChanged subscribers");
            }
        }

        // ---------------- PUBLIC ASYNC OPERATIONS ---------------- //

        public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
        {
            // Returns a failed result instead of throwing when no driver is loaded.
            if (ActiveProvider == null)
            {
                return new ConnectionTestResult { IsSuccess = false, Message = "No active provider loaded" };
            }
            return await ActiveProvider.TestConnectionAsync(CurrentConfig, ct);
        }

        /// <summary>
        /// The finally block resets CurrentStatus to Idle on every exit path, including fraud
        /// blocks, supervisor rejection and exceptions from the fraud engine. Responses from the
        /// driver are stored in LastPaymentResponse, as are the fraud and supervisor declines.
        /// </summary>
        public async Task<PaymentResponse> ProcessSaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            try
            {
                _logger.Info($"Initiating EDC Payment: Inv#{request.InvoiceNumber}, Amount={request.Amount}");
                CurrentStatus = TerminalStatusEnum.Processing;

                // 1. EVALUATE FRAUD & RISK ENGINE FIRST
                bool isAdmin = IsCurrentUserAdmin();
                // The admin flag from IsCurrentUserAdmin and the configuration go to the fraud
                // engine. A disallowed result returns a FRAUD_BLOCKED decline before anything
                // reaches the terminal.
                var fraudCheck = PaymentTerminal.Fraud.FraudDetectionEngine.Instance.EvaluateSaleRequest(request, isAdmin, CurrentConfig);
                if (!fraudCheck.IsAllowed)
                {
                    _logger.Warn("Transaction blocked by Fraud Engine: " + fraudCheck.Reason);
                    var blockedResp = PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "FRAUD_BLOCKED", fraudCheck.Reason);
                    LastPaymentResponse = blockedResp;
                    if (CurrentConfig.EnableAudioChimes) PaymentTerminal.Audio.SoundHelper.PlayDeclineAlert();
                    TrayIconManager.Instance?.ShowFailureNotification("Fraud / Duplicate Alert", fraudCheck.Reason);
                    return blockedResp;
                }

                // Dispatcher.Invoke blocks this method until the supervisor dialog closes, and the
                // dialog's outcome is carried out through the captured locals. When called on the
                // UI thread, Invoke runs the delegate directly.
                if (fraudCheck.RequiresSupervisorApproval)
                {
                    bool supervisorApproved = false;
                    string approvedBy = "";
                    if (System.Windows.Application.Current?.Dispatcher != null)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            var authWin = new UI.dlgSupervisorApproval(request, fraudCheck.ApprovalPromptMessage);
                            if (System.Windows.Application.Current.MainWindow != null)
                            {
                                authWin.Owner = System.Windows.Application.Current.MainWindow;
                            }
                            // Approval needs both a true dialog result and IsApproved. Closing the
                            // window any other way leaves supervisorApproved false and produces a
                            // SUPERVISOR_REJECTED decline.
                            if (authWin.ShowDialog() == true && authWin.IsApproved)
                            {
                                supervisorApproved = true;
                                approvedBy = authWin.ApprovedBy;
                            }
                        });
                    }
                    else
                    {
                        supervisorApproved = false; // Headless/non-UI execution: no supervisor can approve, so the sale is not pushed
                    }

                    if (!supervisorApproved)
                    {
                        _logger.Info($"Transaction aborted: Supervisor authorization was not granted for Invoice #{request.InvoiceNumber}");
                        var rejectResp = PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "SUPERVISOR_REJECTED", "Transaction aborted: Supervisor / Administrator authorization was not granted.");
                        LastPaymentResponse = rejectResp;
                        return rejectResp;
                    }
                    _logger.Info($"Supervisor authorization confirmed by '{approvedBy}'. Pushing payment to card terminal...");
                }

                // 2. MARK IN-FLIGHT (BLOCK FAST DOUBLE-CLICKS)
                PaymentTerminal.Fraud.FraudDetectionEngine.Instance.MarkTransactionInFlight(request);

                // 3. EXECUTE PAYMENT
                PaymentResponse response;
                // The request was marked in flight just above, so a driver exception must not
                // escape. It becomes an HW_ERR decline carrying the exception message, and that
                // decline still goes through outcome recording below.
                try
                {
                    response = await ActiveProvider.SaleAsync(request, ct);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Active terminal hardware communication error.");
                    response = PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "HW_ERR", ex.Message);
                }

                // 4. RIGOROUS INTEGRITY VALIDATION
                if (response != null && response.IsSuccess)
                {
                    // Only approved responses are checked. A failed check turns an approval into a
                    // TAMPER_DETECTED decline that quotes both amounts, for example approved 99.00
                    // against requested 100.00.
                    bool integrityOk = PaymentTerminal.Fraud.FraudDetectionEngine.Instance.VerifyResponseIntegrity(request, response);
                    if (!integrityOk)
                    {
                        // Card authorized the wrong amount or fraudulent response format!
                        response = PaymentResponse.CreateDeclined(
                            request.InvoiceNumber,
                            request.Amount,
                            "TAMPER_DETECTED",
                            $"Security Alert: Approved amount ({response.Amount:N2}) does not match invoice requested amount ({request.Amount:N2})!"
                        );
                    }
                }

                // 5. RECORD RESULT & GRANULAR LOGGING
                PaymentTerminal.Fraud.FraudDetectionEngine.Instance.RecordTransactionOutcome(request, response, CurrentConfig);

                // Set after the integrity check, so a tampered approval is stored as the decline
                // that replaced it.
                LastPaymentResponse = response;

                // Play success / failure audio chime
                if (CurrentConfig.EnableAudioChimes)
                {
                    // A null response from the driver counts as a failure here and plays the
                    // decline alert.
                    if (response != null && response.IsSuccess)
                    {
                        PaymentTerminal.Audio.SoundHelper.PlayApprovalChime();
                    }
                    else
                    {
                        PaymentTerminal.Audio.SoundHelper.PlayDeclineAlert();
                    }
                }

                // Show Windows Toast notification on system tray with explicit 100% paid confirmation
                if (response != null)
                {
                    if (response.IsSuccess)
                    {
                        string providerName = ActiveProvider?.DisplayName ?? "Card Terminal";
                        string schemeInfo = !string.IsNullOrEmpty(response.CardScheme) ? $" via {response.CardScheme}" : "";
                        // For a request of 100 with currency symbol ₹ and a VISA response with an
                        // RRN, the text reads "Invoice #X: Requested ₹100.00 | Paid ₹100.00 via
                        // VISA (RRN: …)"; the " via …" part is dropped when CardScheme is empty.
                        string paidText = $"Invoice #{request.InvoiceNumber}: Requested {request.CurrencySymbol}{request.Amount:N2} | Paid {request.CurrencySymbol}{response.Amount:N2}{schemeInfo} (RRN: {response.RRN})";
                        
                        TrayIconManager.Instance?.ShowSuccessNotification("Payment Approved (100% Paid)", paidText);
                    }
                    else if (response.ErrorCode != "CANCELLED")
                    {
                        // A CANCELLED error code shows no toast, because the cancellation came
                        // from the user. An empty ErrorMessage falls back to the generic decline
                        // text.
                        string reason = !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : "Transaction Declined by Terminal / Bank";
                        string failText = $"Invoice #{request.InvoiceNumber}: Requested {request.CurrencySymbol}{request.Amount:N2} | Rejected: {reason} (Code: {response.ErrorCode})";
                        TrayIconManager.Instance?.ShowFailureNotification("Payment Rejected / Not Paid", failText);
                    }
                }

                return response;
            }
            finally
            {
                // Runs after the return value is computed, so callers always observe Idle once the
                // task completes.
                CurrentStatus = TerminalStatusEnum.Idle;
            }
        }

        /// <summary>
        /// Follows the sale flow but without the fraud checks, the supervisor approval or the
        /// integrity verification. The driver result, or an HW_ERR decline built from a thrown
        /// exception, is stored, chimed and toasted the same way as a sale.
        /// </summary>
        public async Task<PaymentResponse> ProcessRefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            try
            {
                _logger.Info($"Initiating EDC Refund: Inv#{request.InvoiceNumber}, Amount={request.Amount}, RRN={request.OriginalRrn}");
                CurrentStatus = TerminalStatusEnum.Processing;

                PaymentResponse response;
                try
                {
                    // ActiveProvider is not null-checked here, unlike the recovery and settlement
                    // methods. InitializeProvider normally leaves a driver in place.
                    response = await ActiveProvider.RefundAsync(request, ct);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Active terminal refund error.");
                    response = PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "HW_ERR", ex.Message);
                }

                LastPaymentResponse = response;

                if (CurrentConfig.EnableAudioChimes)
                {
                    if (response != null && response.IsSuccess) PaymentTerminal.Audio.SoundHelper.PlayApprovalChime();
                    else PaymentTerminal.Audio.SoundHelper.PlayDeclineAlert();
                }

                if (response != null)
                {
                    if (response.IsSuccess)
                    {
                        TrayIconManager.Instance?.ShowSuccessNotification("Refund Processed", $"Invoice #{request.InvoiceNumber}: Refund of ₹{request.Amount:N2} approved (RRN: {response.RRN})");
                    }
                    else if (response.ErrorCode != "CANCELLED")
                    {
                        TrayIconManager.Instance?.ShowFailureNotification("Refund Declined", $"Invoice #{request.InvoiceNumber}: {response.ErrorMessage}");
                    }
                }

                return response;
            }
            finally
            {
                CurrentStatus = TerminalStatusEnum.Idle;
            }
        }

        public async Task<PaymentResponse> RecoverLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            if (ActiveProvider == null)
            {
                // The original amount is unknown here, so declines from this method carry 0.0.
                return PaymentResponse.CreateDeclined(invoiceNo, 0.0m, "NO_PROVIDER", "Terminal provider not loaded");
            }

            try
            {
                // Asks the driver for the outcome recorded under the invoice number. This is how a
                // sale whose result was lost, for example after a timeout, can be reconciled.
                return await ActiveProvider.GetLastTransactionStatusAsync(invoiceNo, ct);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Error getting last transaction status");
                return PaymentResponse.CreateDeclined(invoiceNo, 0.0m, "HW_ERR", ex.Message);
            }
        }

        public async Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            if (ActiveProvider == null)
            {
                return new BatchSettlementResult { IsSuccess = false, Message = "Terminal provider not loaded" };
            }

            try
            {
                // Settlement exceptions become a failed result whose message is the exception
                // text.
                return await ActiveProvider.SettleBatchAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Error during batch settlement");
                return new BatchSettlementResult { IsSuccess = false, Message = ex.Message };
            }
        }

        public async Task<bool> CancelInFlightPaymentAsync()
        {
            if (ActiveProvider != null)
            {
                // Returns the driver's own answer about whether cancellation succeeded.
                return await ActiveProvider.CancelAsync();
            }
            // With no driver loaded there is nothing in flight, so cancellation is reported as
            // successful.
            return true;
        }

        /// <summary>
        /// Tests Thread.CurrentPrincipal against three role names and reports true if any one
        /// matches. A missing principal, or any exception from role lookup, yields false, so the
        /// fraud engine then treats the caller as non-admin.
        /// </summary>
        private bool IsCurrentUserAdmin()
        {
            try
            {
                var principal = System.Threading.Thread.CurrentPrincipal;
                if (principal != null)
                {
                    if (principal.IsInRole("Administrator") || principal.IsInRole("1") || principal.IsInRole("Admin"))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
