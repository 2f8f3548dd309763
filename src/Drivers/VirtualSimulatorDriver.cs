/*
 * Simulates a card terminal with no device or network involved. When a WPF application is running,
 * sales and refunds open dlgVirtualCardMachine modally on its dispatcher and return the response
 * from GetCompletedResponse through a TaskCompletionSource. Without an application they wait
 * briefly and approve with generated references. Status events go through SafeRaiseStatus, which
 * posts them to the dispatcher when one exists and suppresses exceptions. Every sale or refund
 * response returned is marked IsSimulator, while status queries and settlement return fixed
 * approved figures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PaymentTerminal.Config;
using PaymentTerminal.Core;
using PaymentTerminal.Simulator;

namespace PaymentTerminal.Drivers
{
    /// <summary>
    /// Built-in Virtual POS Simulator Driver.
    /// Launches a gorgeous simulated handheld card terminal WPF dialog box.
    /// </summary>
    public class VirtualSimulatorDriver : ITerminalProvider
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public string ProviderId => "VirtualSimulator";
        public string DisplayName => "Virtual Card Machine Simulator";
        public TerminalProviderType ProviderType => TerminalProviderType.VirtualSimulator;
        public event EventHandler<TerminalStatusUpdateEventArgs>? StatusChanged;

        /// <summary>
        /// Only TerminalId is read from the configuration, falling back to SIM_TID01 when it is
        /// null. The 100 ms delay yields a small nonzero latency and honours cancellation.
        /// </summary>
        public async Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await Task.Delay(100, ct);
            sw.Stop();
            return new ConnectionTestResult
            {
                IsSuccess = true,
                Message = "Virtual POS Simulator Ready (100% Offline Simulation Mode)",
                LatencyMs = sw.ElapsedMilliseconds,
                DeviceModel = "Virtual-EDC-Pro",
                SerialNumber = "SIM-982314-POS",
                TerminalId = config.TerminalId ?? "SIM_TID01",
                BatteryLevel = "100% (AC Powered)",
                FirmwareVersion = "v2.0-SIM"
            };
        }

        /// <summary>
        /// When a WPF application exists, handlers are queued on its UI thread without waiting, so
        /// they may fire after this method returns. Exceptions from handlers or the dispatcher are
        /// swallowed, so status reporting cannot throw into a transaction.
        /// </summary>
        private void SafeRaiseStatus(TerminalStatusEnum status, string msg)
        {
            try
            {
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try { StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(status, msg)); } catch { }
                    });
                }
                else
                {
                    StatusChanged?.Invoke(this, new TerminalStatusUpdateEventArgs(status, msg));
                }
            }
            catch { }
        }

        /// <summary>
        /// Executes a card payment Sale. Displays the beautiful interactive virtual POS dialog.
        /// </summary>
        public async Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default)
        {
            SafeRaiseStatus(TerminalStatusEnum.WaitingForCard, "Simulating Card Insertion/Tap...");
            
            // Run WPF dialog on main dispatcher
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                // ShowDialog blocks inside the dispatched lambda. By the time the awaited
                // InvokeAsync completes, the completion source already holds the result.
                var tcs = new TaskCompletionSource<PaymentResponse>();
                await dispatcher.InvokeAsync(() =>
                {
                try
                {
                var dlg = new dlgVirtualCardMachine();
                    dlg.BeginPayment(request);
                    dlg.ShowDialog();
                    var res = dlg.GetCompletedResponse();
                    // A null response means the dialog closed without finishing, which becomes a
                    // CANCELLED decline.
                    tcs.TrySetResult(res ?? PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "CANCELLED", "Simulation closed by user"));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error executing simulator payment dialog: " + ex.ToString());
                    // A dialog failure becomes a SIM_ERR decline whose message carries the
                    // exception type, message and stack trace for display.
                    tcs.TrySetResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "SIM_ERR", ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace));
                }
                });
                var result = await tcs.Task;
                if (result != null) result.IsSimulator = true;
            
            // For a decline, the event text is the response's ErrorMessage.
            SafeRaiseStatus(result.IsSuccess ? TerminalStatusEnum.Approved : TerminalStatusEnum.Declined, result.IsSuccess ? "Approved" : result.ErrorMessage);
            return result;
            }

            // Fallback offline approve
            await Task.Delay(200, ct);
            // On the offline path the RRN is six local-date digits followed by six random digits
            // from 100000 to 999998, since the upper bound of Next is exclusive. The auth code is
            // AUTH plus six more random digits.
            string rrn = DateTime.Now.ToString("yyMMdd") + new Random().Next(100000, 999999).ToString();
            string auth = "AUTH" + new Random().Next(100000, 999999).ToString();
            // The scheme, masked card and terminal ID are fixed text, and no configured terminal
            // ID is used.
            var offlineResult = PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, "Visa", "**** 4821", "SIM_TID01", "Card");
            offlineResult.IsSimulator = true;
            SafeRaiseStatus(TerminalStatusEnum.Approved, "Approved");
            return offlineResult;
        }

        public async Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default)
        {
            SafeRaiseStatus(TerminalStatusEnum.Processing, "Simulating Card Refund Reversal...");

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                var tcs = new TaskCompletionSource<PaymentResponse>();
                // The refund follows the same dialog flow as SaleAsync, started with BeginRefund
                // instead of BeginPayment.
                await dispatcher.InvokeAsync(() =>
                {
                try
                {
                var dlg = new dlgVirtualCardMachine();
                    dlg.BeginRefund(request);
                    dlg.ShowDialog();
                    var res = dlg.GetCompletedResponse();
                    tcs.TrySetResult(res ?? PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "CANCELLED", "Simulation closed by user"));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error executing simulator refund dialog: " + ex.ToString());
                    tcs.TrySetResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "SIM_ERR", ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace));
                }
                });
                var result = await tcs.Task;
                if (result != null) result.IsSimulator = true;
            
            SafeRaiseStatus(result.IsSuccess ? TerminalStatusEnum.Approved : TerminalStatusEnum.Declined, result.IsSuccess ? "Refund Approved" : result.ErrorMessage);
            return result;
            }

            // Fallback offline approve
            await Task.Delay(200, ct);
            string rrn = DateTime.Now.ToString("yyMMdd") + new Random().Next(100000, 999999).ToString();
            string auth = "REF" + new Random().Next(100000, 999999).ToString();
            var offlineResult = PaymentResponse.CreateApproved(request.InvoiceNumber, request.Amount, rrn, auth, "Visa", "**** 4821", "SIM_TID01", "Card");
            // Only the offline refund copies the original RRN onto the response. The dialog path
            // returns whatever the dialog produced.
            offlineResult.OriginalRrn = request.OriginalRrn;
            offlineResult.IsSimulator = true;
            SafeRaiseStatus(TerminalStatusEnum.Approved, "Refund Approved");
            return offlineResult;
        }

        /// <summary>
        /// A void becomes a refund for the same amount, tagged with a void reason that reaches the
        /// dialog through BeginRefund.
        /// </summary>
        public Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default) => RefundAsync(new RefundRequest
        {
            InvoiceNumber = request.InvoiceNumber,
            Amount = request.Amount,
            OriginalRrn = request.OriginalRrn,
            OriginalAuthCode = request.OriginalAuthCode,
            Reason = "Void / Cancellation"
        }, ct);

        public async Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default)
        {
            await Task.Delay(200, ct);
            // This is always an approval with fixed references and amount 0, whatever invoice is
            // asked about.
            return PaymentResponse.CreateApproved(invoiceNo, 0, "SIM_LAST_RRN", "AUTH_LAST", "Visa", "4111 22XX XXXX 4821", "SIM_TID01", "Card");
        }

        public async Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default)
        {
            await Task.Delay(500, ct);
            // The figures are fixed, and the scheme amounts 18500 + 11000 + 5000 add up to the
            // 34500 total. The batch number is BATCH_ plus a six-digit local date.
            return new BatchSettlementResult
            {
                IsSuccess = true,
                Message = "Simulated EDC Batch Settlement Successful",
                BatchNumber = "BATCH_" + DateTime.Now.ToString("yyMMdd"),
                TotalTransactions = 28,
                TotalAmount = 34500.00m,
                SchemeBreakdown = new Dictionary<string, decimal>
                {
                    { "Visa", 18500.00m },
                    { "MasterCard", 11000.00m },
                    { "RuPay", 5000.00m }
                }
            };
        }

        public Task<bool> CancelAsync()
        {
            // No open dialog is closed or cancelled, and the call only reports true.
            return Task.FromResult(true);
        }

        public void Dispose() { }
    }
}
