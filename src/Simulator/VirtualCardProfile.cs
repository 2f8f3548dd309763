/*
 * Supplies the simulator's catalogue of virtual cards. GetPreconfiguredProfiles builds forty
 * profile objects on every call, each describing a card's scheme, masked number, PIN rule and
 * expected outcome. The first thirty-seven entries expect approval. The last three expect a
 * decline and carry an error code and message. ToString returns the display name, so list-style
 * controls that show items by ToString display readable entries. The objects are created fresh
 * inside the method, so a caller that edits a profile changes only its own list.
 */
using System.Collections.Generic;

namespace PaymentTerminal.Simulator
{
    /// <summary>
    /// Represents a pre-configured virtual card profile in the terminal simulator.
    /// </summary>
    public class VirtualCardProfile
    {
        /// <summary>
        /// Distinct across all forty built-in entries, unlike Scheme, so it is the field to look a
        /// profile up by. Nothing in this class enforces uniqueness, though. A profile added with a
        /// repeated id becomes ambiguous for any lookup that stops at the first match.
        /// </summary>
        public string ProfileId { get; set; }
        /// <summary>
        /// Starts with a marker: a check mark on the thirty-four card approvals, a phone symbol on
        /// the three wallet and QR entries, and a cross on the three declines. Each decline's text
        /// also shows its error code in parentheses, matching ErrorCode.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Not unique. The first card entry, entry 35 and the first decline share one scheme value,
        /// and the second card entry, entry 36 and the incorrect-PIN decline share another. Entries
        /// 7 and 14 also share one. Grouping by scheme therefore merges these profiles.
        /// </summary>
        public string Scheme { get; set; }
        /// <summary>
        /// Free text rather than a fixed set. Most cards use Credit or Debit, but entry 14 uses
        /// Contactless and the last three approval entries use wallet or intent labels. Code
        /// branching on this field must allow for values other than Credit and Debit.
        /// </summary>
        public string CardType { get; set; }
        /// <summary>
        /// Card entries use four space-separated groups of four, with the first six and last four
        /// digits visible and the middle replaced by X. The three wallet and QR entries hold
        /// descriptive text here instead of a number. Code that extracts digits or the last four
        /// characters will get something else for them.
        /// </summary>
        public string MaskedPan { get; set; }
        /// <summary>
        /// Set on every entry whose RequiresPin is true. It is also set on entries 4, 22, 27 and
        /// 28, where RequiresPin is false, so its presence alone does not mean a PIN prompt.
        /// Entries that omit it leave it null. The incorrect-PIN decline is the only entry whose
        /// value differs from the one all other entries share.
        /// </summary>
        public string ExpectedPin { get; set; }
        /// <summary>
        /// True on the first thirty-seven entries and false on the last three. Because a bool
        /// defaults to false, a new profile that omits this property expects a decline.
        /// </summary>
        public bool IsApprovalExpected { get; set; }
        /// <summary>
        /// Set only on the three decline entries and left null on every approval profile, so
        /// readers must handle null. Each value is a two-character code that matches the number
        /// shown in that entry's DisplayName.
        /// </summary>
        public string ErrorCode { get; set; }
        /// <summary>
        /// Paired with ErrorCode and likewise set only on the declines, where each message begins
        /// with "Declined:".
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Defaults to false. Two of the three declines leave it unset, which makes the
        /// incorrect-PIN decline the only failing profile that asks for a PIN.
        /// </summary>
        public bool RequiresPin { get; set; }
        /// <summary>
        /// Set independently of CardType and DisplayName. Entry 4 mentions contactless in its name
        /// but has a card value here, while entry 14 uses Contactless in both CardType and this
        /// field. Code choosing an entry mode should read this property rather than the name text.
        /// </summary>
        public string WalletType { get; set; } // Card, Contactless, ApplePay, GooglePay, UPI

        /// <summary>
        /// Returns null when DisplayName is unset, so a list control would show an empty row for
        /// such a profile.
        /// </summary>
        public override string ToString() => DisplayName;

