/*
 * Request shapes that the ERP sends for sale, refund and void. The Stripe and serial drivers turn
 * Amount into minor units by multiplying by 100 and dropping any fraction. Every driver's
 * VoidAsync copies a VoidRequest field by field into a RefundRequest.
 */
namespace PaymentTerminal.Core
{
    /// <summary>
    /// Represents a payment request from the calling ERP in the universal JSON format.
    /// </summary>
    public class PaymentRequest
    {
        public string InvoiceNumber { get; set; }
        public decimal Amount { get; set; }
        public decimal TipAmount { get; set; }
        public string? CustomerPhone { get; set; }
        public string? CustomerName { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// EnableDynamicQr starts true and CurrencySymbol starts as the rupee sign, and a JSON body
        /// that omits either field keeps these defaults.
        /// </summary>
        public bool EnableDynamicQr { get; set; } = true;
        public string CurrencySymbol { get; set; } = "₹";
    }

    public class RefundRequest
    {
        public string InvoiceNumber { get; set; }
        public string? OriginalRrn { get; set; }
        public string? OriginalAuthCode { get; set; }
        public decimal Amount { get; set; }
        public string? Reason { get; set; }
    }

    public class VoidRequest
    {
        public string InvoiceNumber { get; set; }
        public string? OriginalRrn { get; set; }
        public string? OriginalAuthCode { get; set; }
        public decimal Amount { get; set; }
    }
}
