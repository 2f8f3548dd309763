// Card-machine stand-in (stubs/TerminalStandIn): the local TCP bridges of Pine Labs Plutus, Innoviti UniPay,
// PAX POSLink and OPI / Nexo terminals. Each reads the one request that its driver sends, up to the
// request's end byte, asks the CardMachine and answers in that protocol's form, in two pieces. Not a real bridge.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace TerminalStandIn
{
    /// <summary>A TCP listener that answers one request a connection (a connection test sends none).</summary>
    public class LineBridge : Bridge
    {
        private readonly byte _endByte;
        private readonly Func<string, string> _answer;

        public LineBridge(IPAddress address, int port, byte endByte, Func<string, string> answer) : base(address, port)
        {
            _endByte = endByte;
            _answer = answer;
            Start();
        }

        protected override void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    client.ReceiveTimeout = 10000;
                    var request = new List<byte>();
                    int b;
                    while ((b = stream.ReadByte()) >= 0 && b != _endByte) request.Add((byte)b);
                    if (b < 0) return;

                    byte[] reply = Encoding.UTF8.GetBytes(_answer(Encoding.UTF8.GetString(request.ToArray()).Trim()));
                    WriteInTwoPieces(stream, reply);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is KeyNotFoundException || ex is System.Xml.XmlException)
            {
                Console.Error.WriteLine($"Stand-in: request on port {Port} dropped: {ex.Message}");
            }
        }
    }

    public static class LineProtocols
    {
        /// <summary>Pine Labs Plutus: TXNTYPE=1001 (sale) or 1002 (refund),AMOUNT=paise,BILLNO=..[,ORIGRRN=..]</summary>
        public static string PineLabs(CardMachine machine, string line)
        {
            var fields = Fields(line, ',');
            decimal amount = long.Parse(fields["AMOUNT"]) / 100m;
            var sale = fields["TXNTYPE"] == "1002" ? machine.Refund(fields["BILLNO"], amount) : machine.Charge(fields["BILLNO"], amount);
            if (sale == null) return $"STATUS={CardMachine.DeclineCode},ERRMSG={CardMachine.DeclineMessage}\n";
            string card = sale.Scheme != null ? $",PAN={sale.MaskedPan},SCHEME={sale.Scheme}" : "";
            return $"STATUS=00,RRN={sale.Rrn},AUTH={sale.AuthCode}{card}\n";
        }

        /// <summary>Innoviti UniPay: TXN_TYPE=SALE&amp;AMOUNT=paise&amp;INVOICE=..</summary>
        public static string Innoviti(CardMachine machine, string line)
        {
            var fields = Fields(line, '&');
            var sale = machine.Charge(fields["INVOICE"], long.Parse(fields["AMOUNT"]) / 100m);
            return sale == null
                ? $"STATUS=DECLINED&RESP_CODE={CardMachine.DeclineCode}&RESP_MSG={CardMachine.DeclineMessage}\r\n"
                : $"STATUS=APPROVED&RESP_CODE=00&RRN={sale.Rrn}&AUTH_CODE={sale.AuthCode}&CARD_TYPE={sale.Scheme}&PAN={sale.MaskedPan}\r\n";
        }

        /// <summary>PAX POSLink: header, amount in cents and invoice, split by FS (0x1C), ended by ETX.</summary>
        public static string Pax(CardMachine machine, string packet)
        {
            string[] fields = packet.Split('\u001C');
            var sale = machine.Charge(fields[2], long.Parse(fields[1]) / 100m);
            return sale == null
                ? $"\u00020\u001C0000{CardMachine.DeclineCode}\u001CDECLINED\u001C{CardMachine.DeclineMessage}\u0003"
                : $"\u00020\u001C000000\u001COK\u001C{sale.Rrn}\u001C{sale.AuthCode}\u001C{sale.Scheme}\u001C{sale.MaskedPan}\u0003";
        }

        /// <summary>OPI / Nexo: one CardServiceRequest element with Amount and Invoice attributes.</summary>
        public static string Opi(CardMachine machine, string xml)
        {
            var request = XElement.Parse(xml);
            var sale = machine.Charge((string)request.Attribute("Invoice"), decimal.Parse((string)request.Attribute("Amount"), CultureInfo.InvariantCulture));
            var response = new XElement("CardServiceResponse",
                new XAttribute("RequestType", (string)request.Attribute("RequestType") ?? ""),
                new XAttribute("OverallResult", sale == null ? "Failure" : "Success"));
            if (sale == null)
            {
                response.Add(new XAttribute("ErrorCode", CardMachine.DeclineCode), new XAttribute("ErrorText", CardMachine.DeclineMessage));
            }
            else
            {
                response.Add(new XElement("Authorisation", new XAttribute("RRN", sale.Rrn), new XAttribute("ApprovalCode", sale.AuthCode),
                    new XAttribute("CardCircuit", sale.Scheme), new XAttribute("CardPAN", sale.MaskedPan)));
            }
            return "<?xml version=\"1.0\"?>" + response.ToString(SaveOptions.DisableFormatting) + "\r\n";
        }

        private static Dictionary<string, string> Fields(string line, char separator)
        {
            return line.Split(separator).Select(f => f.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
        }
    }
}
