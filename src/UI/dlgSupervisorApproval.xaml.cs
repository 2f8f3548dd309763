/*
 * Gates an operation behind supervisor approval and reports the outcome through IsApproved,
 * ApprovedBy and DialogResult; WPF only lets DialogResult be set on a window opened with
 * ShowDialog. For local approval, the entered username and password are trimmed. They are then
 * checked by CustomLocalAdminValidator when one is assigned, or otherwise by a reflection search
 * of the loaded assemblies for a user list with an administrator role. Remote approval hands the
 * request and reason to CustomRemoteAdminRequester; without that hook it only waits and updates a
 * status line. Both delegates are static, so one assignment applies to every instance of this
 * dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NLog;
using PaymentTerminal.Core;

namespace PaymentTerminal.UI
{
    public partial class dlgSupervisorApproval : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        // Global delegates for hooking real Inventory+ Administrator validation callbacks
        public static Func<string, string, bool> CustomLocalAdminValidator { get; set; }
        /// <summary>
        /// Receives the pending request and the reason text and resolves to true to approve; false
        /// leaves the dialog open for another attempt.
        /// </summary>
        public static Func<PaymentRequest, string, Task<bool>> CustomRemoteAdminRequester { get; set; }

        /// <summary>
        /// Stays false unless a local or remote check succeeds; ApprovedBy then holds the typed
        /// username, or a fixed label for remote approval.
        /// </summary>
        public bool IsApproved { get; private set; } = false;
        public string ApprovedBy { get; private set; } = "";

        private readonly PaymentRequest _request;
        private readonly string _reason;

        public dlgSupervisorApproval(PaymentRequest request, string reason)
        {
            InitializeComponent();
            _request = request;
            _reason = reason;

            // A null request leaves the invoice and amount labels unchanged; later uses reach it
            // through null-conditional access, and the remote hook receives it as null.
            if (_request != null)
            {
                lblInvoiceNo.Text = "Invoice: #" + _request.InvoiceNumber;
                lblAmount.Text = $"{_request.CurrencySymbol}{_request.Amount:N2}";
            }

            // A null or empty reason keeps whatever prompt text the label already has.
            if (!string.IsNullOrEmpty(_reason))
            {
                lblPromptReason.Text = _reason;
            }

            // Focus username textbox on load
            Loaded += (s, e) =>
            {
                // Runs on Loaded so the text box belongs to a shown window when focus is
                // requested; both logical and keyboard focus are set.
                txtAdminUsername.Focus();
                Keyboard.Focus(txtAdminUsername);
            };
        }

        /// <summary>
        /// Enter in the password box submits the same way as the unlock button; KeyEventArgs
        /// derives from RoutedEventArgs, so it can be passed straight through.
        /// </summary>
        private void txtAdminPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnLocalUnlock_Click(sender, e);
            }
        }

        private void btnLocalUnlock_Click(object sender, RoutedEventArgs e)
        {
            string username = txtAdminUsername.Text?.Trim() ?? "";
            string password = txtAdminPassword.Password?.Trim() ?? "";

            // Whitespace-only input trims to empty and is rejected here, before any validator
            // runs.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Please enter both supervisor username and password.", "Input Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                bool isValid = false;

                // An assigned validator fully replaces the reflection lookup. An exception from
                // either path is caught below, logged and shown, and the dialog stays open.
                if (CustomLocalAdminValidator != null)
                {
                    isValid = CustomLocalAdminValidator(username, password);
                }
                else
                {
                    // Validate dynamically using Inventory+ native MasterData ServiceFactory
                    isValid = ValidateUserAgainstMasterData(username, password);
                }

                if (isValid)
                {
                    _logger.Info($"Supervisor override granted by user '{username}' for Invoice #{_request?.InvoiceNumber} ({_request?.Amount:N2}).");
                    IsApproved = true;
                    ApprovedBy = username;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show("Access Denied: Invalid credentials or user does not possess Administrator / Supervisor privileges.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error verifying supervisor credentials");
                MessageBox.Show("Authentication error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true for a non-deleted user whose username matches case-insensitively and whose
        /// trimmed password matches exactly, provided that user qualifies as an administrator. Any
        /// missing type, property, method or null value along the chain leads to false.
        /// </summary>
        private bool ValidateUserAgainstMasterData(string username, string password)
        {
            try
            {
                // Dynamic reflection lookup for Inventory+ ServiceFactory MasterData.GetUsers()
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var serviceFactoryType = asm.GetType("InventoryPlus.Service.ServiceFactory");
                    if (serviceFactoryType != null)
                    {
                        var masterDataProp = serviceFactoryType.GetProperty("MasterData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        if (masterDataProp != null)
                        {
                            var masterDataObj = masterDataProp.GetValue(null);
                            if (masterDataObj != null)
                            {
                                var getUsersMethod = masterDataObj.GetType().GetMethod("GetUsers");
                                if (getUsersMethod != null)
                                {
                                    var usersList = getUsersMethod.Invoke(masterDataObj, null) as System.Collections.IEnumerable;
                                    if (usersList != null)
                                    {
                                        foreach (var u in usersList)
                                        {
                                            var uType = u.GetType();
                                            // A user without an is_deleted property counts as not
                                            // deleted; a non-boolean value there throws on the
                                            // cast and ends the whole lookup as false through the
                                            // catch below.
                                            var isDeletedProp = uType.GetProperty("is_deleted");
                                            bool isDeleted = isDeletedProp != null && (bool)isDeletedProp.GetValue(u);

                                            if (isDeleted) continue; // Exclude soft-deleted users

                                            var uNameProp = uType.GetProperty("Username");
                                            var uPassProp = uType.GetProperty("Password");

                                            string dbUname = uNameProp?.GetValue(u)?.ToString()?.Trim() ?? "";
                                            string dbPass = uPassProp?.GetValue(u)?.ToString()?.Trim() ?? "";

                                            // When credentials match but the user does not
                                            // qualify, the scan moves on, so a later entry with
                                            // the same name and password can still grant approval.
                                            if (dbUname.Equals(username, StringComparison.OrdinalIgnoreCase) && dbPass.Equals(password))
                                            {
                                                // Check user roles for 'Administrator'
                                                var rolesProp = uType.GetProperty("Roles");
                                                var rolesObj = rolesProp?.GetValue(u) as System.Collections.IEnumerable;

                                                if (rolesObj != null)
                                                {
                                                    // One qualifying role is enough: a Role value of
                                                    // Administrator or Admin in any letter case, or the
                                                    // text 1. For example, roles Cashier then admin
                                                    // return true on the second.
                                                    foreach (var r in rolesObj)
                                                    {
                                                        var roleProp = r.GetType().GetProperty("Role");
                                                        string roleVal = roleProp?.GetValue(r)?.ToString() ?? "";
                                                        if (roleVal.Equals("Administrator", StringComparison.OrdinalIgnoreCase) ||
                                                            roleVal.Equals("Admin", StringComparison.OrdinalIgnoreCase) ||
                                                            roleVal == "1")
                                                        {
                                                            return true;
                                                        }
                                                    }
                                                }
                                                // Succeeds as admin if explicitly admin username
                                                if (dbUname.Equals("admin", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection errors are only logged as warnings; the method then returns false,
                // which the caller reports as access denied.
                _logger.Warn(ex, "Dynamic MasterData validation exception");
            }

            return false;
        }

        private async void btnRequestRemoteApproval_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnRequestRemoteApproval.IsEnabled = false;
                lblRemoteStatus.Text = "Sending remote authorization request to manager's mobile...";

                // The button stays disabled while waiting, so only one remote request is in
                // flight; it is re-enabled on a decline or an error.
                if (CustomRemoteAdminRequester != null)
                {
                    bool approved = await CustomRemoteAdminRequester(_request, _reason);
                    if (approved)
                    {
                        IsApproved = true;
                        ApprovedBy = "Remote Mobile Admin";
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        lblRemoteStatus.Text = "❌ Remote request was declined or timed out.";
                        btnRequestRemoteApproval.IsEnabled = true;
                    }
                }
                else
                {
                    // Simulated demo remote request if no cloud hook exists
                    await Task.Delay(1500);
                    // In this path IsApproved stays false and the button is not re-enabled, so the
                    // dialog can only end through local unlock or cancel.
                    lblRemoteStatus.Text = "📱 Remote approval request sent to store manager. Please wait...";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error requesting remote mobile approval");
                lblRemoteStatus.Text = "Error: " + ex.Message;
                btnRequestRemoteApproval.IsEnabled = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Records an explicit refusal; DialogResult false also ends the ShowDialog call that
            // opened the window.
            IsApproved = false;
            DialogResult = false;
            Close();
        }
    }
}
