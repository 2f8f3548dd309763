/*
 * Carries a pre-sale fraud verdict. The three factories build the combinations in use: allowed,
 * blocked with a reason, and allowed pending supervisor approval.
 */
namespace PaymentTerminal.Fraud
{
    /// <summary>
    /// Outcome of a pre-sale fraud evaluation.
    /// </summary>
    public class FraudCheckResult
    {
        public bool IsAllowed { get; set; } = true;
        public bool RequiresSupervisorApproval { get; set; } = false;
        public string Reason { get; set; } = "";
        public string ApprovalPromptMessage { get; set; } = "";

        public static FraudCheckResult Allowed() => new FraudCheckResult { IsAllowed = true };

        public static FraudCheckResult Blocked(string reason) => new FraudCheckResult
        {
            IsAllowed = false,
            RequiresSupervisorApproval = false,
            Reason = reason
        };

        /// <summary>
        /// IsAllowed stays true here, so callers must also check RequiresSupervisorApproval before
        /// charging.
        /// </summary>
        public static FraudCheckResult NeedsSupervisor(string promptMessage) => new FraudCheckResult
        {
            IsAllowed = true,
            RequiresSupervisorApproval = true,
            ApprovalPromptMessage = promptMessage
        };
    }
}
