/*
 * Code-behind for a WPF settings panel that edits a payment terminal configuration: it loads a
 * TerminalConfig into the form, filters providers by region, shows only the connection fields the
 * chosen provider needs, and writes the form back through TerminalManager on save, test or
 * auto-detect. The provider combo and the simulator/live radio buttons keep each other in step
 * through their change handlers. Each change ends in UpdateUiVisibility, which reads the selection
 * through GetSelectedProviderType. _isInitialized keeps those handlers idle while
 * InitializeComponent builds the control, and _config holds the last loaded or detected
 * configuration. Admin checks make the form read-only on Loaded and guard the save and auto-detect
 * buttons again at click time, and two theme methods swap a shared set of brush resources.
 */
using NLog;
using PaymentTerminal.Config;
using PaymentTerminal.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PaymentTerminal.UI
{
    public partial class ucTerminalSettings : UserControl
    {
        /// <summary>
        /// Shared NLog logger for port-scan and auto-detect failures and for the read-only notice.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Last configuration read by LoadConfigData or returned by auto-detection;
        /// BuildCurrentConfig builds a fresh object from the form instead of editing this one.
        /// </summary>
        private TerminalConfig _config;
        /// <summary>
        /// Stays false during InitializeComponent, so Checked and SelectionChanged events raised
        /// while the XAML loads return early; once true, every handler runs, including those fired
        /// by the loads in the constructor.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Remembers the toggle state so the Loaded handler can reapply the matching theme when the
        /// control is loaded again.
        /// </summary>
        private bool _isDarkMode = false;

        public ucTerminalSettings()
        {
            InitializeComponent();
            // Set before the loads below so their selection changes flow through the normal
            // handlers and the closing UpdateUiVisibility call in LoadConfigData is not skipped.
            _isInitialized = true;

            // Initial Provider Load & Data Load
            LoadProviders();
            // Providers are listed first because LoadConfigData selects the saved provider by
            // searching the combo's items, and an empty list would give it nothing to find.
            LoadConfigData();

            // Security Check
            this.Loaded += (s, e) => 
            {
                // Runs on every Loaded event rather than once in the constructor, so the read-only
                // state and the remembered theme are applied again whenever the control is loaded.
                ApplyAdminAccessRights();
                if (_isDarkMode) ApplyDarkTheme(); else ApplyLightTheme();
            };
        }

        private void cmbRegionFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Captured before the list is rebuilt so the same provider stays selected if the new
            // region still lists it; otherwise LoadProviders falls back to the first item.
            TerminalProviderType currentProvider = GetSelectedProviderType();
            LoadProviders(currentProvider);
            UpdateUiVisibility();
        }

        /// <summary>
        /// Rebuilds the provider combo from every TerminalProviderType value that
        /// IsProviderInRegion accepts for the region filter's selected Tag. Each item shows
        /// GetProviderDisplayName text and carries the enum value as its Tag, which
        /// GetSelectedProviderType reads back. selectType names the item to reselect; when it is
        /// null the current selection is used.
        /// </summary>
        private void LoadProviders(TerminalProviderType? selectType = null)
        {
            if (cmbProvider == null) return;
            // A region item without a Tag, or no region filter at all, reads as "All", which lists
            // every provider.
            string region = (cmbRegionFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
            // Read before Items.Clear, because clearing drops the selected item that
            // GetSelectedProviderType reads from.
            TerminalProviderType currentSelection = selectType ?? GetSelectedProviderType();

            cmbProvider.Items.Clear();
            foreach (TerminalProviderType type in Enum.GetValues(typeof(TerminalProviderType)))
            {
                if (IsProviderInRegion(type, region))
                {
                    var item = new ComboBoxItem { Content = GetProviderDisplayName(type), Tag = type };
                    cmbProvider.Items.Add(item);
                    // Setting SelectedItem raises cmbProvider_SelectionChanged, which syncs the
                    // radio buttons and refreshes the panels.
                    if (type == currentSelection)
                    {
                        cmbProvider.SelectedItem = item;
                    }
                }
            }

            // Fallback if current not found in new region
            if (cmbProvider.SelectedItem == null && cmbProvider.Items.Count > 0)
            {
                // Example: with BluetoothSerial selected, choosing the "Japan" region leaves it
                // out, nothing matches, and the first listed provider in enum order becomes
                // selected. An empty list leaves no selection at all.
                cmbProvider.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Compares the region Tag exactly and case-sensitively. VirtualSimulator passes for every
        /// region, each named region's list includes UsbCdcSerial and CustomGenericTerminal, and a
        /// region string with no matching case lists every provider through the default branch.
        /// "USA" and "NorthAmerica" share one list.
        /// </summary>
        private bool IsProviderInRegion(TerminalProviderType type, string region)
        {
            if (region == "All" || type == TerminalProviderType.VirtualSimulator)
                return true;

            switch (region)
            {
                case "SouthAfrica":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Japan":
                    // Like the UK, Canada, Australia, Germany, Switzerland, France, Mexico and
                    // Europe lists, this one leaves out BluetoothSerial, so a Bluetooth selection
                    // falls back to the first item when this region is picked.
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "UAE":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.PayUPos || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Saudi":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "MiddleEast":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.PayUPos || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "India":
                    // The only region list without OpiNexoStandard and PaxPosLink; several
                    // provider types appear here and in no other list.
                    return type == TerminalProviderType.PaytmEdc || type == TerminalProviderType.PineLabsPlutus || type == TerminalProviderType.InnovitiUniPay || type == TerminalProviderType.BharatPePos || type == TerminalProviderType.RazorpayPos || type == TerminalProviderType.PayUPos || type == TerminalProviderType.PhonePePos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Pakistan":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "SriLanka":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Nepal":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaytmEdc || type == TerminalProviderType.PineLabsPlutus || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Bangladesh":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Philippines":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Malaysia":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "SoutheastAsia":
                    return type == TerminalProviderType.PayUPos || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "UK":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "USA":
                case "NorthAmerica":
                    return type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Canada":
                    return type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Australia":
                    return type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Germany":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Switzerland":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Nigeria":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "France":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Brazil":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Mexico":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.PayUPos || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Kenya":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Egypt":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Indonesia":
                    return type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PayUPos || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Europe":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.StripeLocal || type == TerminalProviderType.SquareTerminal || type == TerminalProviderType.CloverTerminal || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.CustomGenericTerminal;
                case "Universal":
                    return type == TerminalProviderType.OpiNexoStandard || type == TerminalProviderType.PaxPosLink || type == TerminalProviderType.UsbCdcSerial || type == TerminalProviderType.BluetoothSerial || type == TerminalProviderType.CustomGenericTerminal;
                default:
                    // An unrecognised region Tag shows the full list rather than an empty combo.
                    return true;
            }
        }

        /// <summary>
        /// Label text for the provider combo; an enum value without a case shows its member name.
        /// The text is display only, since the selection is read back from each item's Tag.
        /// </summary>
        private string GetProviderDisplayName(TerminalProviderType type)
        {
            switch (type)
            {
                case TerminalProviderType.VirtualSimulator: return "🖥 Virtual Card Machine Simulator";
                case TerminalProviderType.PaytmEdc: return "📱 Paytm All-In-One EDC / Soundbox (HTTP / USB)";
                case TerminalProviderType.PineLabsPlutus: return "💳 Pine Labs Plutus (Local TCP Port 8082)";
                case TerminalProviderType.InnovitiUniPay: return "💳 Innoviti UniPay (Local TCP Port 8081)";
                case TerminalProviderType.PaxPosLink: return "💳 PAX POSLink (International - TCP/Serial)";
                case TerminalProviderType.OpiNexoStandard: return "💳 Ingenico / Verifone / Worldline (OPI Nexo TCP)";
                case TerminalProviderType.UsbCdcSerial: return "🔌 USB CDC / Virtual COM Serial (MSwipe/Mosambee)";
                case TerminalProviderType.BluetoothSerial: return "📶 Bluetooth Wireless Card Swiper (mPOS)";
                case TerminalProviderType.RazorpayPos: return "💳 Razorpay POS / Ezetap (WebSocket 9090)";
                case TerminalProviderType.StripeLocal: return "💳 Stripe Terminal (Local IP Reader)";
                case TerminalProviderType.PayUPos: return "💳 PayU POS / PayU Hub (Local IP / Cloud API)";
                case TerminalProviderType.SquareTerminal: return "💳 Square Terminal (Local Network / API)";
                case TerminalProviderType.PhonePePos: return "📱 PhonePe POS / Smart Speaker Device";
                case TerminalProviderType.BharatPePos: return "📱 BharatPe POS / BharatPe Swipe & Soundbox";
                case TerminalProviderType.CloverTerminal: return "💳 Clover POS Terminal (Global Local REST / WebSocket)";
                case TerminalProviderType.CustomGenericTerminal: return "🛠 Custom / Generic Card Machine (Full Custom Setup)";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Reads the stored configuration through TerminalConfig.Load and copies it into the form,
        /// null-checking each control. It replaces _config, so a caller that assigned _config
        /// beforehand still sees the fields filled from Load's result. Order matters: radio
        /// buttons, then provider, then ports, then UpdateUiVisibility last so the panels match the
        /// final provider.
        /// </summary>
        private void LoadConfigData()
        {
            _config = TerminalConfig.Load();

            if (chkEnablePlugin != null) chkEnablePlugin.IsChecked = _config.IsEnabled;

            // Setting a radio raises Mode_Checked; for the simulator that selects the
            // VirtualSimulator item, and the provider loop below then confirms or overrides the
            // choice.
            if (_config.ProviderType == TerminalProviderType.VirtualSimulator)
            {
                if (rbVirtualSimulator != null) rbVirtualSimulator.IsChecked = true;
            }
            else
            {
                if (rbLiveHardware != null) rbLiveHardware.IsChecked = true;
            }

            if (txtIpAddress != null) txtIpAddress.Text = _config.IpAddress;
            if (txtPort != null) txtPort.Text = _config.Port.ToString();
            if (txtMerchantId != null) txtMerchantId.Text = _config.MerchantId;
            if (txtTerminalId != null) txtTerminalId.Text = _config.TerminalId;
            // A null ApiKey shows as an empty box, so a later save stores an empty string rather
            // than null.
            if (txtApiKey != null) txtApiKey.Text = _config.ApiKey ?? "";
            if (txtTimeout != null) txtTimeout.Text = _config.TimeoutSeconds.ToString();

            if (chkAudioChimes != null) chkAudioChimes.IsChecked = _config.EnableAudioChimes;
            if (chkDynamicQr != null) chkDynamicQr.IsChecked = _config.EnableDynamicQr;
            if (chkAutoPrint != null) chkAutoPrint.IsChecked = _config.AutoPrintReceiptOnApproval;

            // Fraud & Security
            if (chkEnableFraud != null) chkEnableFraud.IsChecked = _config.EnableFraudPrevention;
            // BuildCurrentConfig reads these fraud controls with ?., so a missing control saves
            // false.
            if (chkPreventDuplicate != null) chkPreventDuplicate.IsChecked = _config.PreventDuplicateCharges;
            if (txtDuplicateWindow != null) txtDuplicateWindow.Text = _config.DuplicateChargeWindowSeconds.ToString();
            if (chkHighValueAdmin != null) chkHighValueAdmin.IsChecked = _config.RequireAdminApprovalForHighValue;
            // F0 rounds away the fraction for display, e.g. 2500.75 shows as 2501, and saving then
            // stores the rounded figure.
            if (txtHighValueThreshold != null) txtHighValueThreshold.Text = _config.HighValueThreshold.ToString("F0");
            if (chkBlockRapidDeclines != null) chkBlockRapidDeclines.IsChecked = _config.BlockRapidDeclines;
            if (chkStrictRefunds != null) chkStrictRefunds.IsChecked = _config.EnforceStrictRefundValidation;

            // Provider
            if (cmbProvider != null)
            {
                // The cast expects every item's Tag to be a TerminalProviderType, as LoadProviders
                // creates them. If the saved provider is not in the current region's list, no item
                // matches and the combo keeps the selection LoadProviders made.
                for (int i = 0; i < cmbProvider.Items.Count; i++)
                {
                    var item = cmbProvider.Items[i] as ComboBoxItem;
                    if (item != null && (TerminalProviderType)item.Tag == _config.ProviderType)
                    {
                        cmbProvider.SelectedIndex = i;
                        break;
                    }
                }
            }

            // ScanPorts refills the COM list and picks the first port; setting Text afterwards
            // lets the saved port name take the place of that default.
            ScanPorts();
            if (!string.IsNullOrEmpty(_config.ComPort) && cmbComPort != null)
            {
                cmbComPort.Text = _config.ComPort;
            }

            if (cmbBaudRate != null)
            {
                // Matches the saved rate against each item's Content as text, e.g. 115200 selects
                // the item reading "115200"; with no match the current selection stays.
                for (int i = 0; i < cmbBaudRate.Items.Count; i++)
                {
                    if ((cmbBaudRate.Items[i] as ComboBoxItem)?.Content?.ToString() == _config.BaudRate.ToString())
                    {
                        cmbBaudRate.SelectedIndex = i;
                        break;
                    }
                }
            }

            // The handlers fired by the selections above can run before all fields are set, so
            // this final call refreshes the panels for the settled provider.
            UpdateUiVisibility();
        }

        /// <summary>
        /// Shared Checked handler for both mode radio buttons. Simulator mode also selects the
        /// VirtualSimulator item, whose SelectionChanged re-checks the already-checked simulator
        /// radio, so the exchange stops there. Live-hardware mode leaves the provider combo
        /// unchanged.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;

            if (rbVirtualSimulator?.IsChecked == true && cmbProvider != null)
            {
                for (int i = 0; i < cmbProvider.Items.Count; i++)
                {
                    var item = cmbProvider.Items[i] as ComboBoxItem;
                    // VirtualSimulator passes every region filter, so this loop finds it whenever
                    // the combo has items.
                    if (item != null && (TerminalProviderType)item.Tag == TerminalProviderType.VirtualSimulator)
                    {
                        cmbProvider.SelectedIndex = i;
                        break;
                    }
                }
            }

            UpdateUiVisibility();
        }

        /// <summary>
        /// Drives the radio buttons from the combo: the simulator item checks the simulator radio
        /// and any other tagged item checks live hardware. A selection without a provider Tag skips
        /// the sync and only refreshes the panels.
        /// </summary>
        private void cmbProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;

            // Smart bidirectional sync
            var selectedItem = cmbProvider?.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Tag is TerminalProviderType providerType)
            {
                if (providerType == TerminalProviderType.VirtualSimulator)
                {
                    if (rbVirtualSimulator != null) rbVirtualSimulator.IsChecked = true;
                }
                else
                {
                    if (rbLiveHardware != null) rbLiveHardware.IsChecked = true;
                }
            }

            UpdateUiVisibility();
        }

        /// <summary>
        /// Shows or hides the serial, baud, network and API-key panels and sets the guide text for
        /// the provider from GetSelectedProviderType. The simulator hides all four, the serial
        /// types show COM and baud only, CustomGenericTerminal shows all four, and the network
        /// providers show IP and port with the API key for some of them. A provider with no branch
        /// leaves panels and text as they were.
        /// </summary>
        private void UpdateUiVisibility()
        {
            if (!_isInitialized) return;
            // Leaves everything unchanged if any panel or the guide label is missing, so callers
            // need not check them first.
            if (lblProviderGuide == null || gridSerialSettings == null || gridBaudSettings == null || gridNetworkSettings == null || gridApiKeySettings == null) return;

            TerminalProviderType selectedType = GetSelectedProviderType();

            // Example: picking the simulator collapses all four panels, but a saved IP or COM port
            // stays in its hidden box and is still written by BuildCurrentConfig on save.
            if (selectedType == TerminalProviderType.VirtualSimulator)
            {
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridNetworkSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "Virtual POS Simulator (Test & Demo Mode): 100% offline simulation. Generates realistic ISO 8583 responses for testing and cashier training without requiring real bank hardware or API keys.";
            }
            else if (selectedType == TerminalProviderType.UsbCdcSerial)
            {
                // The serial types show COM port and baud rate only; IP, port and API key are
                // hidden but still saved from their boxes.
                gridSerialSettings.Visibility = Visibility.Visible;
                gridBaudSettings.Visibility = Visibility.Visible;
                gridNetworkSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "USB CDC Serial (MSwipe / Mosambee / Generic EDC): Connect your card machine via USB. Click 'Scan Ports', select the detected COM port and set Baud Rate (Standard: 9600 or 115200).";
            }
            else if (selectedType == TerminalProviderType.BluetoothSerial)
            {
                gridSerialSettings.Visibility = Visibility.Visible;
                gridBaudSettings.Visibility = Visibility.Visible;
                gridNetworkSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "Bluetooth Wireless mPOS: Pair your wireless card swiper via Windows Bluetooth Settings (SPP/RFCOMM), then scan and select the assigned outgoing COM port.";
            }
            else if (selectedType == TerminalProviderType.PaytmEdc)
            {
                // From here on each network provider shows IP and port and hides the serial
                // settings; the branches differ only in whether the API key panel is shown and in
                // the guide text.
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "Paytm All-In-One EDC / Soundbox: Communicates with local Paytm Bridge on Port 8080 (Default: 127.0.0.1:8080). Enter your Merchant ID (MID) and Terminal ID (TID) from your Paytm Business Dashboard. Enter API Key if required by your merchant profile.";
            }
            else if (selectedType == TerminalProviderType.PineLabsPlutus)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "Pine Labs Plutus: Connects to local Pine Labs Plutus Windows Bridge service on TCP Port 8082 (Default: 127.0.0.1:8082). Ensure the Pine Labs Plutus Service tray icon is running on this POS computer.";
            }
            else if (selectedType == TerminalProviderType.InnovitiUniPay)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "Innoviti UniPay: Connects to local Innoviti UniPay Bridge on TCP Port 8081 (Default: 127.0.0.1:8081). Enter the Merchant ID and Terminal ID assigned to your retail store.";
            }
            else if (selectedType == TerminalProviderType.PaxPosLink)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "PAX POSLink: Communicates with PAX smart terminals (A920, S80, A80, D200) over TCP Port 10009. Enter the PAX terminal's LAN IP address and ensure POSLink application is active.";
            }
            else if (selectedType == TerminalProviderType.OpiNexoStandard)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Collapsed;
                lblProviderGuide.Text = "OPI / Nexo Standard: Open POS Interface (IFSF/OPI) for Ingenico (Tetra/Telium), Verifone (Engage/Point), and Worldline terminals on TCP Port 20002.";
            }
            else if (selectedType == TerminalProviderType.RazorpayPos)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "Razorpay Smart POS / Ezetap: Connects via local Android bridge service on Port 9090. Enter your Razorpay API Key (rzp_live_...) and Merchant ID from your Razorpay Dashboard.";
            }
            else if (selectedType == TerminalProviderType.StripeLocal)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "Stripe Terminal: Connects to BBPOS WisePOS E / Verifone P400 local reader on Port 4443. Enter your Stripe Secret Key (sk_live_...) in API Key and reader ID (tmr_...) in Terminal ID.";
            }
            else if (selectedType == TerminalProviderType.PayUPos)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "PayU POS / PayU Hub: Connects to PayU Desktop POS Agent / Hub (Default: 127.0.0.1:8085). Enter your Merchant ID (MID) and API Key from your PayU Merchant Dashboard.";
            }
            else if (selectedType == TerminalProviderType.SquareTerminal)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "Square Terminal: Connects to Square Terminal via Local Network / Cloud API. Enter your Square Access Token in API Key and Device ID in Terminal ID.";
            }
            else if (selectedType == TerminalProviderType.PhonePePos)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "PhonePe POS / Smart Speaker: Connects to PhonePe Android POS / Smart Device on Port 8080. Enter your Merchant ID and Salt / API Key.";
            }
            else if (selectedType == TerminalProviderType.BharatPePos)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "BharatPe POS / BharatSwipe: Connects to BharatPe Android EDC machine or BharatPe Hub. Enter your Merchant ID (MID) and API Secret Key from BharatPe Merchant Portal.";
            }
            else if (selectedType == TerminalProviderType.CloverTerminal)
            {
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Collapsed;
                gridBaudSettings.Visibility = Visibility.Collapsed;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "Clover POS Terminal: Connects via local Clover REST Network Pay / WebSocket (Default: 192.168.1.X:12345). Enter your Clover OAuth API Token in API Key and Merchant ID in MID.";
            }
            else if (selectedType == TerminalProviderType.CustomGenericTerminal)
            {
                // The only branch that shows all four panels at once.
                gridNetworkSettings.Visibility = Visibility.Visible;
                gridSerialSettings.Visibility = Visibility.Visible;
                gridBaudSettings.Visibility = Visibility.Visible;
                gridApiKeySettings.Visibility = Visibility.Visible;
                lblProviderGuide.Text = "🛠 Custom / Generic Card Machine: All connection parameters are unlocked. Configure IP Address & Port (for LAN/Wi-Fi/REST), COM Port & Baud Rate (for USB/Serial/Bluetooth), and API Auth Token / Merchant ID.";
            }
        }

        /// <summary>
        /// Reads the provider from the selected combo item's Tag. With no tagged selection it uses
        /// the mode radio: simulator mode gives VirtualSimulator, and otherwise the member in the
        /// last return is used, so callers get a value even when the combo is empty.
        /// </summary>
        private TerminalProviderType GetSelectedProviderType()
        {
            var selectedItem = cmbProvider?.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Tag is TerminalProviderType type)
            {
                return type;
            }

            if (rbVirtualSimulator?.IsChecked == true)
            {
                return TerminalProviderType.VirtualSimulator;
            }

            return TerminalProviderType.PaytmEdc;
        }

        /// <summary>
        /// Asks TerminalAutoDetector to probe for a terminal at the IP in the form, or at loopback
        /// when the box is empty, then hands the returned config to TerminalManager and reloads the
        /// form. The button is disabled for the duration and re-enabled in finally; a non-admin is
        /// stopped before the try, so the button is left untouched in that case.
        /// </summary>
        private async void btnAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCurrentUserAdmin())
            {
                MessageBox.Show("Administrator privileges are required to auto-detect and configure payment terminals.", 
                    "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                btnAutoDetect.IsEnabled = false;
                // Status text is set before the await so it stays visible while detection runs;
                // the UI thread stays free during the await.
                lblDiagStatus.Text = "🔍 Auto-detecting connected card machine & bridges...";
                lblDiagStatus.Foreground = new SolidColorBrush(Colors.DarkOrange);
                lblDiagDetails.Text = "Probing USB CDC, Bluetooth, and local POS bridge ports (Paytm 8080, Pine Labs 8082, Innoviti 8081, PAX 10009)...";

                string targetIp = txtIpAddress.Text?.Trim();
                if (string.IsNullOrEmpty(targetIp)) targetIp = "127.0.0.1";

                // Run auto-detection engine
                var result = await TerminalAutoDetector.AutoDetectAndConfigureAsync(targetIp);

                // IsFound separates a detected device from a result that still carries a config
                // and is reported as simulator mode; both kinds are applied the same way before
                // the messages differ.
                if (result != null && result.Config != null)
                {
                    // Apply detected config to local form
                    TerminalManager.Instance.UpdateConfig(result.Config);
                    _config = result.Config;
                    // LoadConfigData calls TerminalConfig.Load again and overwrites _config, so
                    // the fields show what Load returns after UpdateConfig.
                    LoadConfigData(); // Reload UI fields with detected values

                    if (result.IsFound)
                    {
                        lblDiagStatus.Text = $"● {result.DeviceModel} Detected & Configured ✅";
                        lblDiagStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2E7D32"));
                        lblDiagDetails.Text = $"{result.SummaryMessage} | Connection: {result.ConnectionType} ({result.EndpointOrPort}) | Latency: {result.LatencyMs}ms";

                        MessageBox.Show($"Successfully auto-detected and configured {result.DeviceModel} on {result.EndpointOrPort}!\n\nAll settings have been automatically applied.", 
                            "Card Machine Auto-Detected", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        lblDiagStatus.Text = "● Ready in Virtual Simulator Mode 🟡";
                        lblDiagStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E65100"));
                        lblDiagDetails.Text = result.SummaryMessage;

                        MessageBox.Show(result.SummaryMessage, 
                            "Auto-Detection Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from detection, UpdateConfig or the reload end here; they are logged and
                // shown in the diagnostics labels without a dialog.
                _logger.Error(ex, "Error during auto-detection");
                lblDiagStatus.Text = "Auto-detection error ❌";
                lblDiagStatus.Foreground = new SolidColorBrush(Colors.Red);
                lblDiagDetails.Text = ex.Message;
            }
            finally
            {
                btnAutoDetect.IsEnabled = true;
            }
        }

        private void btnScanPorts_Click(object sender, RoutedEventArgs e)
        {
            ScanPorts();
        }

        /// <summary>
        /// Replaces the COM port list with the ports PortDiscoveryHelper finds, listed by each
        /// entry's ToString text, and selects the first. BuildCurrentConfig later cuts the COM name
        /// out of that text. A failure is only logged, leaving the list cleared or partly filled.
        /// </summary>
        private void ScanPorts()
        {
            try
            {
                var ports = PortDiscoveryHelper.ScanPorts();
                cmbComPort.Items.Clear();
                foreach (var p in ports)
                {
                    cmbComPort.Items.Add(p.ToString());
                }
                if (cmbComPort.Items.Count > 0)
                {
                    cmbComPort.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error scanning ports in UI");
            }
        }

        /// <summary>
        /// Tests with the form's current, unsaved values: BuildCurrentConfig's result is pushed
        /// into TerminalManager through the same UpdateConfig call the save button uses, then
        /// TestConnectionAsync runs against it. Any exception is shown in the diagnostics labels,
        /// and the button is re-enabled in finally.
        /// </summary>
        private async void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled first so a second click cannot start an overlapping test while the
                // first one awaits.
                btnTestConnection.IsEnabled = false;
                lblDiagStatus.Text = "Testing connection...";
                lblDiagStatus.Foreground = new SolidColorBrush(Colors.DarkOrange);
                lblDiagDetails.Text = "Sending diagnostic ping...";

                var tempConfig = BuildCurrentConfig();
                TerminalManager.Instance.UpdateConfig(tempConfig);

                var result = await TerminalManager.Instance.TestConnectionAsync();

                if (result.IsSuccess)
                {
                    lblDiagStatus.Text = "● Connected & Ready ✅";
                    lblDiagStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2E7D32"));
                    // A null DeviceModel shows as N/A in the details line.
                    lblDiagDetails.Text = $"{result.Message} | Latency: {result.LatencyMs} ms | Model: {result.DeviceModel ?? "N/A"}";
                }
                else
                {
                    lblDiagStatus.Text = "● Unreachable / Disconnected ❌";
                    lblDiagStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C62828"));
                    lblDiagDetails.Text = result.Message;
                }
            }
            catch (Exception ex)
            {
                lblDiagStatus.Text = "Error during test ❌";
                lblDiagStatus.Foreground = new SolidColorBrush(Colors.Red);
                lblDiagDetails.Text = ex.Message;
            }
            finally
            {
                btnTestConnection.IsEnabled = true;
            }
        }

        private void btnLaunchSimulator_Click(object sender, RoutedEventArgs e)
        {
            // Opened modeless and without an owner, so it can stay open beside the settings; each
            // click creates another window.
            var win = new PaymentTerminal.Simulator.dlgVirtualCardMachine();
            win.Show();
            win.Activate();
        }

        private void btnSettleBatch_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by the window hosting this control, so it stays in front of that
            // window and blocks it until closed.
            var win = new dlgBatchSettlement();
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
        }

        private void btnOpenHelp_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        /// <summary>
        /// Grants admin when the thread principal is in any of the roles "Administrator", "1" or
        /// "Admin". The save and auto-detect handlers call it again on each click, and
        /// ApplyAdminAccessRights uses it on Loaded.
        /// </summary>
        private bool IsCurrentUserAdmin()
        {
            try
            {
                var user = System.Threading.Thread.CurrentPrincipal;
                if (user != null)
                {
                    if (user.IsInRole("Administrator") || user.IsInRole("1") || user.IsInRole("Admin"))
                    {
                        return true;
                    }
                }

                // Fallback: if no specific role system is configured, allow access
                if (user == null || string.IsNullOrEmpty(user.Identity?.Name))
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Switches the form between read-only and editable from IsCurrentUserAdmin, and does
        /// nothing at all when any of the core controls is missing. Only the controls named here
        /// change; the test connection button and the other buttons keep their state, and the
        /// expand toggle can still show the advanced panel.
        /// </summary>
        private void ApplyAdminAccessRights()
        {
            if (pnlAdminWarning == null || chkEnablePlugin == null || gbHardwareSettings == null || gbOptions == null || btnAutoDetect == null || btnSaveConfig == null) return;

            bool isAdmin = IsCurrentUserAdmin();
            if (!isAdmin)
            {
                // Show warning message
                pnlAdminWarning.Visibility = Visibility.Visible;

                // Disable all configuration controls
                chkEnablePlugin.IsEnabled = false;
                // Disabling a group box disables every control inside it through WPF's inherited
                // IsEnabled, which is how the hardware fields become read-only.
                gbHardwareSettings.IsEnabled = false;
                gbOptions.IsEnabled = false;
                if (gbFraudSettings != null) gbFraudSettings.IsEnabled = false;
                if (pnlAdvancedContent != null) pnlAdvancedContent.IsEnabled = false;
                btnAutoDetect.IsEnabled = false;
                btnSaveConfig.IsEnabled = false;

                _logger.Info("Payment Terminal settings opened in Read-Only mode (Non-admin user).");
            }
            else
            {
                // The admin branch sets every one of these back to enabled, so a later Loaded with
                // different rights can flip the form either way.
                pnlAdminWarning.Visibility = Visibility.Collapsed;

                chkEnablePlugin.IsEnabled = true;
                gbHardwareSettings.IsEnabled = true;
                gbOptions.IsEnabled = true;
                if (gbFraudSettings != null) gbFraudSettings.IsEnabled = true;
                if (pnlAdvancedContent != null) pnlAdvancedContent.IsEnabled = true;
                btnAutoDetect.IsEnabled = true;
                btnSaveConfig.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stores the flag before applying so a later Loaded reapplies dark, and relabels the
        /// toggle to offer the other mode.
        /// </summary>
        private void tglDarkMode_Checked(object sender, RoutedEventArgs e)
        {
            _isDarkMode = true;
            ApplyDarkTheme();
            if (tglDarkMode != null) tglDarkMode.Content = "☀ Light Mode";
        }

        private void tglDarkMode_Unchecked(object sender, RoutedEventArgs e)
        {
            _isDarkMode = false;
            ApplyLightTheme();
            if (tglDarkMode != null) tglDarkMode.Content = "🌙 Dark Mode";
        }

        /// <summary>
        /// Writes the same twelve brush keys as ApplyDarkTheme into this control's resources, so
        /// switching one way fully replaces the other. Only elements that look these keys up
        /// dynamically pick up the new brushes.
        /// </summary>
        private void ApplyLightTheme()
        {
            var resources = this.Resources;
            resources["ThemeBg"] = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            resources["ThemeCardBg"] = new SolidColorBrush(Colors.White);
            resources["ThemeBorder"] = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            resources["ThemeHeaderBg"] = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            resources["ThemeText"] = new SolidColorBrush(Color.FromRgb(46, 52, 64));
            resources["ThemeSubText"] = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            resources["ThemeInputBg"] = new SolidColorBrush(Colors.White);
            resources["ThemeInputBorder"] = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            resources["ThemeInputText"] = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            resources["ThemeGroupHeader"] = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            resources["ThemeAdvBg"] = new SolidColorBrush(Color.FromRgb(255, 247, 237));
            resources["ThemeAdvBorder"] = new SolidColorBrush(Color.FromRgb(254, 215, 170));
        }

        /// <summary>
        /// Mirror of ApplyLightTheme over the same keys; a key added to one method and not the
        /// other keeps the previous theme's brush after a switch.
        /// </summary>
        private void ApplyDarkTheme()
        {
            var resources = this.Resources;
            resources["ThemeBg"] = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            resources["ThemeCardBg"] = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            resources["ThemeBorder"] = new SolidColorBrush(Color.FromRgb(51, 68, 85));
            resources["ThemeHeaderBg"] = new SolidColorBrush(Color.FromRgb(22, 35, 54));
            resources["ThemeText"] = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            resources["ThemeSubText"] = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            resources["ThemeInputBg"] = new SolidColorBrush(Color.FromRgb(40, 58, 80));
            resources["ThemeInputBorder"] = new SolidColorBrush(Color.FromRgb(68, 92, 114));
            resources["ThemeInputText"] = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            resources["ThemeGroupHeader"] = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            resources["ThemeAdvBg"] = new SolidColorBrush(Color.FromRgb(28, 24, 10));
            resources["ThemeAdvBorder"] = new SolidColorBrush(Color.FromRgb(92, 64, 26));
        }

        /// <summary>
        /// Only changes visibility; whether the panel's content can be edited is set by
        /// ApplyAdminAccessRights.
        /// </summary>
        private void tglAdvancedExpand_Checked(object sender, RoutedEventArgs e)
        {
            if (pnlAdvancedContent != null) pnlAdvancedContent.Visibility = Visibility.Visible;
            if (tglAdvancedExpand != null) tglAdvancedExpand.Content = "▲ Collapse";
        }

        private void tglAdvancedExpand_Unchecked(object sender, RoutedEventArgs e)
        {
            if (pnlAdvancedContent != null) pnlAdvancedContent.Visibility = Visibility.Collapsed;
            if (tglAdvancedExpand != null) tglAdvancedExpand.Content = "▼ Expand";
        }

        /// <summary>
        /// Scans once to report the result in the advanced panel, then ScanPorts scans again to
        /// refill the main COM list, so the two can differ if a device appears or drops between
        /// calls. Example: two ports found gives "Found 2 port(s): " followed by their PortName
        /// values joined with commas.
        /// </summary>
        private void btnScanPortsAdv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ports = PortDiscoveryHelper.ScanPorts();
                if (lblScanResult != null)
                {
                    lblScanResult.Text = ports.Count > 0 
                        ? $"Found {ports.Count} port(s): " + string.Join(", ", ports.ConvertAll(p => p.PortName)) 
                        : "No USB or Bluetooth card machine ports detected. Check cable/Bluetooth pairing.";
                }

                ScanPorts(); // sync main COM port combobox
            }
            catch (Exception ex)
            {
                // Reached for errors from the first scan or from building the result text;
                // ScanPorts catches and logs its own.
                _logger.Error(ex, "Error scanning ports from Advanced panel");
                if (lblScanResult != null) lblScanResult.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Rechecks admin rights at click time, separately from the button's disabled state, then
        /// builds the config from the form and hands it to TerminalManager.UpdateConfig. Success
        /// and failure are both reported by dialog, and the form is not reloaded afterwards.
        /// </summary>
        private void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCurrentUserAdmin())
            {
                MessageBox.Show("Administrator privileges are required to modify payment terminal settings.", 
                    "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var config = BuildCurrentConfig();
                TerminalManager.Instance.UpdateConfig(config);

                MessageBox.Show("Payment Terminal configuration saved successfully!",
                    "Configuration Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save configuration: " + ex.Message, 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates a new TerminalConfig from the form rather than editing _config. Numbers that do
        /// not parse keep whatever TerminalConfig sets by default, and AutoFallbackToSimulator is
        /// set false on every build.
        /// </summary>
        private TerminalConfig BuildCurrentConfig()
        {
            var config = new TerminalConfig
            {
                IsEnabled = chkEnablePlugin.IsChecked == true,
                ProviderType = GetSelectedProviderType(),
                AutoFallbackToSimulator = false,
                IpAddress = txtIpAddress.Text.Trim(),
                MerchantId = txtMerchantId.Text.Trim(),
                TerminalId = txtTerminalId.Text.Trim(),
                ApiKey = txtApiKey.Text.Trim(),
                EnableAudioChimes = chkAudioChimes.IsChecked == true,
                EnableDynamicQr = chkDynamicQr.IsChecked == true,
                AutoPrintReceiptOnApproval = chkAutoPrint.IsChecked == true,
                EnableFraudPrevention = chkEnableFraud?.IsChecked == true,
                PreventDuplicateCharges = chkPreventDuplicate?.IsChecked == true,
                RequireAdminApprovalForHighValue = chkHighValueAdmin?.IsChecked == true,
                BlockRapidDeclines = chkBlockRapidDeclines?.IsChecked == true,
                EnforceStrictRefundValidation = chkStrictRefunds?.IsChecked == true
            };

            // Example: "3" saves 5 seconds and "30" saves 30; text that is not an integer leaves
            // the default.
            if (txtDuplicateWindow != null && int.TryParse(txtDuplicateWindow.Text.Trim(), out int dupSec))
            {
                config.DuplicateChargeWindowSeconds = Math.Max(dupSec, 5);
            }
            // decimal.TryParse uses the current culture, so the decimal separator follows system
            // settings; values below 1.00 are raised to it, e.g. "0" saves 1.00.
            if (txtHighValueThreshold != null && decimal.TryParse(txtHighValueThreshold.Text.Trim(), out decimal hv))
            {
                config.HighValueThreshold = Math.Max(hv, 1.00m);
            }

            // Port and timeout are stored as typed, with no range check; a blank or non-numeric
            // box keeps the default.
            if (int.TryParse(txtPort.Text.Trim(), out int port)) config.Port = port;
            if (int.TryParse(txtTimeout.Text.Trim(), out int timeout)) config.TimeoutSeconds = timeout;
            // The baud rate comes from the selected item's text, so a combo with no selection
            // keeps the default.
            if (int.TryParse((cmbBaudRate?.SelectedItem as ComboBoxItem)?.Content?.ToString(), out int baudRate)) config.BaudRate = baudRate;

            // Extract COM port
            string portStr = cmbComPort.Text?.Trim() ?? "";
            // The match is case-sensitive, so "com3" finds nothing and is saved as typed.
            if (portStr.Contains("COM"))
            {
                // Takes the first "COM" and the run of letters and digits that follows. Example:
                // "USB (COM12)" starts at index 5 and the loop stops at ")" after 5 characters,
                // giving "COM12"; "COM3 - USB Serial" stops at the space and gives "COM3".
                int start = portStr.IndexOf("COM");
                int end = 0;
                while (start + end < portStr.Length && char.IsLetterOrDigit(portStr[start + end])) end++;
                config.ComPort = portStr.Substring(start, end);
            }
            else
            {
                // Text without "COM" is saved whole, which is also how an empty box saves an empty
                // string.
                config.ComPort = portStr;
            }

            return config;
        }
    }
}