        /// <summary>
        /// Static and free of side effects. The entries come back in a fixed order, so index
        /// positions stay stable from one call to the next, and callers receive a mutable list they
        /// own.
        /// </summary>
        public static List<VirtualCardProfile> GetPreconfiguredProfiles()
        {
            // Entries 1 to 34 are physical cards, entries 35 to 37 are phone wallet and QR
            // payments, and entries 38 to 40 are the decline scenarios.
            return new List<VirtualCardProfile>
            {
                // 1. Visa Credit (Chip & PIN)
                new VirtualCardProfile
                {
                    // Each initializer sets only the properties it needs. Unset strings stay null
                    // and unset bools stay false, which is how some entries end up without a PIN,
                    // an error code or a PIN requirement.
                    ProfileId = "VISA_APPROVED",
                    DisplayName = "✅ Visa Infinite (Instant Approval / Chip & PIN)",
                    Scheme = "Visa",
                    CardType = "Credit",
                    MaskedPan = "4111 22XX XXXX 4821",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 2. MasterCard Debit (Contactless Tap)
                new VirtualCardProfile
                {
                    ProfileId = "MC_TAP_APPROVED",
                    DisplayName = "✅ MasterCard Debit (Contactless Tap to Pay)",
                    Scheme = "MasterCard",
                    CardType = "Debit",
                    MaskedPan = "5412 75XX XXXX 8932",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 3. India RuPay Card (Contactless / NFC & Chip)
                new VirtualCardProfile
                {
                    ProfileId = "RUPAY_APPROVED",
                    DisplayName = "✅ RuPay Platinum (Contactless NFC / Chip)",
                    Scheme = "RuPay",
                    CardType = "Debit",
                    MaskedPan = "6082 19XX XXXX 3314",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 4. American Express (Amex Centurion / Contactless)
                new VirtualCardProfile
                {
                    ProfileId = "AMEX_CENTURION",
                    DisplayName = "✅ American Express (Amex Centurion / Contactless)",
                    Scheme = "Amex",
                    CardType = "Credit",
                    MaskedPan = "3782 82XX XXXX 1005",
                    ExpectedPin = "1234",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 5. Discover Global (Discover Network / Chip & PIN)
                new VirtualCardProfile
                {
                    ProfileId = "DISCOVER_GLOBAL",
                    DisplayName = "✅ Discover Global Network (Chip & PIN)",
                    Scheme = "Discover",
                    CardType = "Credit",
                    MaskedPan = "6011 00XX XXXX 9431",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 6. Diners Club International (Contactless)
                new VirtualCardProfile
                {
                    ProfileId = "DINERS_CLUB",
                    DisplayName = "✅ Diners Club International (Contactless)",
                    Scheme = "DinersClub",
                    CardType = "Credit",
                    MaskedPan = "3612 34XX XXXX 5678",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 7. JCB International (Chip & PIN)
                new VirtualCardProfile
                {
                    ProfileId = "JCB_INTERNATIONAL",
                    DisplayName = "✅ JCB International (EMV Chip)",
                    Scheme = "JCB",
                    CardType = "Credit",
                    MaskedPan = "3528 00XX XXXX 7890",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 8. Mada Card (Saudi Arabia National Payment Scheme - Contactless/PIN)
                new VirtualCardProfile
                {
                    ProfileId = "MADA_SAUDI",
                    DisplayName = "✅ Mada Card (Saudi Arabia National Payment Scheme - NFC/PIN)",
                    Scheme = "Mada",
                    CardType = "Debit",
                    MaskedPan = "5888 45XX XXXX 9901",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 9. Jaywan Card (UAE Central Bank Switch - Contactless/Chip)
                new VirtualCardProfile
                {
                    ProfileId = "JAYWAN_UAE",
                    DisplayName = "✅ Jaywan Card / UAE Central Bank Switch (NFC Tap & Chip)",
                    Scheme = "Jaywan",
                    CardType = "Debit",
                    MaskedPan = "5081 22XX XXXX 3344",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 10. PayPak Domestic Card (1LINK Pakistan - Chip & PIN)
                new VirtualCardProfile
                {
                    ProfileId = "PAYPAK_PAKISTAN",
                    DisplayName = "✅ PayPak Domestic Card (1LINK Pakistan - EMV Chip & PIN)",
                    Scheme = "PayPak",
                    CardType = "Debit",
                    MaskedPan = "5080 99XX XXXX 1122",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 11. LankaPay (Sri Lanka National Card Scheme - EMV/PIN)
                new VirtualCardProfile
                {
                    ProfileId = "LANKAPAY_SRILANKA",
                    DisplayName = "✅ LankaPay National Card Scheme (Sri Lanka - EMV/PIN)",
                    Scheme = "LankaPay",
                    CardType = "Debit",
                    MaskedPan = "3565 77XX XXXX 4455",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 12. eftpos Australia (Debit & Contactless)
                new VirtualCardProfile
                {
                    ProfileId = "EFTPOS_AUSTRALIA",
                    DisplayName = "✅ eftpos Australia (Debit & Contactless Tap)",
                    Scheme = "eftpos",
                    CardType = "Debit",
                    MaskedPan = "5020 00XX XXXX 7788",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 13. BankservAfrica / SASSA Debit (South Africa - EMV/PIN)
                new VirtualCardProfile
                {
                    ProfileId = "SASSA_SOUTH_AFRICA",
                    DisplayName = "✅ BankservAfrica / SASSA Debit (South Africa - EMV Chip & PIN)",
                    Scheme = "Bankserv",
                    CardType = "Debit",
                    MaskedPan = "5001 88XX XXXX 9988",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 14. Japan iD / Suica / Pasmo (FeliCa Contactless - JCB)
                new VirtualCardProfile
                {
                    ProfileId = "JAPAN_ID_SUICA",
                    DisplayName = "✅ Japan iD / Suica / Pasmo (FeliCa NFC Contactless Tap)",
                    Scheme = "JCB",
                    CardType = "Contactless",
                    MaskedPan = "3530 11XX XXXX 4499",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 15. Qatar National QPAY / NAPS Card
                new VirtualCardProfile
                {
                    ProfileId = "QATAR_NAPS",
                    DisplayName = "✅ QPAY NAPS Debit (Qatar Central Bank National Switch)",
                    Scheme = "NAPS",
                    CardType = "Debit",
                    MaskedPan = "5892 00XX XXXX 5566",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 16. KNET (Kuwait)
                new VirtualCardProfile
                {
                    ProfileId = "KUWAIT_KNET",
                    DisplayName = "✅ KNET Domestic Debit (Kuwait National Network)",
                    Scheme = "KNET",
                    CardType = "Debit",
                    MaskedPan = "5889 12XX XXXX 7788",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 17. OmanNet (Oman National Switch)
                new VirtualCardProfile
                {
                    ProfileId = "OMAN_OMANNET",
                    DisplayName = "✅ OmanNet National Switch (Oman Central Bank)",
                    Scheme = "OmanNet",
                    CardType = "Debit",
                    MaskedPan = "5890 33XX XXXX 1122",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 18. BenefitPay / Benefit Bahrain
                new VirtualCardProfile
                {
                    ProfileId = "BAHRAIN_BENEFIT",
                    DisplayName = "✅ BenefitPay / Benefit Switch (Bahrain National Network)",
                    Scheme = "Benefit",
                    CardType = "Debit",
                    MaskedPan = "5891 44XX XXXX 9900",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 19. NETS Singapore & FlashPay
                new VirtualCardProfile
                {
                    ProfileId = "SINGAPORE_NETS",
                    DisplayName = "✅ NETS FlashPay & Debit (Singapore National Scheme)",
                    Scheme = "NETS",
                    CardType = "Debit",
                    MaskedPan = "5082 33XX XXXX 6677",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 20. Canada Interac (Flash & Debit)
                new VirtualCardProfile
                {
                    ProfileId = "CANADA_INTERAC",
                    DisplayName = "✅ Interac Flash & Debit (Canada National Network)",
                    Scheme = "Interac",
                    CardType = "Debit",
                    MaskedPan = "4506 88XX XXXX 2211",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 21. Girocard (Germany EC-Karte)
                new VirtualCardProfile
                {
                    ProfileId = "GERMANY_GIROCARD",
                    DisplayName = "✅ Girocard / EC-Karte (Germany National Debit - Contactless/Chip)",
                    Scheme = "Girocard",
                    CardType = "Debit",
                    MaskedPan = "6720 11XX XXXX 3399",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 22. Swiss PostFinance & TWINT QR (Switzerland)
                new VirtualCardProfile
                {
                    ProfileId = "SWISS_POSTFINANCE_TWINT",
                    DisplayName = "✅ Swiss PostFinance Card & TWINT QR (Switzerland - NFC Tap)",
                    Scheme = "PostFinance",
                    CardType = "Debit",
                    MaskedPan = "6003 44XX XXXX 8811",
                    ExpectedPin = "1234",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 23. Nigeria Verve National Card (Interswitch)
                new VirtualCardProfile
                {
                    ProfileId = "NIGERIA_VERVE",
                    DisplayName = "✅ Verve National Card (Nigeria / Interswitch - Chip & PIN)",
                    Scheme = "Verve",
                    CardType = "Debit",
                    MaskedPan = "5061 99XX XXXX 4455",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 24. Nepal NepalPay / NCHL (Nepal)
                new VirtualCardProfile
                {
                    ProfileId = "NEPAL_NEPALPAY",
                    DisplayName = "✅ NepalPay / NCHL Domestic Card & QR (Nepal - EMV/PIN)",
                    Scheme = "NepalPay",
                    CardType = "Debit",
                    MaskedPan = "5083 11XX XXXX 7733",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 25. Bangladesh TakaPay & NPSB
                new VirtualCardProfile
                {
                    ProfileId = "BANGLADESH_TAKAPAY_NPSB",
                    DisplayName = "✅ TakaPay / NPSB National Debit (Bangladesh Bank Switch)",
                    Scheme = "TakaPay",
                    CardType = "Debit",
                    MaskedPan = "5084 22XX XXXX 8844",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 26. Philippines BancNet & Maya (Philippines National Switch)
                new VirtualCardProfile
                {
                    ProfileId = "PHILIPPINES_BANCNET",
                    DisplayName = "✅ BancNet & Maya Card (Philippines National Switch - EMV)",
                    Scheme = "BancNet",
                    CardType = "Debit",
                    MaskedPan = "5085 33XX XXXX 9955",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 27. Malaysia MyDebit / PayNet (Malaysia)
                new VirtualCardProfile
                {
                    ProfileId = "MALAYSIA_MYDEBIT",
                    DisplayName = "✅ MyDebit / PayNet (Malaysia National Debit - Contactless Tap)",
                    Scheme = "MyDebit",
                    CardType = "Debit",
                    MaskedPan = "5086 44XX XXXX 1166",
                    ExpectedPin = "1234",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 28. France National CB (Cartes Bancaires)
                new VirtualCardProfile
                {
                    ProfileId = "FRANCE_CB",
                    DisplayName = "✅ Cartes Bancaires / CB (France National Network - Contactless)",
                    Scheme = "CartesBancaires",
                    CardType = "Debit",
                    MaskedPan = "4970 12XX XXXX 3344",
                    ExpectedPin = "1234",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 29. Brazil Elo & Pix (Brazil)
                new VirtualCardProfile
                {
                    ProfileId = "BRAZIL_ELO_PIX",
                    DisplayName = "✅ Elo Card & Pix QR (Brazil National Payment Network - Chip/NFC)",
                    Scheme = "Elo",
                    CardType = "Credit",
                    MaskedPan = "6362 97XX XXXX 5566",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 30. Mexico Carnet
                new VirtualCardProfile
                {
                    ProfileId = "MEXICO_CARNET",
                    DisplayName = "✅ Carnet Domestic Card & CoDi (Mexico - EMV Chip & PIN)",
                    Scheme = "Carnet",
                    CardType = "Debit",
                    MaskedPan = "5063 88XX XXXX 7788",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 31. Kenya M-Pesa & PesaPal
                new VirtualCardProfile
                {
                    ProfileId = "KENYA_MPESA_PESAPAL",
                    DisplayName = "✅ M-Pesa POS & PesaPal Card (Kenya / East Africa - NFC/PIN)",
                    Scheme = "MPesa",
                    CardType = "Debit",
                    MaskedPan = "5087 55XX XXXX 2233",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 32. Egypt Meeza
                new VirtualCardProfile
                {
                    ProfileId = "EGYPT_MEEZA",
                    DisplayName = "✅ Meeza National Card (Egypt Central Bank Payment Switch)",
                    Scheme = "Meeza",
                    CardType = "Debit",
                    MaskedPan = "5078 00XX XXXX 4411",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Card"
                },

                // 33. Indonesia GPN / QRIS
                new VirtualCardProfile
                {
                    ProfileId = "INDONESIA_GPN",
                    DisplayName = "✅ GPN / QRIS Domestic Card & QR (Indonesia National Network)",
                    Scheme = "GPN",
                    CardType = "Debit",
                    MaskedPan = "5088 66XX XXXX 9900",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 34. China UnionPay (UnionPay QuickPass)
                new VirtualCardProfile
                {
                    ProfileId = "UNIONPAY_GLOBAL",
                    DisplayName = "✅ UnionPay QuickPass (NFC Tap / Chip)",
                    Scheme = "UnionPay",
                    CardType = "Debit",
                    MaskedPan = "6221 26XX XXXX 4567",
                    ExpectedPin = "1234",
                    RequiresPin = true,
                    IsApprovalExpected = true,
                    WalletType = "Contactless"
                },

                // 35. Apple Pay Wallet
                new VirtualCardProfile
                {
                    ProfileId = "APPLE_PAY",
                    DisplayName = "📱 Apple Pay (iPhone / Apple Watch NFC)",
                    Scheme = "Visa",
                    CardType = "Digital Wallet",
                    MaskedPan = "Apple Pay (Device ID: **** 9012)",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "ApplePay"
                },

                // 36. Google Pay / Wallet
                new VirtualCardProfile
                {
                    ProfileId = "GOOGLE_PAY",
                    DisplayName = "📱 Google Wallet / Pay (Android NFC)",
                    Scheme = "MasterCard",
                    CardType = "Digital Wallet",
                    MaskedPan = "Google Pay (Device ID: **** 7183)",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "GooglePay"
                },

                // 37. UPI Intent (BharatPe / GPay / PhonePe QR Code)
                new VirtualCardProfile
                {
                    ProfileId = "DYNAMIC_UPI",
                    DisplayName = "📱 Dynamic UPI QR (BharatPe / GPay / PhonePe / Paytm)",
                    Scheme = "UPI",
                    CardType = "UPI Intent",
                    MaskedPan = "UPI VPA: customer@okhdfcbank",
                    RequiresPin = false,
                    IsApprovalExpected = true,
                    WalletType = "UPI"
                },

                // 38. Decline Scenarios
                new VirtualCardProfile
                {
                    ProfileId = "DECLINE_INSUFFICIENT_FUNDS",
                    DisplayName = "❌ Decline: Insufficient Funds (Error 51)",
                    Scheme = "Visa",
                    CardType = "Credit",
                    MaskedPan = "4000 00XX XXXX 0051",
                    IsApprovalExpected = false,
                    ErrorCode = "51",
                    ErrorMessage = "Declined: Insufficient Funds in Account",
                    WalletType = "Card"
                },
                new VirtualCardProfile
                {
                    ProfileId = "DECLINE_INCORRECT_PIN",
                    DisplayName = "❌ Decline: Incorrect PIN (Error 55)",
                    Scheme = "MasterCard",
                    CardType = "Debit",
                    MaskedPan = "5100 00XX XXXX 0055",
                    ExpectedPin = "9999",
                    RequiresPin = true,
                    IsApprovalExpected = false,
                    ErrorCode = "55",
                    ErrorMessage = "Declined: Incorrect PIN Entered",
                    WalletType = "Card"
                },
                new VirtualCardProfile
                {
                    ProfileId = "DECLINE_EXPIRED",
                    DisplayName = "❌ Decline: Expired Card (Error 54)",
                    Scheme = "RuPay",
                    CardType = "Debit",
                    MaskedPan = "6521 00XX XXXX 0054",
                    IsApprovalExpected = false,
                    ErrorCode = "54",
                    ErrorMessage = "Declined: Card Expired",
                    WalletType = "Card"
                }
            };
        }
    }
}
