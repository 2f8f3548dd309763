/*
 * Lists the payment terminal integrations as an enum, with each member's DescriptionAttribute
 * holding a readable label that names the device family and its transport. System.ComponentModel
 * is imported only for that attribute.
 */
using System.ComponentModel;

namespace PaymentTerminal.Config
{
    /// <summary>
    /// Enumerates the payment terminal integrations supported natively.
    /// </summary>
    public enum TerminalProviderType
    {
        /// <summary>
        /// Members take implicit values from 0, so VirtualSimulator is 0 and is also what
        /// default(TerminalProviderType) gives.
        /// </summary>
        [Description("Virtual Card Machine Simulator (Built-in Demo & Testing)")]
        VirtualSimulator,

        [Description("Paytm All-In-One EDC / Soundbox (Local HTTP / USB CDC)")]
        PaytmEdc,

        /// <summary>
        /// Port numbers in these labels are only text. Nothing in the enum binds a connection to
        /// them.
        /// </summary>
        [Description("Pine Labs Plutus (Local TCP Port 8082)")]
        PineLabsPlutus,

        [Description("Innoviti UniPay (Local TCP Port 8081 / HTTP)")]
        InnovitiUniPay,

        [Description("PAX POSLink (International - TCP/Serial/USB)")]
        PaxPosLink,

        [Description("Ingenico / Verifone / Worldline (OPI / Nexo TCP Standard)")]
        OpiNexoStandard,

        [Description("USB CDC / Virtual COM Serial (MSwipe, Mosambee, Generic EDC)")]
        UsbCdcSerial,

        [Description("Bluetooth Wireless Card Swiper / mPOS (SPP / RFCOMM)")]
        BluetoothSerial,

        [Description("Razorpay POS / Ezetap (WebSocket Port 9090)")]
        RazorpayPos,

        [Description("Stripe Terminal (Local IP / Cloud Reader)")]
        StripeLocal,

        [Description("PayU POS / PayU Hub (Local IP / Cloud API)")]
        PayUPos,

        [Description("Square Terminal (Local Network / Cloud API)")]
        SquareTerminal,

        [Description("PhonePe POS / Smart Speaker Device (Local HTTP)")]
        PhonePePos,

        [Description("BharatPe POS / BharatPe Swipe & Soundbox (Local HTTP / Cloud)")]
        BharatPePos,

        [Description("Clover POS Terminal (Global Local REST / WebSocket)")]
        CloverTerminal,

        /// <summary>
        /// The last member gets 15. Inserting or reordering members shifts the numbers of those
        /// after it, and this label begins with a non-ASCII emoji.
        /// </summary>
        [Description("🛠 Custom / Generic Card Terminal (Custom IP, Port, COM, Protocol)")]
        CustomGenericTerminal
    }
}
