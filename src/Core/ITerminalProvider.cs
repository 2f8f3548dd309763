using System;
using System.Threading;
using System.Threading.Tasks;
using PaymentTerminal.Config;

namespace PaymentTerminal.Core
{
    /// <summary>
    /// Common surface of every card machine driver. The drivers shown report failures as declined
    /// responses or failed results rather than throwing.
    /// </summary>
    public interface ITerminalProvider : IDisposable
    {
        /// <summary>Unique provider id.</summary>
        string ProviderId { get; }

        /// <summary>Display friendly name.</summary>
        string DisplayName { get; }

        /// <summary>Enumeration provider type.</summary>
        TerminalProviderType ProviderType { get; }

        /// <summary>Test communication connection to the terminal.</summary>
        Task<ConnectionTestResult> TestConnectionAsync(TerminalConfig config, CancellationToken ct = default);

        /// <summary>Dispatch a payment sale amount.</summary>
        Task<PaymentResponse> SaleAsync(PaymentRequest request, CancellationToken ct = default);

        /// <summary>Void/Reversal operation.</summary>
        Task<PaymentResponse> VoidAsync(VoidRequest request, CancellationToken ct = default);

        /// <summary>Process refund.</summary>
        Task<PaymentResponse> RefundAsync(RefundRequest request, CancellationToken ct = default);

        /// <summary>Check transaction status query (Verify pending or disconnected sales).</summary>
        Task<PaymentResponse> GetLastTransactionStatusAsync(string invoiceNo, CancellationToken ct = default);

        /// <summary>Close current batch & submit end of day settlement.</summary>
        Task<BatchSettlementResult> SettleBatchAsync(CancellationToken ct = default);

        /// <summary>Direct cancel active ongoing operation (Key: Red / Hardware Cancel).</summary>
        Task<bool> CancelAsync();

        /// <summary>Provider internal state and log event updates.</summary>
        event EventHandler<TerminalStatusUpdateEventArgs> StatusChanged;
    }

    /// <summary>
    /// The order fixes each member's numeric value, so adding a member anywhere but the end
    /// renumbers the ones after it.
    /// </summary>
    public enum TerminalStatusEnum
    {
        /// <summary>
        /// As the first member, this is the value of a default TerminalStatusEnum.
        /// </summary>
        Idle,
        Connecting,
        Connected,
        Ready,
        WaitingForCard,
        CardInsertedOrTapped,
        PinEntry,
        Processing,
        Approved,
        Declined,
        Cancelled,
        Timeout,
        Disconnected,
        Error
    }
}
