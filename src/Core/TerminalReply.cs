using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PaymentTerminal.Core
{
    /// <summary>
    /// Connects to the TCP card machines, and reads and picks apart the replies of the TCP and serial ones.
    /// </summary>
    public static class TerminalReply
    {
        /// <summary>Connects within the timeout, as the connection tests do; a machine that doesn't answer, or a cancelled sale, ends the wait.</summary>
        public static async Task ConnectAsync(this TcpClient client, string host, int port, int timeoutMs, CancellationToken ct)
        {
            var connectTask = client.ConnectAsync(host, port);
            // The delay shares ct, so a cancel ends the wait early. The check below then throws
            // OperationCanceledException instead of the timeout.
            if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs, ct)) != connectTask)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException($"No answer from {host}:{port} within {timeoutMs} ms");
            }
            // WhenAny never rethrows, so awaiting here surfaces a refused or failed connect.
            await connectTask;
        }

        /// <summary>Reads a reply that may arrive in several pieces, up to its end byte, the end of the stream or a full buffer.</summary>
        public static async Task<int> ReadReplyAsync(this Stream stream, byte[] buffer, byte endByte, CancellationToken ct)
        {
            int total = 0, read;
            // Stops at a full buffer, or when ReadAsync returns 0 at end of stream.
            while (total < buffer.Length && (read = await stream.ReadAsync(buffer, total, buffer.Length - total, ct)) > 0)
            {
                total += read;
                // Scans only the bytes just read: with total 10 and read 4 it looks at indexes 6
                // to 9. Bytes after the end byte in the same chunk stay in the count.
                if (Array.IndexOf(buffer, endByte, total - read, read) >= 0) break;
            }
            return total;
        }

        /// <summary>The reply's fields between the separators, without the STX / ETX framing and line ends.</summary>
        public static string[] Fields(string reply, params char[] separators)
        {
            // Split keeps empty fields, so "A,,B" gives an empty middle field.
            return reply.Split(separators).Select(f => f.Trim('\u0002', '\u0003', '\r', '\n', ' ')).ToArray();
        }

        /// <summary>The value of a KEY=value field; null when the reply has none.</summary>
        public static string Value(string[] fields, string key)
        {
            // A case-sensitive prefix that includes the "=", so key PAN skips PANX=1. The first
            // match wins.
            return fields.FirstOrDefault(f => f.StartsWith(key + "="))?.Substring(key.Length + 1);
        }

        /// <summary>The value of an XML attribute; null when the reply has none.</summary>
        public static string Attribute(string xml, string name)
        {
            // \b keeps Id from matching inside TxnId=. The name goes into the pattern unescaped,
            // so it should be plain letters and digits.
            var match = Regex.Match(xml, $"\\b{name}=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
