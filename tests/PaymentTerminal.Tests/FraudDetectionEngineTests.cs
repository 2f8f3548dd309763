/*
 * These tests check the shared fraud engine against a fresh TerminalConfig for each test. The
 * engine's state is first seeded through RecordTransactionOutcome or MarkTransactionInFlight. The
 * test then reads the verdict from EvaluateSaleRequest, IsCardVelocityBlocked or
 * VerifyResponseIntegrity. Each test sets only the config fields its check depends on, so it never
 * reads the saved config file.
 */
using PaymentTerminal.Config;
using PaymentTerminal.Core;
using PaymentTerminal.Fraud;
using Xunit;

namespace PaymentTerminal.Tests
{
    // The engine is the process-wide singleton and keeps state: each test uses its own invoices and cards.
    public class FraudDetectionEngineTests
    {
        private static FraudDetectionEngine Engine => FraudDetectionEngine.Instance;

        /// <summary>
        /// Only the invoice number and amount are set; every other request field keeps its default.
        /// </summary>
        private static PaymentRequest Sale(string invoice, decimal amount) => new PaymentRequest { InvoiceNumber = invoice, Amount = amount };

        [Fact]
        public void RepeatChargeInsideTheWindowIsBlockedAndAnotherAmountIsNot()
        {
            var config = new TerminalConfig { DuplicateChargeWindowSeconds = 15 };
            var sale = Sale("FR-DUP-1", 500m);
            // The approved outcome is recorded without an in-flight mark first, so the later block
            // can only come from the duplicate-window check on this recorded approval.
            Engine.RecordTransactionOutcome(sale, PaymentResponse.CreateApproved("FR-DUP-1", 500m, "RRN1", "AUTH1", "Visa", "**** 1111"), config);

            var repeat = Engine.EvaluateSaleRequest(Sale("FR-DUP-1", 500m), false, config);
            // This uses the same invoice but 450 instead of 500. Being allowed shows that a
            // duplicate must match the amount as well as the invoice.
            var otherAmount = Engine.EvaluateSaleRequest(Sale("FR-DUP-1", 450m), false, config);

            Assert.False(repeat.IsAllowed);
            Assert.Contains("Duplicate Charge Prevented", repeat.Reason);
            Assert.True(otherAmount.IsAllowed);
        }

        [Fact]
        public void DeclinedChargeDoesNotBlockTheRetry()
        {
            var config = new TerminalConfig();
            var sale = Sale("FR-RETRY-1", 120m);
            // The sale is marked in flight and then declined. The retry below must pass, so a
            // recorded decline neither leaves the invoice in flight nor counts as a prior charge.
            Engine.MarkTransactionInFlight(sale);
            Engine.RecordTransactionOutcome(sale, PaymentResponse.CreateDeclined("FR-RETRY-1", 120m, "51", "Insufficient funds"), config);

            Assert.True(Engine.EvaluateSaleRequest(Sale("FR-RETRY-1", 120m), false, config).IsAllowed);
        }

        [Fact]
        public void ChargeOfAnInvoiceInFlightIsBlocked()
        {
            // The mark made just below is expected to still block within this 60-second timeout.
            var config = new TerminalConfig { TimeoutSeconds = 60 };
            Engine.MarkTransactionInFlight(Sale("FR-FLIGHT-1", 75m));

            var result = Engine.EvaluateSaleRequest(Sale("FR-FLIGHT-1", 75m), false, config);

            Assert.False(result.IsAllowed);
            Assert.Contains("Duplicate charge in progress", result.Reason);
        }

        [Fact]
        public void HighValueNeedsSupervisorForCashierButNotForAdmin()
        {
            var config = new TerminalConfig { HighValueThreshold = 50000m };

            // Separate invoices keep the duplicate checks out of the way. An amount equal to the
            // threshold needs approval, so the comparison is inclusive, while 49999.99 stays below
            // it.
            var cashier = Engine.EvaluateSaleRequest(Sale("FR-HIGH-1", 50000m), false, config);
            // The second argument is the administrator flag; with it set, the same amount needs no
            // approval.
            var admin = Engine.EvaluateSaleRequest(Sale("FR-HIGH-2", 50000m), true, config);
            var belowThreshold = Engine.EvaluateSaleRequest(Sale("FR-HIGH-3", 49999.99m), false, config);

            Assert.True(cashier.IsAllowed);
            Assert.True(cashier.RequiresSupervisorApproval);
            Assert.Contains("Supervisor/Administrator approval", cashier.ApprovalPromptMessage);
            Assert.False(admin.RequiresSupervisorApproval);
            Assert.False(belowThreshold.RequiresSupervisorApproval);
        }

        [Fact]
        public void FraudPreventionSwitchedOffAllowsAll()
        {
            var config = new TerminalConfig { EnableFraudPrevention = false, HighValueThreshold = 100m };
            // Both the in-flight mark and the 900 amount, which is above the 100 threshold, would
            // block or flag the sale if fraud prevention were on.
            Engine.MarkTransactionInFlight(Sale("FR-OFF-1", 900m));

            var result = Engine.EvaluateSaleRequest(Sale("FR-OFF-1", 900m), false, config);

            Assert.True(result.IsAllowed);
            Assert.False(result.RequiresSupervisorApproval);
        }

        [Fact]
        public void DeclinesUpToTheLimitBlockTheCard()
        {
            var config = new TerminalConfig { MaxFailedAttemptsPerCard = 3 };
            const string pan = "**** **** **** 0003";
            // The card is checked before each decline, with 0, 1 and 2 declines recorded. It must
            // stay open until the third decline, at which point the count equals
            // MaxFailedAttemptsPerCard.
            for (int i = 1; i <= 3; i++)
            {
                Assert.False(Engine.IsCardVelocityBlocked(pan, config));
                var declined = PaymentResponse.CreateDeclined("FR-VEL-" + i, 10m, "51", "Declined");
                // The decline is counted against the masked PAN carried on the response, and this
                // test uses a PAN that no other test uses.
                declined.MaskedPan = pan;
                Engine.RecordTransactionOutcome(Sale("FR-VEL-" + i, 10m), declined, config);
            }

            Assert.True(Engine.IsCardVelocityBlocked(pan, config));
            // The decline count is unchanged, but with BlockRapidDeclines off the card is not
            // reported as blocked.
            Assert.False(Engine.IsCardVelocityBlocked(pan, new TerminalConfig { MaxFailedAttemptsPerCard = 3, BlockRapidDeclines = false }));
        }

        [Fact]
        public void IntegrityCheckCatchesAnApprovedAmountThatDiffers()
        {
            var request = Sale("FR-INT-1", 250m);

            // A response approving 25 against a request for 250 fails the check.
            Assert.False(Engine.VerifyResponseIntegrity(request, PaymentResponse.CreateApproved("FR-INT-1", 25m, "R", "A", "Visa", "****")));
            // A difference of 0.01 from the requested 250 is still accepted.
            Assert.True(Engine.VerifyResponseIntegrity(request, PaymentResponse.CreateApproved("FR-INT-1", 250.01m, "R", "A", "Visa", "****")));
        }
    }
}
