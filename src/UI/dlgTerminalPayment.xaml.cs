/*
 * Shows a modeless window while the terminal processes a sale or refund, and returns the outcome
 * as a Task<PaymentResponse> backed by _tcs. StartPaymentAsync or StartRefundAsync fills the
 * labels, shows the window and runs the terminal call on a thread-pool task. That task completes
 * _tcs and then closes the window through the Dispatcher. A recovered approval or a cashier
 * cancellation can also complete _tcs; TrySetResult lets only the first outcome stand. Terminal
 * status events are subscribed in the constructor and removed in OnClosed; they recolour the
 * status text and the progress bar.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PaymentTerminal.Core;

namespace PaymentTerminal.UI
{
    public partial class dlgTerminalPayment : Window
    {
        private PaymentRequest _request;
        private RefundRequest _refundRequest;
        /// <summary>
        /// Created by whichever Start method runs; every completion path uses TrySetResult, so
        /// results after the first are ignored.
        /// </summary>
        private TaskCompletionSource<PaymentResponse> _tcs;
        /// <summary>
        /// Shared by the background terminal call and the cancel button, and disposed when the
        /// window closes.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Selects which request the status-check and cancel buttons read the invoice number and
        /// amount from.
        /// </summary>
        private bool _isRefund = false;

        public dlgTerminalPayment()
        {
            InitializeComponent();
            TerminalManager.Instance.StatusChanged += OnTerminalStatusChanged;
        }

        public Task<PaymentResponse> StartPaymentAsync(PaymentRequest request)
        {
            _request = request;
            _isRefund = false;
            _tcs = new TaskCompletionSource<PaymentResponse>();

            lblHeaderTitle.Text = "Payment Terminal / EDC Payment";
            lblInvoiceNumber.Text = "INV: #" + request.InvoiceNumber;
            lblTotalAmount.Text = $"{request.CurrencySymbol}{request.Amount:N2}";
            lblStatusMessage.Text = "👉 Please Swipe, Insert or Tap Card on Terminal";
            lblSubStatus.Text = "Waiting for customer authorization & PIN entry...";

            Show();
            Activate();

            // The terminal call runs off the UI thread with ConfigureAwait(false), so Close must
            // be marshalled back through the Dispatcher. An exception becomes a declined response
            // with code ERR instead of a faulted task.
            Task.Run(async () =>
            {
                try
                {
                    var response = await TerminalManager.Instance.ProcessSaleAsync(_request, _cts.Token).ConfigureAwait(false);
                    _tcs.TrySetResult(response);
                    await this.Dispatcher.InvokeAsync(() => Close());
                }
                catch (Exception ex)
                {
                    _tcs.TrySetResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "ERR", ex.Message));
                    await this.Dispatcher.InvokeAsync(() => Close());
                }
            });

            return _tcs.Task;
        }

        public Task<PaymentResponse> StartRefundAsync(RefundRequest request)
        {
            _refundRequest = request;
            _isRefund = true;
            _tcs = new TaskCompletionSource<PaymentResponse>();

            lblHeaderTitle.Text = "Card Refund / Reversal";
            lblInvoiceNumber.Text = "REFUND: #" + request.InvoiceNumber;
            // Refunds display a fixed rupee sign, and a null OriginalRrn is shown as N/A.
            lblTotalAmount.Text = $"₹{request.Amount:N2}";
            lblStatusMessage.Text = "👉 Tap or Insert Card for Reversal";
            lblSubStatus.Text = "Reversing against original RRN: " + (request.OriginalRrn ?? "N/A");

            Show();
            Activate();

            Task.Run(async () =>
            {
                try
                {
                    var response = await TerminalManager.Instance.ProcessRefundAsync(_refundRequest, _cts.Token).ConfigureAwait(false);
                    _tcs.TrySetResult(response);
                    await this.Dispatcher.InvokeAsync(() => Close());
                }
                catch (Exception ex)
                {
                    _tcs.TrySetResult(PaymentResponse.CreateDeclined(request.InvoiceNumber, request.Amount, "ERR", ex.Message));
                    await this.Dispatcher.InvokeAsync(() => Close());
                }
            });

            return _tcs.Task;
        }

        private void OnTerminalStatusChanged(object sender, TerminalStatusUpdateEventArgs e)
        {
            // Status events can arrive from the background terminal task, so label and brush
            // changes are queued onto the UI thread.
            this.Dispatcher.InvokeAsync(() =>
            {
                lblStatusMessage.Text = e.DisplayMessage;
                switch (e.Status)
                {
                    // Approved fills the progress bar to 100. Declined and Error only stop its
                    // animation, and every other status turns the message blue.
                    case TerminalStatusEnum.Approved:
                        lblStatusMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                        pbProgress.IsIndeterminate = false;
                        pbProgress.Value = 100;
                        break;

                    case TerminalStatusEnum.Declined:
                    case TerminalStatusEnum.Error:
                        lblStatusMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                        pbProgress.IsIndeterminate = false;
                        break;

                    default:
                        lblStatusMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0369A1"));
                        break;
                }
            });
        }

        private async void btnCheckLastStatus_Click(object sender, RoutedEventArgs e)
        {
            // Manual local checker to query if machine previously registered an approved tap
            try
            {
                btnCheckLastStatus.IsEnabled = false;
                lblSubStatus.Text = "Querying terminal memory for last approval status...";

                // Uses the invoice of whichever mode the window was started in; before either
                // Start call it is null.
                string invoiceNo = _isRefund ? _refundRequest?.InvoiceNumber : _request?.InvoiceNumber;
                var recovered = await TerminalManager.Instance.RecoverLastTransactionStatusAsync(invoiceNo);

                // Only a successful recovered transaction completes the task. A NOT_FOUND code
                // tells the cashier to carry on, and any other failure shows the error message,
                // which is blank when no response came back.
                if (recovered != null && recovered.IsSuccess)
                {
                    _tcs?.TrySetResult(recovered);
                    Close();
                }
                else
                {
                    lblSubStatus.Text = recovered?.ErrorCode == "NOT_FOUND"
                        ? "No previous approval found on machine. Please proceed with transaction."
                        : "Could not check the terminal: " + recovered?.ErrorMessage;
                }
            }
            finally
            {
                btnCheckLastStatus.IsEnabled = true;
            }
        }

        private async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the token first so the in-flight terminal call can stop, then asks the
            // terminal itself to abort. It then completes the task as declined with code
            // CANCELLED, using amount 0 when no request is set.
            _cts.Cancel();
            await TerminalManager.Instance.CancelInFlightPaymentAsync();
            _tcs?.TrySetResult(PaymentResponse.CreateDeclined(_isRefund ? _refundRequest?.InvoiceNumber : _request?.InvoiceNumber, _isRefund ? _refundRequest?.Amount ?? 0 : _request?.Amount ?? 0, "CANCELLED", "Cashier cancelled payment"));
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Removing the handler stops TerminalManager.Instance from holding this closed window
            // and updating its labels.
            TerminalManager.Instance.StatusChanged -= OnTerminalStatusChanged;
            _cts?.Dispose();
        }
    }
}
