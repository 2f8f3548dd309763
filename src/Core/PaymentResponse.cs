/*
 * Plain property types for a payment result, a connection test, a batch settlement and a
 * status-update event. Only PaymentResponse has logic: two factories that fill the approved and
 * declined shapes.
 */
using System;
namespace PaymentTerminal.Core
{
    public class PaymentResponse
    {
        /// <summary>
        /// A response built without a factory reports failure until IsSuccess is set.
        /// </summary>
        public bool IsSuccess { get; set; } = false;
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string InvoiceNumber { get; set; }
        public decimal Amount { get; set; } = 0;
        public string ApprovalCode { get; set; }
        public string RRN { get; set; } // Retrieval Reference Number
        public string CardScheme { get; set; } // VISA, MasterCard, RuPay, Amex
        public string CardType { get; set; } // Credit, Debit
        public string WalletType { get; set; } // UPI, PayTM, Card, PhonePe
        public string MaskedPan { get; set; } // XXXX-XXXX-XXXX-1234
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        /// <summary>
        /// Local time, captured when the object is created; both factories set it again explicitly.
        /// </summary>
        public DateTime TransactionTime { get; set; } = DateTime.Now;
        public string BatchNumber { get; set; }
        public string OriginalRrn { get; set; } // For Refunds
        public string RawResponse { get; set; }
        public bool IsSimulator { get; set; } = false;

        /// <summary>
        /// Fills an approved response with a fixed merchant ID, fixed batch number and a CardType
        /// of "Credit/Debit", so callers needing real values must set them afterwards. paymentMode
        /// goes into WalletType, and tid defaults to "TID01".
        /// </summary>
        public static PaymentResponse CreateApproved(string invoiceNo, decimal amount, string rrn, string authCode, string cardScheme, string maskedPan, string tid = "TID01", string paymentMode = "Card")
        {
            return new PaymentResponse
            {
                IsSuccess = true,
                InvoiceNumber = invoiceNo,
                Amount = amount,
                RRN = rrn,
                ApprovalCode = authCode,
                CardScheme = cardScheme,
                CardType = "Credit/Debit",
                WalletType = paymentMode,
                MaskedPan = maskedPan,
                TerminalId = tid,
                MerchantId = "MID_POS01",
                BatchNumber = "0001",
                TransactionTime = DateTime.Now
            };
        }

        /// <summary>
        /// A decline carries only the invoice, amount, code, message and time; card, RRN and
        /// terminal fields stay null, and IsSimulator stays false.
        /// </summary>
        public static PaymentResponse CreateDeclined(string invoiceNo, decimal amount, string code, string message)
        {
            return new PaymentResponse
            {
                IsSuccess = false,
                InvoiceNumber = invoiceNo,
                Amount = amount,
                ErrorCode = code,
                ErrorMessage = message,
                TransactionTime = DateTime.Now
            };
        }
    }

    public class ConnectionTestResult
    {
        public bool IsSuccess { get; set; } = false;
        public string Message { get; set; }
        public long LatencyMs { get; set; } = 0;
        public string DeviceModel { get; set; }
        public string SerialNumber { get; set; }
        public string TerminalId { get; set; }
        public string BatteryLevel { get; set; }
        public string FirmwareVersion { get; set; }
    }

    public class BatchSettlementResult
    {
        public bool IsSuccess { get; set; } = false;
        public string Message { get; set; }
        public string BatchNumber { get; set; }
        public int TotalTransactions { get; set; } = 0;
        public decimal TotalAmount { get; set; } = 0;
        /// <summary>
        /// Starts as an empty dictionary, so per-scheme totals can be added without a null check;
        /// keys use the default case-sensitive comparison.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, decimal> SchemeBreakdown { get; set; } = new System.Collections.Generic.Dictionary<string, decimal>();
        public DateTime SettlementTime { get; set; } = DateTime.Now;
    }

    public class TerminalStatusUpdateEventArgs : EventArgs
    {
        public TerminalStatusEnum Status { get; set; }
        public string DisplayMessage { get; set; }
        public string QrData { get; set; }
        public int ProgressPercent { get; set; }

        /// <summary>
        /// Only the status and message are required; the QR data defaults to null and the progress
        /// to 0.
        /// </summary>
        public TerminalStatusUpdateEventArgs(TerminalStatusEnum status, string message, string qr = null, int progress = 0)
        {
            Status = status;
            DisplayMessage = message;
            QrData = qr;
            ProgressPercent = progress;
        }
    }
}
