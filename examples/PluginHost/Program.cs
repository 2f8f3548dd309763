// Example host: does InventoryPlus's part for the Payment Terminal plug-in, and no more. It composes the
// plug-ins in a folder with MEF, sets Connection, prints what RaisePluginEvent brings and runs one action.
//   PluginHost.exe [--plugins DIR] pay <invoice> <amount>
//   PluginHost.exe [--plugins DIR] refund <invoice> <amount> <original RRN>
//   PluginHost.exe [--plugins DIR] settings
// Like the plug-in's screens and tray icon it needs Windows (WPF).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using InventoryPlusPlugIn;

namespace PluginHost
{
    public class Program
    {
        [ImportMany]
        public IEnumerable<IVisualPlugin> Plugins { get; set; }

        [STAThread]
        public static int Main(string[] args)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "PaymentTerminal");
            if (args.Length > 1 && args[0] == "--plugins")
            {
                folder = args[1];
                args = args.Skip(2).ToArray();
            }
            string action = args.FirstOrDefault();
            if (!(action == "pay" && args.Length == 3 || action == "refund" && args.Length == 4 || action == "settings"))
            {
                Console.Error.WriteLine("usage: PluginHost [--plugins DIR] pay <invoice> <amount> | refund <invoice> <amount> <original RRN> | settings");
                return 2;
            }

            // The host is a WPF application: the plug-in's dialogs run on its dispatcher
            var app = new Application { ShutdownMode = action == "settings" ? ShutdownMode.OnLastWindowClose : ShutdownMode.OnExplicitShutdown };

            var host = new Program();
            new CompositionContainer(new DirectoryCatalog(folder)).ComposeParts(host);
            var plugin = host.Plugins.FirstOrDefault();
            if (plugin == null)
            {
                Console.Error.WriteLine("No IVisualPlugin found in " + folder);
                return 1;
            }

            plugin.Connection = "InventoryPlus example host";
            plugin.RaisePluginEvent += (s, e) => Console.WriteLine($"[{plugin.Name}] {Describe(e.Result ?? e.param)}");

            Action<object> callback = result =>
            {
                Console.WriteLine("PaymentResponse:");
                foreach (string name in new[] { "IsSuccess", "RRN", "ApprovalCode", "CardScheme", "MaskedPan", "ErrorCode", "ErrorMessage" })
                {
                    Console.WriteLine($"  {name}: {result?.GetType().GetProperty(name)?.GetValue(result)}");
                }
                app.Dispatcher.InvokeAsync(app.Shutdown);
            };

            if (action == "settings")
            {
                plugin.Proc();
            }
            else
            {
                plugin.Func(new
                {
                    Action = action == "pay" ? "ProcessPayment" : "ProcessRefund",
                    InvoiceNumber = args[1],
                    Amount = decimal.Parse(args[2], CultureInfo.InvariantCulture),
                    OriginalRrn = action == "refund" ? args[3] : null,
                    Callback = callback
                });
            }
            app.Run();
            return 0;
        }

        // Lists an event object's public properties: Name=Value, ...
        private static string Describe(object obj)
        {
            return obj == null ? "" : string.Join(", ", obj.GetType().GetProperties().Select(p => $"{p.Name}={p.GetValue(obj)}"));
        }
    }
}
