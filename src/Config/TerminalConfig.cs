/*
 * Holds the terminal settings as one JSON file and loads and saves them through Json.NET.
 * GetConfigFilePath picks where the file lives. Load returns the parsed file, or a default
 * instance when the file is missing, empty or unreadable. Save writes the public properties back
 * indented and logs a failure instead of throwing it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NLog;

namespace PaymentTerminal.Config
{
    public class TerminalConfig
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly string ConfigFileName = "configTerminal.json";

        /// <summary>
        /// Resolves the path in this order: next to this assembly; else a Plugin\PaymentTerminal
        /// folder under the app base directory, if it exists; else the base directory itself. Any
        /// exception yields the bare file name, which then resolves against the current directory.
        /// </summary>
        public static string GetConfigFilePath()
        {
            try
            {
                // Assembly.Location is empty for an assembly loaded from bytes, and only then do
                // the base-directory branches run.
                string codeBase = typeof(TerminalConfig).Assembly.Location;
                if (!string.IsNullOrEmpty(codeBase))
                {
                    string dir = Path.GetDirectoryName(codeBase);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return Path.Combine(dir, ConfigFileName);
                    }
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string pluginDir = Path.Combine(baseDir, "Plugin", "PaymentTerminal");
                if (Directory.Exists(pluginDir))
                {
                    return Path.Combine(pluginDir, ConfigFileName);
                }
                return Path.Combine(baseDir, ConfigFileName);
            }
            catch
            {
                return ConfigFileName;
            }
        }

        public static TerminalConfig Load()
        {
            string configPath = GetConfigFilePath();
            try
            {
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    // Properties absent from the JSON keep their initialiser defaults, because
                    // Json.NET assigns only the members present in the text. Null means the file
                    // held no object, for example empty text.
                    var cfg = JsonConvert.DeserializeObject<TerminalConfig>(json);
                    if (cfg != null) return cfg;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"Failed to load terminal config from {configPath}. Using default configuration.");
            }

            // Defaults are written only where no file exists: a file that can't be read keeps the user's settings
            var defaultConfig = new TerminalConfig();
            if (!File.Exists(configPath)) defaultConfig.Save();
            return defaultConfig;
        }

        public void Save()
        {
            string configPath = GetConfigFilePath();
            try
            {
                // The target folder is created when missing so that WriteAllText does not fail on
                // an absent directory. Any error is logged and the save is lost.
                string directory = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Writes all public settings; static members such as the logger and the file name
                // are not part of the output.
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(configPath, json);
                _logger.Info($"Terminal configuration saved to {configPath}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error saving terminal configuration to {configPath}");
            }
        }

        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// The default provider is the simulator, so a freshly written default file selects no
        /// hardware.
        /// </summary>
        public TerminalProviderType ProviderType { get; set; } = TerminalProviderType.VirtualSimulator;

        // Auto-Fallback Mode (when enabled, falls back to simulator if hardware/SDK is missing)
        public bool AutoFallbackToSimulator { get; set; } = false;

        // Network TCP Socket Config
        public string IpAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 8080;
        public int TimeoutSeconds { get; set; } = 60;

        // Physical Serial COM Config
        public string ComPort { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "One";

        // Merchant Level Credentials
        public string MerchantId { get; set; } = "MERCHANT001";
        public string TerminalId { get; set; } = "TID001";
        public string ApiKey { get; set; } = "";
        public string CurrencySymbol { get; set; } = "₹";

        // Features
        public bool EnableAudioChimes { get; set; } = true;
        public bool EnableDynamicQr { get; set; } = true;
        public bool AutoPrintReceiptOnApproval { get; set; } = true;

        // --- ANTI-FRAUD PROTECTION LAYER ---
        public bool EnableFraudPrevention { get; set; } = true;
        public bool PreventDuplicateCharges { get; set; } = true;
        public int DuplicateChargeWindowSeconds { get; set; } = 15;
        public bool RequireAdminApprovalForHighValue { get; set; } = true;
        public decimal HighValueThreshold { get; set; } = 50000m;
        public bool EnforceStrictRefundValidation { get; set; } = true;
        public bool BlockRapidDeclines { get; set; } = true;
        public int MaxFailedAttemptsPerCard { get; set; } = 3;

        // Simulator Config
        public int SimulatorDelaySeconds { get; set; } = 2;
        public bool SimulatorAlwaysApprove { get; set; } = true;
    }
}
