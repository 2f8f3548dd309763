/*
 * Runs the system-tray presence of the payment terminal on a dedicated STA thread with its own
 * WinForms message loop. The tray icon and menu reflect the manager's configured provider, and
 * they are refreshed through its StatusChanged event. Calls from other threads are moved onto the
 * tray thread via BeginInvoke on the context menu, while the configuration, simulator and
 * settlement windows are opened on the WPF dispatcher. The tray icon is drawn in code and its
 * native icon handle is released on each redraw. Dispose ends the tray loop.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using NLog;
using PaymentTerminal.Core;

namespace PaymentTerminal
{
    public class TrayIconManager : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        private ToolStripMenuItem _statusMenuItem;
        private ToolStripMenuItem _modeMenuItem;
        private Thread _trayThread;
        /// <summary>
        /// Application.Run on the tray thread blocks on this context until Dispose calls
        /// ExitThread.
        /// </summary>
        private readonly System.Windows.Forms.ApplicationContext _trayContext = new System.Windows.Forms.ApplicationContext();
        private Dispatcher _wpfDispatcher;
        /// <summary>
        /// Static, so at most one configuration window is open across all tray managers. The
        /// window's Closed handler clears this field again.
        /// </summary>
        private static Window _activeConfigWindow = null;
        private static PaymentTerminal.Simulator.dlgVirtualCardMachine _activeSimulatorWindow = null;

        /// <summary>
        /// Frees the native icon handle created by Bitmap.GetHicon, which Icon.FromHandle does not
        /// release on its own.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Points at the most recently constructed manager. Payment code reaches the tray through
        /// this property and skips notifications while it is null.
        /// </summary>
        public static TrayIconManager Instance { get; private set; }

        public TrayIconManager()
        {
            Instance = this;
            // Falls back to the constructing thread's dispatcher when no WPF application is
            // running.
            _wpfDispatcher = System.Windows.Application.Current != null ? System.Windows.Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;

            // A background thread does not keep the process alive. STA is required for WinForms
            // menus and the notify icon, which are all created on this thread so they share its
            // message loop.
            _trayThread = new Thread(RunTrayMessageLoop);
            _trayThread.IsBackground = true;
            _trayThread.SetApartmentState(ApartmentState.STA);
            _trayThread.Start();
        }

        /// <summary>
        /// Builds the menu and icon, subscribes to status changes, then blocks in Application.Run
        /// until the context exits. The context menu is disposed only after the loop returns, and
        /// any exception during setup is logged and ends the thread.
        /// </summary>
        private void RunTrayMessageLoop()
        {
            try
            {
                _contextMenu = new ContextMenuStrip();

                _statusMenuItem = new ToolStripMenuItem("Payment Terminal: 🟢 Ready");
                _statusMenuItem.Enabled = false;
                _contextMenu.Items.Add(_statusMenuItem);

                _contextMenu.Items.Add(new ToolStripSeparator());

                // Menu: End-of-Day Card Sales Summary / Batch Settlement
                var settleItem = new ToolStripMenuItem("🧾 End-of-Day Card Sales Summary...");
                // Settlement, configuration and manual items hand off to methods that open their
                // windows on the WPF dispatcher rather than on this tray thread.
                settleItem.Click += (s, e) => ShowSettlementWindow();
                _contextMenu.Items.Add(settleItem);

                var testItem = new ToolStripMenuItem("⚡ Check Card Machine Connection");
                // Runs on the tray thread; after the await the message box appears with the
                // measured latency on success, or with the driver's message on failure.
                testItem.Click += async (s, e) =>
                {
                    var result = await TerminalManager.Instance.TestConnectionAsync();
                    string msg = result.IsSuccess 
                        ? $"✅ Card machine is connected and ready.\n\nResponse time: {result.LatencyMs} ms" 
                        : $"❌ Cannot reach card machine.\n\n{result.Message}";
                    System.Windows.Forms.MessageBox.Show(msg, "Card Machine Status", System.Windows.Forms.MessageBoxButtons.OK, 
                        result.IsSuccess ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
                };
                _contextMenu.Items.Add(testItem);

                _contextMenu.Items.Add(new ToolStripSeparator());

                var configItem = new ToolStripMenuItem("⚙ Configuration & Setup  (Admin Only)...");
                // Bold marks the configuration entry as the admin item.
                configItem.Font = new System.Drawing.Font(_contextMenu.Font, System.Drawing.FontStyle.Bold);
                configItem.Click += (s, e) => ShowConfigurationWindow();
                _contextMenu.Items.Add(configItem);

                _contextMenu.Items.Add(new ToolStripSeparator());

                var manualItem = new ToolStripMenuItem("📖 Cashier Training Manual...");
                manualItem.Click += (s, e) => OpenUserManual();
                _contextMenu.Items.Add(manualItem);

                _notifyIcon = new NotifyIcon
                {
                    Text = "InventoryPlus - Payment Terminal",
                    ContextMenuStrip = _contextMenu,
                    Visible = true
                };

                // Draws the first icon and status text right after the notify icon exists, since
                // both methods return early or fail while it is null.
                UpdateTrayIconImage();
                UpdateMenuAndTooltip();

                // Subscribe to status updates
                TerminalManager.Instance.StatusChanged += OnTerminalStatusChanged;

                // Double-click and single left-click both open the configuration window; the reuse
                // check in ShowConfigurationWindow keeps a double-click from opening two windows.
                _notifyIcon.DoubleClick += (s, e) => ShowConfigurationWindow();
                _notifyIcon.Click += (s, e) =>
                {
                    // Right-clicks are left out so they only open the context menu.
                    if (e is System.Windows.Forms.MouseEventArgs args && args.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        ShowConfigurationWindow();
                    }
                };

                System.Windows.Forms.Application.Run(_trayContext);
                _contextMenu.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error running Payment Terminal Tray message loop");
            }
        }

        /// <summary>
        /// The event may arrive on the WPF thread; UpdateMenuAndTooltip marshals itself onto the
        /// tray thread.
        /// </summary>
        private void OnTerminalStatusChanged(object sender, TerminalStatusUpdateEventArgs e)
        {
            UpdateMenuAndTooltip();
        }

        public void UpdateMenuAndTooltip()
        {
            try
            {
                // The menu and icon belong to the tray thread, so calls from elsewhere are queued
                // there with BeginInvoke and the current call returns at once.
                if (_contextMenu != null && _contextMenu.InvokeRequired)
                {
                    _contextMenu.BeginInvoke(new Action(() => UpdateMenuAndTooltip()));
                    return;
                }

                // Calls that arrive before the tray thread has created the icon are simply
                // dropped.
                if (_notifyIcon == null) return;

                // The label depends only on the configured provider type: the simulator shows as
                // simulator, and every other provider shows as live whatever the status reported
                // by the event.
                bool isSimulator = TerminalManager.Instance.CurrentConfig.ProviderType == PaymentTerminal.Config.TerminalProviderType.VirtualSimulator;
                string providerName = TerminalManager.Instance.CurrentConfig.ProviderType.ToString();

                string statusDesc = isSimulator ? "Payment Terminal: 🟡 Simulator (" + providerName + ")" : "Payment Terminal: 🟢 Live (" + providerName + ")";

                if (_statusMenuItem != null)
                {
                    _statusMenuItem.Text = statusDesc;
                }

                string tooltip = "InventoryPlus Payment Terminal\nProvider: " + providerName + "\nMode: " + (isSimulator ? "Simulator" : "Live");
                // Keeps the tooltip within 63 characters. A 70-character text becomes the first 60
                // characters plus "...", which is 63 in total.
                if (tooltip.Length > 63) tooltip = tooltip.Substring(0, 60) + "...";
                _notifyIcon.Text = tooltip;

                UpdateTrayIconImage();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Error updating tray menu/tooltip");
            }
        }

        /// <summary>
        /// Holds the icon currently shown, so the next redraw can free its native handle.
        /// </summary>
        private System.Drawing.Icon _currentCustomIcon = null;

        /// <summary>
        /// Draws a 16×16 icon: a blue circle with the currency symbol, plus a small status dot that
        /// is amber for the simulator and green otherwise. Any drawing failure falls back to the
        /// stock application icon.
        /// </summary>
        private void UpdateTrayIconImage()
        {
            try
            {
                bool isSimulator = TerminalManager.Instance.CurrentConfig.ProviderType == PaymentTerminal.Config.TerminalProviderType.VirtualSimulator;
                Color statusColor = isSimulator ? Color.FromArgb(245, 158, 11) : Color.FromArgb(16, 185, 129);
                string symbol = GetCurrencySymbolForTrayIcon();

                using (Bitmap bmp = new Bitmap(16, 16))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (var bgBrush = new SolidBrush(Color.FromArgb(16, 78, 150))) g.FillEllipse(bgBrush, 0, 0, 15, 15);

                    // Two-character symbols such as "A$" use 5.5 pt text starting at x=1 so they
                    // fit the circle; single characters use 7.5 pt starting at x=3.
                    float fSize = symbol.Length > 1 ? 5.5f : 7.5f;
                    float xPos = symbol.Length > 1 ? 1.0f : 3.0f;
                    using (Font font = new Font("Arial", fSize, System.Drawing.FontStyle.Bold))
                    {
                        g.DrawString(symbol, font, System.Drawing.Brushes.White, xPos, 1.5f);
                    }

                    // The 6×6 dot at (9,9) sits in the bottom-right corner, with a white ring to
                    // separate it from the blue background.
                    using (var statusBrush = new SolidBrush(statusColor)) g.FillEllipse(statusBrush, 9, 9, 6, 6);
                    using (var ringPen = new Pen(Color.White, 1f)) g.DrawEllipse(ringPen, 9, 9, 6, 6);

                    // GetHicon allocates a new native handle on every redraw. The previous icon's
                    // handle is destroyed before it is replaced, so repeated status changes do not
                    // pile up handles.
                    IntPtr hIcon = bmp.GetHicon();
                    if (_currentCustomIcon != null)
                    {
                        DestroyIcon(_currentCustomIcon.Handle);
                        _currentCustomIcon.Dispose();
                    }
                    _currentCustomIcon = System.Drawing.Icon.FromHandle(hIcon);
                    _notifyIcon.Icon = _currentCustomIcon;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Error creating tray icon bitmap");
                _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }
        }

        /// <summary>
        /// Maps the current culture's ISO currency code to a short glyph for the icon.
        /// </summary>
        private static string GetCurrencySymbolForTrayIcon()
        {
            try
            {
                var region = new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
                string iso = region.ISOCurrencySymbol;
                switch (iso)
                {
                    case "INR": return "₹";
                    case "USD": return "$";
                    case "EUR": return "€";
                    case "GBP": return "£";
                    case "JPY": return "¥";
                    case "CNY": return "¥";
                    case "AUD": return "A$";
                    case "CAD": return "C$";
                    case "AED": return "د";
                    default:
                        string mapped = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                        // Any other code falls back to the culture's own symbol, but symbols
                        // longer than two characters (for example a three-letter code) and null
                        // both become "$", since they would not fit the icon.
                        return mapped?.Length > 2 ? "$" : (mapped ?? "$");
                }
            }
            catch { return "$"; }
        }

        /// <summary>
        /// The balloon stays up for 3000 ms. Calls from other threads are queued onto the tray
        /// thread, and any exception is swallowed so that a notification never breaks a payment
        /// flow.
        /// </summary>
        public void ShowNotification(string title, string text, System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info)
        {
            try
            {
                if (_contextMenu != null && _contextMenu.InvokeRequired)
                {
                    _contextMenu.BeginInvoke(new Action(() => ShowNotification(title, text, icon)));
                    return;
                }
                _notifyIcon?.ShowBalloonTip(3000, title, text, icon);
            }
            catch { }
        }

        public void ShowSuccessNotification(string title, string text)
        {
            ShowNotification(title, text, System.Windows.Forms.ToolTipIcon.Info);
        }

        public void ShowFailureNotification(string title, string text)
        {
            ShowNotification(title, text, System.Windows.Forms.ToolTipIcon.Warning);
        }

        /// <summary>
        /// Runs on the WPF dispatcher asynchronously and does nothing when there is no WPF
        /// application.
        /// </summary>
        public void ShowConfigurationWindow()
        {
            if (System.Windows.Application.Current?.Dispatcher != null)
            {
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // An open window is restored from minimized and brought forward instead of
                    // opening a second copy.
                    if (_activeConfigWindow != null && _activeConfigWindow.IsLoaded)
                    {
                        if (_activeConfigWindow.WindowState == System.Windows.WindowState.Minimized)
                            _activeConfigWindow.WindowState = System.Windows.WindowState.Normal;
                        _activeConfigWindow.Activate();
                        _activeConfigWindow.Focus();
                        return;
                    }

                    var win = new System.Windows.Window
                    {
                        Title = "Payment Terminal Configuration & Setup",
                        Content = new UI.ucTerminalSettings(),
                        Width = 750,
                        Height = 670,
                        MinWidth = 650,
                        MinHeight = 550,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
                    };
                    _activeConfigWindow = win;
                    // Clears the field only if it still refers to this window, so a newer window's
                    // reference is not wiped out.
                    win.Closed += (s, e) => { if (_activeConfigWindow == win) _activeConfigWindow = null; };
                    win.Show();
                    win.Activate();
                });
            }
        }

        public void ShowSimulatorWindow()
        {
            if (System.Windows.Application.Current?.Dispatcher != null)
            {
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Uses the same reuse pattern as the configuration window, with its own static
                    // field.
                    if (_activeSimulatorWindow != null && _activeSimulatorWindow.IsLoaded)
                    {
                        if (_activeSimulatorWindow.WindowState == System.Windows.WindowState.Minimized)
                            _activeSimulatorWindow.WindowState = System.Windows.WindowState.Normal;
                        _activeSimulatorWindow.Activate();
                        _activeSimulatorWindow.Focus();
                        return;
                    }

                    var sim = new PaymentTerminal.Simulator.dlgVirtualCardMachine();
                    _activeSimulatorWindow = sim;
                    sim.Closed += (s, e) => { if (_activeSimulatorWindow == sim) _activeSimulatorWindow = null; };
                    sim.Show();
                    sim.Activate();
                });
            }
        }

        public void ShowSettlementWindow()
        {
            if (System.Windows.Application.Current?.Dispatcher != null)
            {
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var win = new UI.dlgBatchSettlement();
                    // Each call opens a new modal settlement dialog, with no reuse check.
                    win.ShowDialog();
                });
            }
        }

        /// <summary>
        /// Static, so it works without a tray instance. It opens the first candidate file that
        /// exists with the shell's default handler for .html files.
        /// </summary>
        public static void OpenUserManual()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string pluginDir = System.IO.Path.GetDirectoryName(typeof(TrayIconManager).Assembly.Location);

                // The candidate paths are checked in order, starting with folders beside this
                // assembly and under the application base directory, then one fixed absolute path.
                string[] searchPaths = new string[]
                {
                    System.IO.Path.Combine(pluginDir, "PaymentTerminal_UserManual.html"),
                    System.IO.Path.Combine(baseDir, "Plugin", "PaymentTerminal_UserManual.html"),
                    System.IO.Path.Combine(baseDir, "PaymentTerminal_UserManual.html"),
                    System.IO.Path.Combine(baseDir, "Plugin", "PaymentTerminal", "PaymentTerminal_UserManual.html"),
                    System.IO.Path.Combine(baseDir, "Plugin", "PaymentTerminal", "Documents", "PaymentTerminal_UserManual.html"),
                    System.IO.Path.Combine(pluginDir, "Documents", "PaymentTerminal_UserManual.html"),
                    @"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\PaymentTerminal\Documents\PaymentTerminal_UserManual.html"
                };

                foreach (var path in searchPaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                        return;
                    }
                }

                // Shown only when none of the candidate paths exists.
                System.Windows.Forms.MessageBox.Show("Payment Terminal User Manual file (PaymentTerminal_UserManual.html) not found in Documents folder.",
                    "User Manual", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening PaymentTerminal_UserManual.html");
                System.Windows.Forms.MessageBox.Show("Unable to open User Manual: " + ex.Message,
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unsubscribes from the shared manager, so it stops calling into this instance. The notify
        /// icon is hidden before disposal so it leaves the tray at once.
        /// </summary>
        public void Dispose()
        {
            try
            {
                TerminalManager.Instance.StatusChanged -= OnTerminalStatusChanged;
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                if (_currentCustomIcon != null)
                {
                    DestroyIcon(_currentCustomIcon.Handle);
                    _currentCustomIcon.Dispose();
                }
                // Makes Application.Run on the tray thread return, after which that thread
                // disposes the context menu.
                _trayContext.ExitThread();
            }
            catch { }
        }
    }
}
