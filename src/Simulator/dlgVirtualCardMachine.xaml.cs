/*
 * Runs a simulated card terminal window. A caller starts it with BeginPayment or BeginRefund, and
 * the user then picks a card profile and taps or enters a PIN. ProcessTransactionAsync waits,
 * shows an approved or declined screen, builds a PaymentResponse from the selected profile and
 * closes the window. The field _completedResponse is the shared completion marker that approval,
 * decline, cancel and close each set. The async steps check it after every delay so that a result
 * set in the meantime stands. The result is read back through GetCompletedResponse and is also
 * passed to _tcs when that is set.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PaymentTerminal.Core;
using PaymentTerminal.Audio;

namespace PaymentTerminal.Simulator
{
    public partial class dlgVirtualCardMachine : Window
    {
        private PaymentTerminal.Core.PaymentRequest _currentRequest;
        private PaymentTerminal.Core.RefundRequest _currentRefundRequest;
        private TaskCompletionSource<PaymentTerminal.Core.PaymentResponse> _tcs;
        private VirtualCardProfile _selectedProfile;
        private System.Text.StringBuilder _enteredPin = new System.Text.StringBuilder();
        /// <summary>
        /// This stays null while a transaction is open. The first path to set it decides the
        /// result, and ProcessTransactionAsync returns early once it finds it set.
        /// </summary>
        private PaymentTerminal.Core.PaymentResponse _completedResponse;
        /// <summary>
        /// Decides which of the two request fields supplies the invoice number and amount for every
        /// response built here.
        /// </summary>
        private bool _isRefundMode = false;

        public dlgVirtualCardMachine()
        {
            InitializeComponent();
            LoadProfiles();
        }

        /// <summary>
        /// Selecting index 0 raises SelectionChanged, which sets _selectedProfile. With no profiles
        /// it stays null, and processing then does nothing.
        /// </summary>
        private void LoadProfiles()
        {
            var profiles = VirtualCardProfile.GetPreconfiguredProfiles();
            cmbCardProfiles.ItemsSource = profiles;
            if (profiles.Count > 0)
            {
                cmbCardProfiles.SelectedIndex = 0;
            }
        }

        public PaymentTerminal.Core.PaymentResponse GetCompletedResponse()
        {
            return _completedResponse;
        }

        /// <summary>
        /// Clears the previous result and any PIN digits so the window can be reused. Call it
        /// before the user taps, because every response takes its invoice and amount from this
        /// request.
        /// </summary>
        public void BeginPayment(PaymentTerminal.Core.PaymentRequest request)
        {
            _currentRequest = request;
            _currentRefundRequest = null;
            _isRefundMode = false;
            _completedResponse = null;
            _enteredPin.Clear();

            lblScreenInvoice.Text = "INV: #" + request.InvoiceNumber;
            lblScreenAmount.Text = string.Format("{0}{1:N2}", request.CurrencySymbol, request.Amount);
            lblScreenStatus.Text = "WAITING FOR CARD...";
            lblScreenStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#A3BE8C");
            lblPinMasked.Visibility = Visibility.Collapsed;
            lblScreenPrompt.Text = "👉 Please Tap, Insert Card or Scan Dynamic QR";
        }

        /// <summary>
        /// Does the same reset as BeginPayment but in refund mode, so responses use the refund
        /// request. A null OriginalRrn is shown as N/A.
        /// </summary>
        public void BeginRefund(PaymentTerminal.Core.RefundRequest request)
        {
            _currentRefundRequest = request;
            _currentRequest = null;
            _isRefundMode = true;
            _completedResponse = null;
            _enteredPin.Clear();

            lblScreenInvoice.Text = "REFUND: #" + request.InvoiceNumber;
            lblScreenAmount.Text = string.Format("₹{0:N2}", request.Amount);
            lblScreenStatus.Text = "WAITING FOR CARD...";
            lblScreenStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#EBCB8B");
            lblPinMasked.Visibility = Visibility.Collapsed;
            lblScreenPrompt.Text = "👉 Card Tap/Insert for Reversal (Ref: " + (request.OriginalRrn ?? "N/A") + ")";
        }

        private void cmbCardProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedProfile = cmbCardProfiles.SelectedItem as VirtualCardProfile;
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.Content != null)
            {
                // Each keypad button's caption is appended as a digit, and the display shows one
                // asterisk per digit; three presses show "ENTER PIN: ***".
                _enteredPin.Append(btn.Content.ToString());
                lblPinMasked.Text = "ENTER PIN: " + new string('*', _enteredPin.Length);
                lblPinMasked.Visibility = Visibility.Visible;
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            _enteredPin.Clear();
            lblPinMasked.Text = "ENTER PIN: ";
        }

        private async void EnterButton_Click(object sender, RoutedEventArgs e)
        {
            // Enter starts processing without the PIN check that tapping does.
            await ProcessTransactionAsync();
        }

        private async void TapCardButton_Click(object sender, RoutedEventArgs e)
        {
            // With a PIN-required profile and no digits, a tap only prompts; the transaction
            // starts on a later tap or on Enter. The PIN is checked only for being non-empty.
            if (_selectedProfile != null && _selectedProfile.RequiresPin && _enteredPin.Length == 0)
            {
                lblScreenStatus.Text = "PIN REQUIRED";
                lblScreenStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#EBCB8B");
                lblScreenPrompt.Text = "👉 Please Enter 4-Digit PIN on keypad and press ENTER";
                lblPinMasked.Text = "ENTER PIN: ";
                lblPinMasked.Visibility = Visibility.Visible;
                return;
            }

            await ProcessTransactionAsync();
        }

        private async Task ProcessTransactionAsync()
        {
            if (_selectedProfile == null) return;

            lblScreenStatus.Text = "PROCESSING...";
            lblScreenStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#88C0D0");
            lblScreenPrompt.Text = "⏳ Communicating with Bank / Payment Gateway...";

            // Simulated bank round trip. The window stays responsive, so Cancel or closing can
            // complete the transaction during this wait.
            await Task.Delay(1200);
            if (_completedResponse != null) return; // Cancelled or closed while the bank was being asked

            // A missing request gives a null invoice and an amount of 0.
            string invoice = _isRefundMode ? _currentRefundRequest?.InvoiceNumber : _currentRequest?.InvoiceNumber;
            decimal amt = _isRefundMode ? (_currentRefundRequest?.Amount ?? 0) : (_currentRequest?.Amount ?? 0);

            if (_selectedProfile.IsApprovalExpected)
            {
                // The reference is local time as 12 digits (two each for year, month, day, 24-hour
                // hour, minute and second), so approvals within the same second share it.
                string rrn = DateTime.Now.ToString("yyMMddHHmmss");
                // Next excludes its upper bound, so this yields AUTH plus a number from 100000 to
                // 999998.
                string authCode = "AUTH" + new Random().Next(100000, 999999).ToString();

                lblScreenStatus.Text = _isRefundMode ? "REFUND APPROVED! ✅" : "APPROVED! ✅";
                lblScreenStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#A3BE8C");
                lblScreenPrompt.Text = "AUTH: " + authCode + " | RRN: " + rrn;
                SoundHelper.PlayApprovalChime();

                // Holds the approved screen briefly; the following check keeps a cancel or close
                // made during this gap from being replaced.
                await Task.Delay(800);
                if (_completedResponse != null) return;

                _completedResponse = PaymentTerminal.Core.PaymentResponse.CreateApproved(
                    invoice,
                    amt,
                    rrn,
                    authCode,
                    _selectedProfile.Scheme,
                    _selectedProfile.MaskedPan,
                    "SIM_TID01",
                    _selectedProfile.WalletType);

                _tcs?.TrySetResult(_completedResponse);
                Close();
            }
            else
            {
                lblScreenStatus.Text = "DECLINED! ❌";
                lblScreenStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#BF616A");
                lblScreenPrompt.Text = _selectedProfile.ErrorMessage ?? "Transaction Declined";
                SoundHelper.PlayDeclineAlert();

                // The profile's error code and message are used, with "51" and "Declined" as
                // fallbacks.
                await Task.Delay(1200);
                if (_completedResponse != null) return;

                _completedResponse = PaymentTerminal.Core.PaymentResponse.CreateDeclined(
                    invoice,
                    amt,
                    _selectedProfile.ErrorCode ?? "51",
                    _selectedProfile.ErrorMessage ?? "Declined");

                _tcs?.TrySetResult(_completedResponse);
                Close();
            }
        }

        /// <summary>
        /// Setting _completedResponse here makes a pending ProcessTransactionAsync stop after its
        /// current delay. The CANCELLED code also makes the status bar hide its badge.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            string invoice = _isRefundMode ? _currentRefundRequest?.InvoiceNumber : _currentRequest?.InvoiceNumber;
            decimal amt = _isRefundMode ? (_currentRefundRequest?.Amount ?? 0) : (_currentRequest?.Amount ?? 0);

            var cancelRes = PaymentTerminal.Core.PaymentResponse.CreateDeclined(
                invoice,
                amt,
                "CANCELLED",
                "Transaction cancelled by user");

            _completedResponse = cancelRes;
            _tcs?.TrySetResult(cancelRes);
            Close();
        }

        /// <summary>
        /// Gives every close path a result: an uncompleted window is recorded as a CANCELLED
        /// decline, and _tcs is completed only if it is not already done.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_completedResponse == null)
            {
                string invoice = _isRefundMode ? _currentRefundRequest?.InvoiceNumber : _currentRequest?.InvoiceNumber;
                decimal amt = _isRefundMode ? (_currentRefundRequest?.Amount ?? 0) : (_currentRequest?.Amount ?? 0);
                _completedResponse = PaymentTerminal.Core.PaymentResponse.CreateDeclined(invoice, amt, "CANCELLED", "Window closed");
            }
            if (_tcs != null && !_tcs.Task.IsCompleted)
            {
                _tcs.TrySetResult(_completedResponse);
            }
        }
    }
}
