/*
 * Looks for an attached card terminal in three stages and returns the first hit as a ready-made
 * configuration. First it runs seven network probes against one address at once; each probe
 * returns a result with IsFound true or returns null. If no probe finds anything, it checks the
 * serial ports from PortDiscoveryHelper against keyword rules in a fixed order, then takes the
 * first port as a generic device. If there are no ports, it returns a simulator result with
 * IsFound false. Each result holds a freshly loaded TerminalConfig with a few fields overwritten,
 * and the detector never calls Save on it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PaymentTerminal.Core;

namespace PaymentTerminal.Config
{
    /// <summary>
    /// The outcome of one detection run. IsFound is false only for the simulator fallback, and
    /// Config is the stored configuration with the provider, endpoint and fallback flag replaced.
    /// </summary>
    public class AutoDetectionResult
    {
        public bool IsFound { get; set; }
        public TerminalProviderType DetectedProvider { get; set; }
        public string DeviceModel { get; set; }
        public string ConnectionType { get; set; }
        public string EndpointOrPort { get; set; }
        public TerminalConfig Config { get; set; }
        public string SummaryMessage { get; set; }
        /// <summary>
        /// Milliseconds from the start of detection until a result was chosen, not the time of the
        /// single probe that matched.
        /// </summary>
        public long LatencyMs { get; set; }
    }

    public static class TerminalAutoDetector
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Instantly probes the system for physical EDC machines (Network/TCP, Serial/COM) 
        /// and returns a hydrated TerminalConfig ready for instant hardware activation.
        /// </summary>
        public static async Task<AutoDetectionResult> AutoDetectAndConfigureAsync(string preferredIp = "127.0.0.1", CancellationToken ct = default(CancellationToken))
        {
            // A blank address is replaced by the loopback address, so the probes then look for a
            // bridge running on this machine.
            if (string.IsNullOrWhiteSpace(preferredIp)) preferredIp = "127.0.0.1";

            var sw = System.Diagnostics.Stopwatch.StartNew();
            _logger.Info($"Starting autonomous EDC hardware auto-detection on target {preferredIp} and COM ports...");

            // Step 1: Parallel TCP/HTTP probes on the target IP
            var networkTasks = new List<Task<AutoDetectionResult>>
            {
                ProbePaytmBridgeAsync(preferredIp, ct),
                ProbePineLabsPlutusAsync(preferredIp, ct),
                ProbeInnovitiUniPayAsync(preferredIp, ct),
                ProbePaxPosLinkAsync(preferredIp, ct),
                ProbeOpiNexoAsync(preferredIp, ct),
                ProbeRazorpayPosAsync(preferredIp, ct),
                ProbeStripeLocalAsync(preferredIp, ct)
            };

            // WhenAll waits for every probe, so this stage lasts as long as the slowest one, which
            // the 1 to 1.5 second limits in the probes bound. Each probe catches all exceptions
            // and returns null, so this await does not throw. Cancelling ct makes the probes
            // return null, but the token is not checked again, so the serial and fallback stages
            // still run.
            var networkResults = await Task.WhenAll(networkTasks);
            // Results are checked in the order of the list, so when several probes succeed, the
            // earlier entry wins rather than the fastest responder.
            foreach (var res in networkResults)
            {
                if (res != null && res.IsFound)
                {
                    sw.Stop();
                    // Probes leave LatencyMs at 0; only the chosen network result gets the elapsed
                    // time here.
                    res.LatencyMs = sw.ElapsedMilliseconds;
                    _logger.Info($"Autonomous Auto-Detection MATCH FOUND: {res.SummaryMessage}");
                    return res;
                }
            }

            // Step 2: Serial Hardware Probes (Retail MSwipe, Mosambee, Bluetooth BBPOS, Ingenico, Verifone)
            var comPorts = PortDiscoveryHelper.ScanPorts();
            // Ports are visited in ScanPorts order, and the first port that matches any rule is
            // returned, so a generic USB adapter listed earlier beats a vendor-named port listed
            // later. Within one port, the vendor keywords are tried first, then Bluetooth, then
            // generic USB-serial chips. A Bluetooth port that is also flagged USB is therefore set
            // up as Bluetooth.
            foreach (var port in comPorts)
            {
                // The null guards keep IndexOf from throwing if an entry lacks a description or
                // name.
                string desc = port.Description ?? "";
                string name = port.PortName ?? "";

                // Match known hardware profiles by device description or port capabilities
                if (desc.IndexOf("Paytm", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    // Ports matched by a vendor name are set to 115200 baud; the Bluetooth,
                    // generic USB and first-port fallbacks use 9600.
                    return CreateSerialResult(TerminalProviderType.PaytmEdc, "Paytm Smart POS (USB CDC)", name, 115200, sw.ElapsedMilliseconds, $"Detected Paytm EDC on {name}");
                }
                if (desc.IndexOf("Pine", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("Plutus", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    return CreateSerialResult(TerminalProviderType.PineLabsPlutus, "Pine Labs Plutus Terminal (USB)", name, 115200, sw.ElapsedMilliseconds, $"Detected Pine Labs Plutus on {name}");
                }
                if (desc.IndexOf("Innoviti", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("UniPay", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    return CreateSerialResult(TerminalProviderType.InnovitiUniPay, "Innoviti UniPay Terminal (USB)", name, 115200, sw.ElapsedMilliseconds, $"Detected Innoviti UniPay on {name}");
                }
                if (desc.IndexOf("PAX", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("POSLink", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    return CreateSerialResult(TerminalProviderType.PaxPosLink, "PAX Smart POS Terminal (USB CDC)", name, 115200, sw.ElapsedMilliseconds, $"Detected PAX POSLink on {name}");
                }
                // Several brand keywords share this one rule and map to the same standard provider
                // type.
                if (desc.IndexOf("Ingenico", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("Verifone", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("Castles", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("Telium", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("Tetra", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    return CreateSerialResult(TerminalProviderType.OpiNexoStandard, "Ingenico / Verifone Terminal (USB Serial)", name, 115200, sw.ElapsedMilliseconds, $"Detected Ingenico/Verifone EDC on {name}");
                }
                // IsBluetooth comes from the device ID or caption in ScanPorts; the extra keywords
                // catch readers whose caption names the device but not Bluetooth.
                if (port.IsBluetooth || desc.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("mPOS", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("D180", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("WisePad", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    return CreateSerialResult(TerminalProviderType.BluetoothSerial, "Bluetooth Wireless Card Reader (mPOS)", name, 9600, sw.ElapsedMilliseconds, $"Detected Bluetooth mPOS Swiper on {name}");
                }
                // IsUsbCdc is set for any WMI entry whose ID or caption mentions USB, so this rule
                // takes USB ports that no earlier rule claimed. The chip-name keywords match
                // captions even when that flag is false.
                if (port.IsUsbCdc || desc.IndexOf("USB Serial", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("CH340", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("CP210", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("FTDI", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("Prolific", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sw.Stop();
                    return CreateSerialResult(TerminalProviderType.UsbCdcSerial, "USB Serial Card Machine (MSwipe/Mosambee/Generic)", name, 9600, sw.ElapsedMilliseconds, $"Detected USB Serial EDC Terminal on {name}");
                }
            }

            // If we have COM ports but no specific matched model, suggest the first available COM port
            if (comPorts.Count > 0)
            {
                // Any remaining port, including a plain GetPortNames entry, is still reported with
                // IsFound true as a generic USB serial device at 9600 baud. The first entry is a
                // WMI result whenever WMI found any port.
                var firstPort = comPorts[0];
                sw.Stop();
                return CreateSerialResult(TerminalProviderType.UsbCdcSerial, $"Serial POS Device ({firstPort.PortName})", firstPort.PortName, 9600, sw.ElapsedMilliseconds, $"Configured Serial EDC Terminal on {firstPort.PortName}");
            }

            // Step 3: Default Fallback to Virtual Simulator
            sw.Stop();
            // The stored configuration is still loaded, so unrelated settings such as merchant
            // details and fraud limits carry over; only the provider and fallback flag change.
            var fallbackConfig = TerminalConfig.Load();
            fallbackConfig.ProviderType = TerminalProviderType.VirtualSimulator;
            fallbackConfig.AutoFallbackToSimulator = false;

            return new AutoDetectionResult
            {
                IsFound = false,
                DetectedProvider = TerminalProviderType.VirtualSimulator,
                DeviceModel = "Virtual Card Machine Simulator (Test Mode Only)",
                ConnectionType = "Internal Software Loopback",
                EndpointOrPort = "Offline Test Simulator",
                Config = fallbackConfig,
                SummaryMessage = "No physical card machine detected. Virtual Simulator configured for testing and staff training.",
                LatencyMs = sw.ElapsedMilliseconds
            };
        }

        /// <summary>
        /// Loads the saved configuration and overwrites the provider, COM port, baud rate and
        /// fallback flag, leaving the IP, data bits, parity and other fields as stored. Every
        /// serial match is built here and is marked as found with the same connection label.
        /// </summary>
        private static AutoDetectionResult CreateSerialResult(TerminalProviderType type, string model, string comPort, int baud, long latency, string summary)
        {
            var cfg = TerminalConfig.Load();
            cfg.ProviderType = type;
            cfg.ComPort = comPort;
            cfg.BaudRate = baud;
            cfg.AutoFallbackToSimulator = false;

            return new AutoDetectionResult
            {
                IsFound = true,
                DetectedProvider = type,
                DeviceModel = model,
                ConnectionType = "USB CDC / Serial COM",
                EndpointOrPort = comPort,
                Config = cfg,
                SummaryMessage = summary,
                LatencyMs = latency
            };
        }

        // --- Individual High-Speed TCP Probes ---

        private static async Task<AutoDetectionResult> ProbePaytmBridgeAsync(string ip, CancellationToken ct)
        {
            try
            {
                // The one-second client timeout bounds this probe. Any 2xx reply to the status
                // path counts as a find, and any exception, including a timeout or cancellation,
                // ends in null.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1000) })
                {
                    var resp = await http.GetAsync($"http://{ip}:8080/checkStatus", ct);
                    if (resp.IsSuccessStatusCode)
                    {
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.PaytmEdc;
                        cfg.IpAddress = ip;
                        cfg.Port = 8080;
                        // Only this probe replaces the stored TerminalId with a fixed value; the
                        // other probes keep the saved one.
                        cfg.TerminalId = "TID_PAYTM01";
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.PaytmEdc, DeviceModel = "Paytm All-In-One Smart POS / Soundbox Bridge", ConnectionType = "Local HTTP REST Bridge", EndpointOrPort = $"{ip}:8080", Config = cfg, SummaryMessage = $"Detected Paytm EDC Bridge on {ip}:8080" };
                    }
                }
            }
            catch { }
            // A miss is signalled by null rather than a result with IsFound false, and the caller
            // skips nulls.
            return null;
        }

        private static async Task<AutoDetectionResult> ProbePineLabsPlutusAsync(string ip, CancellationToken ct)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    // ConnectAsync is not given the token, so the race against Task.Delay enforces
                    // the 1.5-second limit. If the delay wins or is cancelled, the test below
                    // fails, and disposing the client abandons the pending connect.
                    var connectTask = tcp.ConnectAsync(ip, 8082);
                    var delayTask = Task.Delay(1500, ct);
                    // A refused connection completes connectTask as faulted, and WhenAny returns
                    // it without throwing, so tcp.Connected is what rejects it.
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && tcp.Connected)
                    {
                        // Any listener that accepts a TCP connection on this port counts as the
                        // device; no data is exchanged.
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.PineLabsPlutus;
                        cfg.IpAddress = ip;
                        cfg.Port = 8082;
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.PineLabsPlutus, DeviceModel = "Pine Labs Plutus Smart EDC", ConnectionType = "Local TCP Socket", EndpointOrPort = $"{ip}:8082", Config = cfg, SummaryMessage = $"Detected Pine Labs Plutus Service on {ip}:8082" };
                    }
                }
            }
            catch { }
            return null;
        }

        private static async Task<AutoDetectionResult> ProbeInnovitiUniPayAsync(string ip, CancellationToken ct)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    // Same race-and-check pattern as the previous probe, against port 8081.
                    var connectTask = tcp.ConnectAsync(ip, 8081);
                    var delayTask = Task.Delay(1500, ct);
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && tcp.Connected)
                    {
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.InnovitiUniPay;
                        cfg.IpAddress = ip;
                        cfg.Port = 8081;
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.InnovitiUniPay, DeviceModel = "Innoviti UniPay POS Terminal", ConnectionType = "Local TCP Socket", EndpointOrPort = $"{ip}:8081", Config = cfg, SummaryMessage = $"Detected Innoviti UniPay on {ip}:8081" };
                    }
                }
            }
            catch { }
            return null;
        }

        private static async Task<AutoDetectionResult> ProbePaxPosLinkAsync(string ip, CancellationToken ct)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    // Same race-and-check pattern, against port 10009.
                    var connectTask = tcp.ConnectAsync(ip, 10009);
                    var delayTask = Task.Delay(1500, ct);
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && tcp.Connected)
                    {
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.PaxPosLink;
                        cfg.IpAddress = ip;
                        cfg.Port = 10009;
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.PaxPosLink, DeviceModel = "PAX Smart Terminal (A920/S80/A80)", ConnectionType = "POSLink TCP Bridge", EndpointOrPort = $"{ip}:10009", Config = cfg, SummaryMessage = $"Detected PAX POSLink on {ip}:10009" };
                    }
                }
            }
            catch { }
            return null;
        }

        private static async Task<AutoDetectionResult> ProbeOpiNexoAsync(string ip, CancellationToken ct)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    // Same race-and-check pattern, against port 20002.
                    var connectTask = tcp.ConnectAsync(ip, 20002);
                    var delayTask = Task.Delay(1500, ct);
                    if (await Task.WhenAny(connectTask, delayTask) == connectTask && tcp.Connected)
                    {
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.OpiNexoStandard;
                        cfg.IpAddress = ip;
                        cfg.Port = 20002;
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.OpiNexoStandard, DeviceModel = "Ingenico / Verifone / Worldline (OPI Nexo)", ConnectionType = "OPI Nexo TCP Standard", EndpointOrPort = $"{ip}:20002", Config = cfg, SummaryMessage = $"Detected OPI Nexo Terminal on {ip}:20002" };
                    }
                }
            }
            catch { }
            return null;
        }

        private static async Task<AutoDetectionResult> ProbeRazorpayPosAsync(string ip, CancellationToken ct)
        {
            try
            {
                // Same as the first HTTP probe, but with a 1.5-second timeout and a different port
                // and path.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) })
                {
                    var resp = await http.GetAsync($"http://{ip}:9090/status", ct);
                    if (resp.IsSuccessStatusCode)
                    {
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.RazorpayPos;
                        cfg.IpAddress = ip;
                        cfg.Port = 9090;
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.RazorpayPos, DeviceModel = "Razorpay Smart POS / Ezetap", ConnectionType = "WebSocket / REST Bridge", EndpointOrPort = $"{ip}:9090", Config = cfg, SummaryMessage = $"Detected Razorpay POS on {ip}:9090" };
                    }
                }
            }
            catch { }
            return null;
        }

        private static async Task<AutoDetectionResult> ProbeStripeLocalAsync(string ip, CancellationToken ct)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) })
                {
                    // This probe uses HTTPS with HttpClient's default certificate validation. A
                    // reader whose certificate fails validation makes GetAsync throw, and the
                    // probe returns null.
                    var resp = await http.GetAsync($"https://{ip}:4443/v1/reader", ct);
                    if (resp.IsSuccessStatusCode)
                    {
                        var cfg = TerminalConfig.Load();
                        cfg.ProviderType = TerminalProviderType.StripeLocal;
                        cfg.IpAddress = ip;
                        cfg.Port = 4443;
                        cfg.AutoFallbackToSimulator = false;
                        return new AutoDetectionResult { IsFound = true, DetectedProvider = TerminalProviderType.StripeLocal, DeviceModel = "Stripe Terminal Local Reader", ConnectionType = "Local HTTPS Reader", EndpointOrPort = $"{ip}:4443", Config = cfg, SummaryMessage = $"Detected Stripe Terminal on {ip}:4443" };
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
