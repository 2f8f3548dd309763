using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;

namespace PaymentTerminal.Fraud
{
    /// <summary>
    /// Fraud prevention engine evaluating double-charge attempts, decline velocity,
    /// high-value supervisor thresholds, and approved-amount tamper checks.
    /// </summary>
    public class FraudDetectionEngine
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lazy's default mode builds exactly one engine even under concurrent first access. The
        /// private constructor keeps every caller on this shared instance and its tracking state.
        /// </summary>
        private static readonly Lazy<FraudDetectionEngine> _lazy = new Lazy<FraudDetectionEngine>(() => new FraudDetectionEngine());

        public static FraudDetectionEngine Instance => _lazy.Value;

        // Track recent successful charges: key = InvoiceNo_Amount -> timestamp
        private readonly ConcurrentDictionary<string, DateTime> _recentSales = new ConcurrentDictionary<string, DateTime>();

        // Track failed attempts per masked PAN in a 5-minute sliding window
        private readonly ConcurrentDictionary<string, List<DateTime>> _failedCardAttempts = new ConcurrentDictionary<string, List<DateTime>>();

        // Track active in-flight transactions to block parallel/concurrent sale double-taps
        private readonly ConcurrentDictionary<string, DateTime> _inFlightTransactions = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Private so that all duplicate, in-flight and velocity state lives in the single
        /// Instance.
        /// </summary>
        private FraudDetectionEngine() { }

        /// <summary>
        /// Evaluates the transaction request before dispatching to terminal driver.
        /// </summary>
        public FraudCheckResult EvaluateSaleRequest(PaymentRequest request, bool isCurrentUserAdmin, TerminalConfig config)
        {
            // A missing or disabled config skips every check, including in-flight duplicates. The
            // other methods keep tracking state regardless of this flag.
            if (config == null || !config.EnableFraudPrevention)
            {
                return FraudCheckResult.Allowed();
            }

            // Prevent duplicate rapid double-tap charges for the same invoice/amount
            string txSignature = $"{request.InvoiceNumber}_{request.Amount:F2}";
            // All timestamps here use local DateTime.Now, so elapsed times stay comparable. A
            // wall-clock change shifts every window by the same jump.
            DateTime now = DateTime.Now;

            // Block duplicate tap charges if transaction is already in-flight (within the terminal timeout, at least 30s)
            if (_inFlightTransactions.TryGetValue(txSignature, out DateTime inFlightStart))
            {
                // The window is the larger of the terminal timeout and 30s. A timeout of 20 gives
                // 30s; a timeout of 90 gives 90s. An older entry is ignored but not removed; it
                // stays until cleared or overwritten.
                if ((now - inFlightStart).TotalSeconds < Math.Max(config.TimeoutSeconds, 30))
                {
                    _logger.Warn($"Fraud Alert: In-flight duplicate payment attempt on Invoice #{request.InvoiceNumber} ({request.CurrencySymbol}{request.Amount:N2})");
                    return FraudCheckResult.Blocked($"Duplicate charge in progress: Invoice #{request.InvoiceNumber} is currently active on card terminal. Please wait for customer to finish authorization.");
                }
            }

            // Only successful charges are stored in _recentSales, so a declined attempt never
            // triggers this block.
            if (config.PreventDuplicateCharges && _recentSales.TryGetValue(txSignature, out DateTime lastChargeTime))
            {
                double secondsElapsed = (now - lastChargeTime).TotalSeconds;
                if (secondsElapsed < config.DuplicateChargeWindowSeconds)
                {
                    // Truncates toward zero. With a 60s window and 12.7s elapsed, this waits 47s,
                    // while the message rounds elapsed to 13s.
                    int waitTime = (int)(config.DuplicateChargeWindowSeconds - secondsElapsed);
                    _logger.Warn($"Fraud Alert: Double-charge prevented for Invoice #{request.InvoiceNumber} ({secondsElapsed:F1}s elapsed)");
                    return FraudCheckResult.Blocked(
                        $"Duplicate Charge Prevented: Invoice #{request.InvoiceNumber} was already charged {secondsElapsed:F0}s ago. " +
                        $"To avoid double-charging the customer, please wait {waitTime}s or check previous payment approval.");
                }
            }

            // Check High-Value Amount Threshold
            if (config.RequireAdminApprovalForHighValue && request.Amount >= config.HighValueThreshold)
            {
                // An admin skips the prompt entirely and falls through to Allowed.
                if (!isCurrentUserAdmin)
                {
                    string supervisorPrompt = $"High-Value Transaction: {request.CurrencySymbol}{request.Amount:N2} exceeds the configured supervisor threshold of {request.CurrencySymbol}{config.HighValueThreshold:N2}.\r\n" +
                                              $"Supervisor/Administrator approval is required before charging the card.";

                    _logger.Info($"High-Value transaction threshold triggered for Invoice #{request.InvoiceNumber} ({request.Amount:N2} >= {config.HighValueThreshold:N2}). Prompting supervisor approval.");
                    return FraudCheckResult.NeedsSupervisor(supervisorPrompt);
                }
            }

            // Decline velocity is not consulted here; that check is IsCardVelocityBlocked.
            // Evaluating also never marks the sale in flight; that entry exists only after
            // MarkTransactionInFlight.
            return FraudCheckResult.Allowed();
        }

