/*
 * Exposes a payment terminal integration to a host application as an exported visual plugin. Setup
 * is shared by every instance through static fields: the first successful EnsureInitialized
 * subscribes to TerminalManager status changes and creates the tray icon manager, and nearly every
 * public entry point calls it first. Func reads an action name and arguments from a loosely typed
 * parameter object. For a sale or refund it starts the work on a background task, then reports the
 * result to an optional callback and through RaisePluginEvent. GetView returns either the settings
 * control or a status bar widget, and Dispose tears the shared state down so it can be initialized
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using InventoryPlusPlugIn;
using NLog;
using PaymentTerminal.Core;
using PaymentTerminal.UI;

namespace PaymentTerminal
{
    /// <summary>
    /// The MEF export under the IVisualPlugin contract lets a composition container find and
    /// construct this class.
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class PaymentTerminalPlugin : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These statics are shared by all instances. _initLock guards the check and set of
        /// _isInitialized, and _statusHandler keeps the subscribed delegate so Dispose can remove
        /// that same delegate.
        /// </summary>
        private static readonly object _initLock = new object();
        private static bool _isInitialized = false;
        private static TrayIconManager _trayManager;
        private static EventHandler<TerminalStatusUpdateEventArgs> _statusHandler;

        /// <summary>
        /// Points to the most recently constructed instance. The status handler raises events
        /// through it, so status updates reach only that instance's listeners.
        /// </summary>
        public static PaymentTerminalPlugin Instance { get; private set; }

        private string _name = "Payment Terminal / EDC Integration";
        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } }
        }

        private string _connection;
        public string Connection
        {
            get => _connection;
            set 
            { 
                if (_connection != value) { _connection = value; OnPropertyChanged("Connection"); }
                // Runs on every assignment, even when the value is unchanged; after a successful
                // initialization it returns at once.
                EnsureInitialized();
            }
        }

        public byte[] image => null;
        public List<PluginType> Extention => new List<PluginType> { PluginType.UserInterface };

        public object param { get; set; }
        public int Permission => 3;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        public PaymentTerminalPlugin()
        {
            Instance = this;
            EnsureInitialized();
        }

        public static void EnsureInitialized()
        {
            lock (_initLock)
            {
                // If an earlier attempt threw, the flag is still false and this call runs the
                // whole setup again.
                if (_isInitialized) return;
                _logger.Info("Initializing Payment Terminal Plugin (IVisualPlugin)...");
                try
                {
                    var manager = TerminalManager.Instance;
                    // The handler is stored in _statusHandler within the same expression so
                    // Dispose can unsubscribe exactly this delegate.
                    manager.StatusChanged += _statusHandler = (s, e) =>
                    {
                        try
                        {
                            // Status updates are sent as an anonymous object, and IsSimulation is
                            // true only when the current provider is VirtualSimulator. Exceptions
                            // from building the payload or from host listeners are swallowed so
                            // they do not propagate back into TerminalManager.
                            Instance?.RaisePluginEvent?.Invoke(Instance, new PluginEventArgs
                            {
                                pluginType = PluginType.UserInterface,
                                param = new 
                                {
                                    EventType = "StatusChanged",
                                    Status = e.Status.ToString(),
                                    Message = e.DisplayMessage,
                                    Provider = manager.CurrentConfig.ProviderType.ToString(),
                                    IsSimulation = manager.CurrentConfig.ProviderType == Config.TerminalProviderType.VirtualSimulator
                                }
                            });
                        }
                        catch { }
                    };

                    // The tray manager is only created when absent, so once Dispose clears it, a
                    // later initialization builds a new one.
                    if (_trayManager == null)
                    {
                        _trayManager = new TrayIconManager();
                    }

                    _isInitialized = true;
                    _logger.Info("Payment Terminal Plugin initialized successfully.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to initialize Payment Terminal Plugin");
                }
            }
        }

        public void Proc()
        {
            EnsureInitialized();
            _trayManager?.ShowConfigurationWindow();
        }

        // Helper to safely extract values from the dynamic plugin param
        private static object GetParamValue(object obj, string propertyName)
        {
            if (obj == null) return null;

            // The lookup runs in this order. A non-generic IDictionary is tried by exact key, then
            // by a case-insensitive scan of key strings, so a key "amount" still answers "Amount".
            // Next an IDictionary<string, object> is tried by exact key. Finally a public property
            // of that exact name is read by reflection, which covers anonymous objects. Null is
            // returned when nothing matches or reflection throws.
            if (obj is System.Collections.IDictionary dictionary)
            {
                if (dictionary.Contains(propertyName)) return dictionary[propertyName];
                foreach (object key in dictionary.Keys)
                {
                    if (string.Equals(key?.ToString(), propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return dictionary[key];
                    }
                }
            }

            if (obj is IDictionary<string, object> genericDict && genericDict.TryGetValue(propertyName, out object val))
            {
                return val;
            }

            try
            {
                var prop = obj.GetType().GetProperty(propertyName);
                if (prop != null)
                {
                    return prop.GetValue(obj, null);
                }
            }
            catch { }

            return null;
        }

        // Helper to invoke a callback delegate safely
        private static void SafeInvokeCallback(object callbackObj, object result)
        {
            if (callbackObj == null) return;

            try
            {
                // Callback shapes are checked in order. Action<PaymentResponse> is used only when
                // the result really is a PaymentResponse, then Action<object>, then any other
                // delegate through DynamicInvoke with the result as its single argument.
                // Exceptions thrown by the callback are discarded.
                if (callbackObj is Action<PaymentResponse> expectedCallback && result is PaymentResponse response)
                {
                    expectedCallback(response);
                }
                else if (callbackObj is Action<object> objCallback)
                {
                    objCallback(result);
                }
                else if (callbackObj is Delegate del)
                {
                    del.DynamicInvoke(result);
                }
            }
            catch { }
        }

        public void Func(dynamic paramIn)
        {
            EnsureInitialized();
            try
            {
                // A null parameter, or an action name not matched below, does nothing.
                if (paramIn != null)
                {
                    string action = GetParamValue(paramIn, "Action")?.ToString() ?? "";
                    object callback = GetParamValue(paramIn, "Callback");

                    if (action == "ProcessPayment")
                    {
                        // Missing values default to invoice "0" and amount 0. Convert.ToDecimal
                        // also accepts numeric strings, so "12.50" becomes 12.50m under a culture
                        // that uses a dot as the decimal separator.
                        string invoiceNumber = GetParamValue(paramIn, "InvoiceNumber")?.ToString() ?? "0";
                        decimal amount = Convert.ToDecimal(GetParamValue(paramIn, "Amount") ?? 0);
                        string customerName = GetParamValue(paramIn, "CustomerName")?.ToString();
                        string customerPhone = GetParamValue(paramIn, "CustomerPhone")?.ToString();

                        var req = new PaymentRequest
                        {
                            InvoiceNumber = invoiceNumber,
                            Amount = amount,
                            CustomerName = customerName,
                            CustomerPhone = customerPhone
                        };

                        // The sale runs on a thread-pool task, so Func returns before the terminal
                        // answers. The callback runs first, then RaisePluginEvent carries both the
                        // request and the result, and both happen on that background thread.
                        Task.Run(async () =>
                        {
                            var result = await TerminalManager.Instance.ProcessSaleAsync(req);
                            SafeInvokeCallback(callback, result);
                            RaisePluginEvent?.Invoke(this, new PluginEventArgs
                            {
                                pluginType = PluginType.UserInterface,
                                param = req,
                                Result = result
                            });
                        });
                    }
                    else if (action == "ProcessRefund")
                    {
                        string invoiceNumber = GetParamValue(paramIn, "InvoiceNumber")?.ToString() ?? "0";
                        decimal amount = Convert.ToDecimal(GetParamValue(paramIn, "Amount") ?? 0);
                        string originalRrn = GetParamValue(paramIn, "OriginalRrn")?.ToString();
                        // Without a Reason the refund gets "Sales Return"; OriginalRrn stays null
                        // when absent.
                        string reason = GetParamValue(paramIn, "Reason")?.ToString() ?? "Sales Return";

                        var req = new RefundRequest
                        {
                            InvoiceNumber = invoiceNumber,
                            Amount = amount,
                            OriginalRrn = originalRrn,
                            Reason = reason
                        };

                        Task.Run(async () =>
                        {
                            var result = await TerminalManager.Instance.ProcessRefundAsync(req);
                            SafeInvokeCallback(callback, result);
                            RaisePluginEvent?.Invoke(this, new PluginEventArgs
                            {
                                pluginType = PluginType.UserInterface,
                                param = req,
                                Result = result
                            });
                        });
                    }
                    else if (action == "OpenSettings")
                    {
                        // The settings and settlement windows are opened directly, without
                        // starting a task.
                        _trayManager?.ShowConfigurationWindow();
                    }
                    else if (action == "OpenSettlement")
                    {
                        _trayManager?.ShowSettlementWindow();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error executing PaymentTerminal Func");
            }
        }

        public object GetView()
        {
            EnsureInitialized();
            // With no parameter, the settings control is the result.
            return new ucTerminalSettings();
        }

        public object GetView(dynamic paramIn)
        {
            EnsureInitialized();
            try
            {
                if (paramIn != null)
                {
                    string viewType = GetParamValue(paramIn, "ViewType")?.ToString();
                    // The match on "StatusBarWidget" ignores case. Any other value, a missing
                    // ViewType or an exception during lookup falls back to the settings control.
                    if (string.Equals(viewType, "StatusBarWidget", StringComparison.OrdinalIgnoreCase))
                    {
                        return new ucTerminalStatusBarItem();
                    }
                }
            }
            catch { }
            return new ucTerminalSettings();
        }

        public void Dispose()
        {
            try
            {
                // These fields are static, so disposing any one instance removes the tray icon and
                // the status subscription for all instances. Resetting the flag lets the next
                // EnsureInitialized subscribe again.
                _trayManager?.Dispose();
                _trayManager = null;
                TerminalManager.Instance.StatusChanged -= _statusHandler;
                _isInitialized = false;
            }
            catch { }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Name and Connection call this only when their value actually changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
