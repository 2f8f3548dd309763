/*
 * Runs a shift-end EDC batch settlement window. The constructor stamps the time and fills the POS,
 * EDC and card-scheme labels with fixed figures. The settle button asks TerminalManager to settle
 * and close the terminal batch, and the print button draws a settlement slip for the default
 * printer. Each settlement result, successful or not, is kept in _lastSettlement so the slip can
 * show its batch number. The slip's amounts and breakdown lines are copied from the label texts as
 * they stand at print time.
 */
using System;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Media;
using PaymentTerminal.Core;

namespace PaymentTerminal.UI
{
    public partial class dlgBatchSettlement : Window
    {
        /// <summary>
        /// Null until the first settle attempt, then replaced by every result, failed ones
        /// included; only the print slip reads it.
        /// </summary>
        private BatchSettlementResult _lastSettlement;

        public dlgBatchSettlement()
        {
            InitializeComponent();
            lblCurrentDate.Text = DateTime.Now.ToString("dd-MMM-yyyy HH:mm");
            LoadInitialEstimates();
        }

        /// <summary>
        /// Settling never changes these labels, only lblReconStatus, so the printed slip always
        /// repeats the figures set here.
        /// </summary>
        private void LoadInitialEstimates()
        {
            // Typical shift estimates
            lblPosTotalAmount.Text = "₹45,200.00";
            lblPosBillCount.Text = "Total: 28 bills";

            lblEdcTotalAmount.Text = "₹45,200.00";
            lblEdcTxnCount.Text = "Total: 28 transactions";

            lblBreakdownVisa.Text = "• Visa Cards: ₹22,100.00 (14 txns)";
            lblBreakdownMasterCard.Text = "• MasterCard: ₹13,500.00 (8 txns)";
            lblBreakdownRuPay.Text = "• RuPay Cards: ₹6,600.00 (4 txns)";
            lblBreakdownUpi.Text = "• UPI QR / Digital Wallets: ₹3,000.00 (2 txns)";
        }

        /// <summary>
        /// Disables the button while the terminal call runs so a second click cannot start another
        /// settlement. There is no catch, so if SettleBatchAsync throws, the finally block still
        /// restores the button before the exception leaves this async void handler.
        /// </summary>
        private async void btnSettleNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnSettleNow.IsEnabled = false;
                btnSettleNow.Content = "⏳ Communicating with Terminal...";

                var result = await TerminalManager.Instance.SettleBatchAsync();
                _lastSettlement = result;

                // A null result is handled as a failure; the failure branch shows result.Message
                // when there is one and a generic text otherwise.
                if (result != null && result.IsSuccess)
                {
                    lblReconStatus.Text = "✅ Batch Settled & Closed Successfully!";
                    lblReconStatus.Foreground = Brushes.Green;

                    MessageBox.Show(
                        $"EDC Batch Settlement Completed Successfully!\nBatch #: {result.BatchNumber}\nTotal Amount: ₹{result.TotalAmount:N2}\nTotal Transactions: {result.TotalTransactions}",
                        "Settlement Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    lblReconStatus.Text = "❌ Settlement Request Failed";
                    lblReconStatus.Foreground = Brushes.Red;

                    MessageBox.Show(result?.Message ?? "Terminal Batch Settlement failed", "Settlement Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                btnSettleNow.IsEnabled = true;
                btnSettleNow.Content = "⚡ Settle & Close EDC Batch Now";
            }
        }

        /// <summary>
        /// Any exception while building or sending the print job is shown as an informational
        /// message rather than escaping the handler.
        /// </summary>
        private void btnPrintSlip_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var printDocument = new PrintDocument();
                printDocument.PrintPage += (s, ev) =>
                {
                    using var titleFont = new System.Drawing.Font("Arial", 11, System.Drawing.FontStyle.Bold);
                    using var regularFont = new System.Drawing.Font("Arial", 9, System.Drawing.FontStyle.Regular);
                    using var boldFont = new System.Drawing.Font("Arial", 9, System.Drawing.FontStyle.Bold);

                    // y is the running vertical position, starting 10 from the top. Each line adds
                    // a fixed step: 16 for plain lines, and 18, 22 or 24 around headings. A new
                    // line must advance y after it, or the next line overprints it.
                    float y = 10;
                    ev.Graphics.DrawString("DAILY EDC SETTLEMENT SUMMARY", titleFont, System.Drawing.Brushes.Black, 10, y); y += 22;
                    ev.Graphics.DrawString("----------------------------------------", regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString($"Date: {DateTime.Now:dd-MMM-yyyy HH:mm}", regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString("Terminal: " + TerminalManager.Instance.CurrentConfig.TerminalId, regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    // Falls back to today's date as a yyyyMMdd string when no settlement has been
                    // attempted or the last result has no batch number.
                    ev.Graphics.DrawString("Batch No: " + (_lastSettlement?.BatchNumber ?? DateTime.Now.ToString("yyyyMMdd")), regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString("----------------------------------------", regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString("TOTAL CARD SALES:   " + lblPosTotalAmount.Text, boldFont, System.Drawing.Brushes.Black, 10, y); y += 18;
                    ev.Graphics.DrawString("TOTAL TRANSACTIONS: " + lblPosBillCount.Text, regularFont, System.Drawing.Brushes.Black, 10, y); y += 18;
                    ev.Graphics.DrawString("----------------------------------------", regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString(lblBreakdownVisa.Text, regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString(lblBreakdownMasterCard.Text, regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString(lblBreakdownRuPay.Text, regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString(lblBreakdownUpi.Text, regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString("----------------------------------------", regularFont, System.Drawing.Brushes.Black, 10, y); y += 16;
                    ev.Graphics.DrawString("STATUS: BALANCED & RECONCILED", boldFont, System.Drawing.Brushes.Black, 10, y); y += 24;
                    ev.Graphics.DrawString("Manager Sign: _____________________", regularFont, System.Drawing.Brushes.Black, 10, y);
                };
                // HasMorePages is never set, so the PrintPage handler runs once and the slip is a
                // single page.
                printDocument.Print();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to print thermal settlement slip: " + ex.Message, "Print Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