        /// <summary>
        /// Mark a transaction as active / in-flight on the terminal device.
        /// </summary>
        public void MarkTransactionInFlight(PaymentRequest request)
        {
            // Must build the signature exactly as EvaluateSaleRequest does, otherwise the lock is
            // never found. The F2 format uses the current culture and drops digits past two
            // decimals, so 12.504 and 12.501 share a key.
            string txSignature = $"{request.InvoiceNumber}_{request.Amount:F2}";
            // Overwrites any earlier mark, restarting the in-flight window from now.
            _inFlightTransactions[txSignature] = DateTime.Now;
        }

        /// <summary>
        /// Remove in-flight lock once terminal finishes processing.
        /// </summary>
        public void ClearTransactionInFlight(PaymentRequest request)
        {
            string txSignature = $"{request.InvoiceNumber}_{request.Amount:F2}";
            // A no-op when nothing is marked, so clearing twice is harmless.
            _inFlightTransactions.TryRemove(txSignature, out _);
        }

        /// <summary>
        /// Records the outcome of a payment, updating recent charges and rapid-failure velocity counters.
        /// </summary>
        public void RecordTransactionOutcome(PaymentRequest request, PaymentResponse response, TerminalConfig config)
        {
            // Always clear the in-flight lock when transaction completes or fails
            if (request != null) ClearTransactionInFlight(request);

            // The in-flight lock is already released above, so a null response still frees the
            // invoice for a retry.
            if (request == null || response == null) return;

            string txSignature = $"{request.InvoiceNumber}_{request.Amount:F2}";
            DateTime now = DateTime.Now;

            if (response.IsSuccess)
            {
                // Overwrites the previous time, so the duplicate window counts from the latest
                // success.
                _recentSales[txSignature] = now;
                // Pruning runs only after a success and drops sales older than 10 minutes. A
                // DuplicateChargeWindowSeconds above 600 is therefore not guaranteed to hold.
                PruneOldRecords();
            }
            else
            {
                // Check declined / failed authorization velocity per card PAN
                if (!string.IsNullOrEmpty(response.MaskedPan) && config.BlockRapidDeclines)
                {
                    // GetOrAdd may run the factory more than once under contention, but only one
                    // list is stored and returned. Lists are never removed from the dictionary;
                    // only their entries are pruned.
                    var attempts = _failedCardAttempts.GetOrAdd(response.MaskedPan, _ => new List<DateTime>());
                    // List<DateTime> is not thread-safe. Every read and write of it happens under
                    // this lock.
                    lock (attempts)
                    {
                        attempts.Add(now);
                        // Prune attempts older than 5 minutes
                        attempts.RemoveAll(t => (now - t).TotalMinutes > 5);

                        // Only logs here; blocking happens when a caller asks
                        // IsCardVelocityBlocked. With a maximum of 3, the third decline inside 5
                        // minutes logs.
                        if (attempts.Count >= config.MaxFailedAttemptsPerCard)
                        {
                            _logger.Warn($"Card Velocity Alert: Card {response.MaskedPan} exceeded {config.MaxFailedAttemptsPerCard} declines within 5 minutes.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates if a specific card is currently blocked due to rapid decline velocity.
        /// </summary>
        public bool IsCardVelocityBlocked(string maskedPan, TerminalConfig config)
        {
            // config is dereferenced without a null check once maskedPan is non-empty.
            if (string.IsNullOrEmpty(maskedPan) || !config.BlockRapidDeclines) return false;
            if (_failedCardAttempts.TryGetValue(maskedPan, out var attempts))
            {
                lock (attempts)
                {
                    DateTime now = DateTime.Now;
                    attempts.RemoveAll(t => (now - t).TotalMinutes > 5);
                    // Prunes on read, so a block lifts by itself. With a maximum of 3 and declines
                    // at 0:00, 1:00 and 4:00, the card is blocked until just after 5:00, when the
                    // first decline ages out.
                    return attempts.Count >= config.MaxFailedAttemptsPerCard;
                }
            }
            return false;
        }

        /// <summary>
        /// Verifies the approved amount against the requested amount to detect simple payload spoofing/tampering.
        /// </summary>
        public bool VerifyResponseIntegrity(PaymentRequest request, PaymentResponse response)
        {
            if (request == null || response == null) return false;
            // Declined or failed responses always pass, so a false result means a null argument or
            // a mismatched approval.
            if (!response.IsSuccess) return true; // Integrity check is mainly for approved transactions

            // Verify amount matches within one cent
            decimal amountDiff = Math.Abs(response.Amount - request.Amount);
            // The tolerance is inclusive and exact in decimal: 10.00 against 10.01 passes, 10.02
            // fails.
            if (amountDiff > 0.01m)
            {
                _logger.Error($"SECURITY TAMPER ALERT: Requested amount {request.Amount} does not match terminal approved amount {response.Amount}!");
                return false;
            }

            return true;
        }

        private void PruneOldRecords()
        {
            // Enumerating a ConcurrentDictionary while removing from it does not throw. Entries
            // added during the loop may or may not be visited.
            DateTime cutoff = DateTime.Now.AddMinutes(-10);
            foreach (var entry in _recentSales)
            {
                if (entry.Value < cutoff)
                {
                    _recentSales.TryRemove(entry.Key, out _);
                }
            }
        }
    }
}
