// Card-machine stand-in (stubs/TerminalStandIn): the card machine behind every bridge that the
// plug-in's drivers talk to. It decides each charge by one plain rule and keeps the approved sales
// for the status queries and the settlement totals. Not a real terminal or bank host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TerminalStandIn
{
    public class Sale
    {
        public string Invoice { get; set; }
        public decimal Amount { get; set; }
        public string Rrn { get; set; }
        public string AuthCode { get; set; }
        public string Scheme { get; set; }
        public string Last4 { get; set; }
        public string MaskedPan => "**** **** **** " + Last4;
    }

    public class Batch
    {
        public string BatchNo { get; set; }
        public int Count { get; set; }
        public decimal Total { get; set; }
    }

    public class CardMachine
    {
        public const string DeclineCode = "51";
        public const string DeclineMessage = "Insufficient funds";

        // The cards a customer may present: one is picked by the invoice number
        private static readonly string[][] TestCards =
        {
            new[] { "Visa", "4242" },
            new[] { "MasterCard", "4444" },
            new[] { "RuPay", "3314" }
        };

        private readonly object _lock = new object();
        private readonly Random _random = new Random();
        private readonly Dictionary<string, Sale> _salesByInvoice = new Dictionary<string, Sale>();
        private readonly List<Sale> _unsettled = new List<Sale>();
        private int _batchNo = 0;

        /// <summary>An amount whose minor units are 51 (e.g. 100.51) is declined; any other is approved.</summary>
        public static bool IsDeclined(decimal amount)
        {
            return (long)Math.Round(amount * 100m) % 100 == 51;
        }

        /// <summary>Charges a sale: null when declined, else the approved sale, kept by invoice.</summary>
        public Sale Charge(string invoice, decimal amount)
        {
            if (IsDeclined(amount)) return null;
            var card = TestCards[(invoice ?? "").Sum(c => c) % TestCards.Length];
            var sale = Authorize(invoice, amount);
            sale.Scheme = card[0];
            sale.Last4 = card[1];
            lock (_lock)
            {
                _salesByInvoice[invoice ?? ""] = sale;
                _unsettled.Add(sale);
            }
            return sale;
        }

        /// <summary>Refunds an amount: null when declined, else the refund's own RRN and auth code.</summary>
        public Sale Refund(string invoice, decimal amount)
        {
            return IsDeclined(amount) ? null : Authorize(invoice, amount);
        }

        public Sale Find(string invoice)
        {
            lock (_lock)
            {
                return _salesByInvoice.TryGetValue(invoice ?? "", out var sale) ? sale : null;
            }
        }

        /// <summary>Closes the batch: the approved sales since the last settlement.</summary>
        public Batch Settle()
        {
            lock (_lock)
            {
                var batch = new Batch { BatchNo = (++_batchNo).ToString("D6"), Count = _unsettled.Count, Total = _unsettled.Sum(s => s.Amount) };
                _unsettled.Clear();
                return batch;
            }
        }

        private Sale Authorize(string invoice, decimal amount)
        {
            lock (_lock)
            {
                return new Sale
                {
                    Invoice = invoice,
                    Amount = amount,
                    Rrn = DateTime.Now.ToString("yyMMdd") + _random.Next(0, 1000000).ToString("D6"),
                    AuthCode = _random.Next(100000, 1000000).ToString()
                };
            }
        }
    }
}
