// Card-machine stand-in (stubs/TerminalStandIn): the local HTTP bridges of Paytm EDC, Razorpay POS and the
// PayU POS agent, and the Stripe reader over HTTPS. A small HTTP/1.1 server answers one request a
// connection with JSON, worked out from what each driver sends and reads. Not a real bridge or reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TerminalStandIn
{
    public class HttpReply
    {
        public int Status { get; set; } = 200;
        public object Body { get; set; }
    }

    public class HttpBridge : Bridge
    {
        private readonly X509Certificate2 _certificate;
        private readonly Func<string, Dictionary<string, string>, JObject, HttpReply> _answer;

        /// <summary>Serves on address:port; over TLS when a certificate is given.</summary>
        public HttpBridge(IPAddress address, int port, X509Certificate2 certificate, Func<string, Dictionary<string, string>, JObject, HttpReply> answer)
            : base(address, port)
        {
            _certificate = certificate;
            _answer = answer;
            Start();
        }

        /// <summary>
        /// Each connection carries exactly one request, and the reply always says Connection:
        /// close, whereas an HTTP/1.1 server keeps connections open by default and can serve
        /// several requests on one.
        /// </summary>
        protected override void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    client.ReceiveTimeout = 10000;
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                    }
                    using (stream)
                    {
                        string head = ReadHead(stream);
                        if (head == null) return;

                        string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        string[] requestLine = lines[0].Split(' ');
                        var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(h => h.Length == 2)
                            .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim());

                        if (headers.TryGetValue("expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        {
                            Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                        }
                        // The body length is taken only from Content-Length, so a chunked request
                        // body, which HTTP/1.1 also allows, is left unread here and the handler
                        // gets an empty JObject instead.
                        var body = new byte[headers.TryGetValue("content-length", out string length) ? int.Parse(length) : 0];
                        for (int read = 0; read < body.Length;)
                        {
                            int n = stream.Read(body, read, body.Length - read);
                            if (n == 0) return;
                            read += n;
                        }

                        string[] target = requestLine[1].Split(new[] { '?' }, 2);
                        var query = (target.Length > 1 ? target[1] : "").Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
                        string text = Encoding.UTF8.GetString(body);
                        var reply = _answer($"{requestLine[0]} {target[0]}", query, text.Trim().Length > 0 ? JObject.Parse(text) : new JObject())
                            ?? new HttpReply { Status = 404, Body = new { error = "unknown endpoint " + target[0] } };

                        string json = JsonConvert.SerializeObject(reply.Body);
                        Write(stream, $"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\nContent-Type: application/json\r\n" +
                            $"Content-Length: {Encoding.UTF8.GetByteCount(json)}\r\nConnection: close\r\n\r\n{json}");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is AuthenticationException || ex is FormatException || ex is JsonException)
            {
                Console.Error.WriteLine($"Stand-in: request on port {Port} dropped: {ex.Message}");
            }
        }

        // The request line and headers, up to the blank line; null when the client sent nothing
        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if ((b = stream.ReadByte()) < 0) return null;
                head.Append((char)b);
            }
            return head.ToString(0, head.Length - 4);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

    }

    public static class HttpProtocols
    {
        public const string DeviceModel = "Card Machine Stand-in";
        public const string SerialNumber = "STANDIN-0001";
        public const string TerminalId = "TID-STANDIN";
        public const string Version = "1.0-standin";

        private static HttpReply Ok(object body) => new HttpReply { Body = body };
        private static HttpReply Declined(object body) => new HttpReply { Status = 402, Body = body };
        private static HttpReply NotFound(object body) => new HttpReply { Status = 404, Body = body };

        /// <summary>Paytm EDC bridge: amounts in rupees ("F2" strings).</summary>
        public static HttpReply Paytm(CardMachine machine, string request, Dictionary<string, string> query, JObject body)
        {
            switch (request)
            {
                case "GET /checkStatus":
                    return Ok(new { deviceModel = DeviceModel, serialNumber = SerialNumber, tid = TerminalId, battery = "100%", version = Version });
                case "POST /initTransaction":
                {
                    var sale = machine.Charge((string)body["orderId"], (decimal)body["amount"]);
                    return sale == null
                        ? Ok(new { status = "FAILURE", responseCode = CardMachine.DeclineCode, responseMessage = CardMachine.DeclineMessage })
                        : Ok(new { status = "SUCCESS", rrn = sale.Rrn, authCode = sale.AuthCode, cardScheme = sale.Scheme, maskedPan = sale.MaskedPan, paymentMode = "CARD" });
                }
                case "POST /refreshToken":
                    return Ok(new { token = Guid.NewGuid().ToString("N") });
                case "POST /refundTransaction":
                {
                    var refund = machine.Refund((string)body["orderId"], (decimal)body["amount"]);
                    return refund == null
                        ? Ok(new { status = "FAILURE", responseCode = CardMachine.DeclineCode, responseMessage = CardMachine.DeclineMessage })
                        : Ok(new { status = "SUCCESS", rrn = refund.Rrn, authCode = refund.AuthCode });
                }
                case "GET /lastTransaction":
                {
                    var sale = machine.Find(query.TryGetValue("invoice", out string invoice) ? invoice : null);
                    return sale == null
                        ? NotFound(new { status = "NOT_FOUND" })
                        : Ok(new { status = "SUCCESS", amount = sale.Amount, rrn = sale.Rrn, authCode = sale.AuthCode, scheme = sale.Scheme, maskedPan = sale.MaskedPan });
                }
                case "POST /settleBatch":
                {
                    var batch = machine.Settle();
                    return Ok(new { batchNo = batch.BatchNo, totalCount = batch.Count, totalAmount = batch.Total });
                }
                case "POST /cancelTransaction":
                    return Ok(new { status = "CANCELLED" });
            }
            return null;
        }

        /// <summary>Razorpay POS / Ezetap bridge: amounts in rupees.</summary>
        public static HttpReply Razorpay(CardMachine machine, string request, Dictionary<string, string> query, JObject body)
        {
            switch (request)
            {
                case "GET /status":
                    return Ok(new { status = "READY", device = DeviceModel, tid = TerminalId });
                case "POST /push_payment":
                {
                    var sale = machine.Charge((string)body["reference_id"], (decimal)body["amount"]);
                    return sale == null
                        ? Ok(new { status = "FAILED", error_code = CardMachine.DeclineCode, error_description = CardMachine.DeclineMessage })
                        : Ok(new { status = "AUTHORIZED", rrn = sale.Rrn, auth_code = sale.AuthCode, card_last4 = sale.Last4, card_type = sale.Scheme });
                }
                case "POST /refresh_token":
                    return Ok(new { token = Guid.NewGuid().ToString("N") });
                case "POST /refund":
                {
                    var refund = machine.Refund((string)body["reference_id"], (decimal)body["amount"]);
                    return refund == null
                        ? Ok(new { status = "FAILED", error_code = CardMachine.DeclineCode, error_description = CardMachine.DeclineMessage })
                        : Ok(new { status = "REFUNDED", rrn = refund.Rrn, auth_code = refund.AuthCode });
                }
            }
            return null;
        }

        /// <summary>PayU POS desktop agent: amounts in rupees.</summary>
        public static HttpReply PayU(CardMachine machine, string request, Dictionary<string, string> query, JObject body)
        {
            switch (request)
            {
                case "GET /payu/device/status":
                    return Ok(new { model = DeviceModel, serialNumber = SerialNumber, tid = TerminalId, batteryLevel = "100%", firmwareVersion = Version });
                case "POST /payu/transaction/initiate":
                {
                    var sale = machine.Charge((string)body["invoiceNumber"], (decimal)body["amount"]);
                    return sale == null
                        ? Ok(new { status = "FAILED", errorCode = CardMachine.DeclineCode, errorMessage = CardMachine.DeclineMessage })
                        : Ok(new { status = "SUCCESS", rrn = sale.Rrn, authCode = sale.AuthCode, cardScheme = sale.Scheme, maskedCardNumber = sale.MaskedPan, amount = sale.Amount, walletType = "Card" });
                }
                case "POST /payu/transaction/refund":
                {
                    var refund = machine.Refund((string)body["invoiceNumber"], (decimal)body["amount"]);
                    return refund == null
                        ? Ok(new { status = "FAILED", errorCode = CardMachine.DeclineCode, errorMessage = CardMachine.DeclineMessage })
                        : Ok(new { status = "SUCCESS", rrn = refund.Rrn, refundId = refund.AuthCode, amount = refund.Amount });
                }
                case "POST /payu/transaction/cancel":
                    return Ok(new { status = "CANCELLED" });
                case "GET /payu/transaction/query":
                {
                    var sale = machine.Find(query.TryGetValue("invoiceNumber", out string invoice) ? invoice : null);
                    return sale == null
                        ? NotFound(new { status = "NOT_FOUND" })
                        : Ok(new { status = "SUCCESS", amount = sale.Amount, rrn = sale.Rrn, authCode = sale.AuthCode, cardScheme = sale.Scheme, maskedPan = sale.MaskedPan });
                }
            }
            return null;
        }

        /// <summary>Stripe reader (served over HTTPS): amounts in cents.</summary>
        public static HttpReply Stripe(CardMachine machine, string request, Dictionary<string, string> query, JObject body)
        {
            var declined = new { error = new { type = "card_error", code = "card_declined", decline_code = "insufficient_funds", message = CardMachine.DeclineMessage } };
            switch (request)
            {
                case "GET /v1/reader":
                    return Ok(new { id = "tmr_" + SerialNumber, device_type = DeviceModel, serial_number = SerialNumber, status = "online" });
                // Answers at once with a succeeded payment. Stripe's own endpoint carries the
                // reader id in its path and returns the reader with an in-progress action, and the
                // payment's outcome is learned later from the PaymentIntent.
                case "POST /v1/terminal/readers/process_payment_intent":
                {
                    // The amount and invoice_no come from a JSON body, whereas Stripe's API takes
                    // form-encoded parameters. The integer cents amount becomes rupees by dividing
                    // by 100, so 12345 cents charges 123.45.
                    var sale = machine.Charge((string)body["invoice_no"], (long)body["amount"] / 100m);
                    return sale == null
                        ? Declined(declined)
                        : Ok(new { id = "pi_" + sale.Rrn, status = "succeeded", amount = (long)body["amount"], card_last4 = sale.Last4, brand = sale.Scheme, authorization_code = sale.AuthCode });
                }
                case "POST /v1/terminal/connection_tokens":
                    return Ok(new { secret = "pst_" + Guid.NewGuid().ToString("N") });
                case "POST /v1/refunds":
                {
                    // The refund is keyed by the payment_intent string as given, and the same
                    // cents-to-rupees division applies. Stripe would take the id of a
                    // PaymentIntent it had created.
                    var refund = machine.Refund((string)body["payment_intent"], (long)body["amount"] / 100m);
                    return refund == null
                        ? Declined(declined)
                        : Ok(new { id = "re_" + refund.Rrn, status = "succeeded", amount = (long)body["amount"], payment_intent = (string)body["payment_intent"] });
                }
            }
            return null;
        }
    }
}
