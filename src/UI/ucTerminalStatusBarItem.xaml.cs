/*
 * Shows the payment terminal's state in a status bar item. A coloured dot and text reflect a
 * disabled, simulator or real provider, and a badge and tooltip show the last payment response
 * held by TerminalManager. The display refreshes on construction and on load. It also refreshes on
 * each StatusChanged raised while the control is loaded, and after a click opens the configuration
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PaymentTerminal.Core;
using PaymentTerminal.Config;

namespace PaymentTerminal.UI
{
    public partial class ucTerminalStatusBarItem : UserControl
    {
        public ucTerminalStatusBarItem()
        {
            InitializeComponent();
            
            // Listen for terminal global status changes while the control is shown
            Loaded += (s, e) => { TerminalManager.Instance.StatusChanged += OnStatusChanged; UpdateStatusDisplay(); };
            // Unsubscribing stops the singleton's event from holding this control and updating it
            // after removal. Loaded subscribes again, so a reloaded control resumes its updates.
            Unloaded += (s, e) => TerminalManager.Instance.StatusChanged -= OnStatusChanged;
            UpdateStatusDisplay();
        }

        private void OnStatusChanged(object sender, TerminalStatusUpdateEventArgs e)
        {
            // InvokeAsync queues the refresh on the control's dispatcher, so it runs on the UI
            // thread whichever thread raised the event.
            this.Dispatcher.InvokeAsync(() => UpdateStatusDisplay());
        }

        /// <summary>
        /// Reads the config and last response afresh on each call instead of using the event
        /// arguments, so any caller gets the current state.
        /// </summary>
        public void UpdateStatusDisplay()
        {
            var cfg = TerminalManager.Instance.CurrentConfig;
            if (!cfg.IsEnabled)
            {
                elStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                lblStatusText.Text = "EDC: Disabled";
                if (pnlLastTxInfo != null) pnlLastTxInfo.Visibility = Visibility.Collapsed;
                this.ToolTip = null;
            }
            else
            {
                if (cfg.ProviderType == TerminalProviderType.VirtualSimulator)
                {
                    elStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")); // Amber for simulator
                    lblStatusText.Text = "EDC: Simulator";
                }
                else
                {
                    elStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")); // Green for real
                    // Shows the enum member's name as it stands after "EDC: ".
                    lblStatusText.Text = $"EDC: {cfg.ProviderType}";
                }

                // Update last payment bill badge
                var lastPay = TerminalManager.Instance.LastPaymentResponse;
                if (lastPay != null && pnlLastTxInfo != null && lblLastTxDetails != null)
                {
                    pnlLastTxInfo.Visibility = Visibility.Visible;
                    if (lastPay.IsSuccess)
                    {
                        pnlLastTxInfo.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7")); // Light green
                        lblLastTxDetails.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15803D")); // Dark green
                        lblLastTxDetails.Text = $"✔ Recv: ₹{lastPay.Amount:N2} ({lastPay.CardScheme ?? "Card"})";
                        
                        this.ToolTip = $"Last Transaction: APPROVED\nInvoice: #{lastPay.InvoiceNumber}\nAmount Received from Machine: ₹{lastPay.Amount:N2}\nCard: {lastPay.CardScheme} ({lastPay.MaskedPan})\nRRN: {lastPay.RRN}\nAuth: {lastPay.ApprovalCode}";
                    }
                    else
                    {
                        // A CANCELLED error code (set by the simulator's Cancel button or window
                        // close) hides the badge and tooltip instead of showing a rejection.
                        if (lastPay.ErrorCode != "CANCELLED")
                        {
                            pnlLastTxInfo.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2")); // Light red
                            lblLastTxDetails.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B91C1C")); // Dark red
                            // Messages of up to 25 characters are shown whole. Longer ones keep 22
                            // characters plus "...", so a 40-character message becomes 25
                            // characters, and a null or empty message shows "Declined".
                            string shortErr = (string.IsNullOrEmpty(lastPay.ErrorMessage) || lastPay.ErrorMessage.Length <= 25) ? (string.IsNullOrEmpty(lastPay.ErrorMessage) ? "Declined" : lastPay.ErrorMessage) : lastPay.ErrorMessage.Substring(0, 22) + "...";
                            lblLastTxDetails.Text = $"✖ Rejected: {shortErr}";
                            
                            this.ToolTip = $"Last Transaction: REJECTED / NOT PAID\nInvoice: #{lastPay.InvoiceNumber}\nReason: {lastPay.ErrorMessage}\nError Code: {lastPay.ErrorCode}";
                        }
                        else
                        {
                            pnlLastTxInfo.Visibility = Visibility.Collapsed;
                            this.ToolTip = null;
                        }
                    }
                }
            }
        }

        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Click indicator icon to open terminal config window
            var trayMgr = TrayIconManager.Instance;
            if (trayMgr != null)
            {
                trayMgr.ShowConfigurationWindow();
            }
            // Refreshes after the call returns so changed settings appear, and also refreshes when
            // no tray manager exists.
            UpdateStatusDisplay();
        }
    }
}
