/*
 * Sends one HTTPS/1.1 request over a new TCP connection and returns the status code and the body
 * as text. PostForm, Get and PostJson only pick the method, the content type and the auth headers.
 * Send works out where to connect, which is the host or the address in ConnectTo, runs the TLS
 * handshake with TlsTrust judging the certificate, writes the request, and passes the stream to
 * Read. Read parses the status line and headers and collects the body with the help of Copy and
 * ReadLine. ConnectTo is static, so one setting applies to every call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// One HTTPS/1.1 request per connection, certificate checked like the chat connection's (TlsTrust). A request
    /// that cannot be carried out throws; any answer the server gives, error statuses included, is a Response.
    /// </summary>
    public static class HttpsClient
    {
        /// <summary>
        /// Used unless ConnectTo supplies its own port.
        /// </summary>
        private const int Port = 443;
        /// <summary>
        /// Bounds the connect wait, and each socket send and receive on its own, so a whole request
        /// can take longer than this in total.
        /// </summary>
        private const int TimeoutMs = 15000;

        /// <summary>
        /// "address:port" every request is sent to instead of its host; empty for the host itself. The host is still
        /// the name given to TLS and in the Host header, so the certificate must be valid for it all the same.
        /// </summary>
        public static string ConnectTo { get; set; }

        public sealed class Response
        {
            public int StatusCode;
            public string Body = "";

            public bool IsSuccess
            {
                // Only 2xx counts; a 3xx is not followed and comes back as a non-success Response.
                get { return StatusCode >= 200 && StatusCode < 300; }
            }
        }

        /// <summary>A value for an application/x-www-form-urlencoded body.</summary>
        public static string FormEncode(string value)
        {
            // Null becomes ""; reserved characters are percent-encoded so '&' or '=' in a value
            // cannot split the form, e.g. "a b&c" becomes "a%20b%26c".
            return Uri.EscapeDataString(value ?? "");
        }

        public static Response PostForm(string host, string path, string form, TlsValidationMode mode)
        {
            // The form arrives already encoded; no bearer token or Client-Id is sent.
            return Send("POST", host, path, "application/x-www-form-urlencoded", form, mode, "", "");
        }

        /// <summary>The token, if any, goes as a bearer token; Helix also wants the app's Client-Id.</summary>
        public static Response Get(string host, string path, TlsValidationMode mode, string token, string clientId = "")
        {
            // With no content type and no body, neither Content-Type nor Content-Length is written
            // and nothing follows the head.
            return Send("GET", host, path, null, null, mode, token, clientId);
        }

        public static Response PostJson(string host, string path, string json, TlsValidationMode mode, string token)
        {
            return Send("POST", host, path, "application/json", json, mode, token, "");
        }

        private static Response Send(string method, string host, string path, string contentType, string body,
            TlsValidationMode mode, string token, string clientId)
        {
            string address = host;
            int port = Port;
            string redirect = ConnectTo ?? "";
            int colon = redirect.LastIndexOf(':');
            if (colon > 0)
            {
                address = redirect.Substring(0, colon);
                port = int.Parse(redirect.Substring(colon + 1), CultureInfo.InvariantCulture);
            }

            using (TcpClient tcp = new TcpClient { NoDelay = true, SendTimeout = TimeoutMs, ReceiveTimeout = TimeoutMs })
            {
                // TcpClient's own connect takes no timeout, so the wait handle bounds it; on a
                // time-out the using block disposes the client.
                IAsyncResult pending = tcp.BeginConnect(address, port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(TimeoutMs))
                {
                    throw new IOException("Timed out connecting to " + address + ":" + port);
                }
                // Rethrows any failure of the connect itself, such as a refused connection.
                tcp.EndConnect(pending);

                // Set by the validation callback during the handshake and read only if the
                // handshake fails, to report TlsTrust's reason rather than the framework's
                // message.
                string refusal = null;
                using (SslStream ssl = new SslStream(tcp.GetStream(), false,
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        return TlsTrust.Validate(mode, certificate, chain, errors, out refusal);
                    }))
                {
                    try
                    {
                        // The host, never the ConnectTo address, is the name the certificate is
                        // checked against; only TLS 1.2 is offered and revocation is not checked.
                        ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                    }
                    catch (AuthenticationException ex)
                    {
                        throw new AuthenticationException(refusal != null
                            ? "Refused the certificate of " + host + ": " + refusal : ex.Message, ex);
                    }

                    // The body is encoded before the head is built so Content-Length counts UTF-8
                    // bytes, not chars: "é" is one char but two bytes.
                    byte[] content = Encoding.UTF8.GetBytes(body ?? "");
                    StringBuilder head = new StringBuilder();
                    head.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
                    head.Append("Host: ").Append(host).Append("\r\n");
                    head.Append("User-Agent: AllfathersEye\r\n");
                    head.Append("Accept: application/json\r\n");
                    // Asks the server to close after answering, which Read depends on when the
                    // answer has neither a length nor chunks.
                    head.Append("Connection: close\r\n");
                    if (!string.IsNullOrEmpty(token))
                    {
                        head.Append("Authorization: Bearer ").Append(token).Append("\r\n");
                    }
                    if (!string.IsNullOrEmpty(clientId))
                    {
                        head.Append("Client-Id: ").Append(clientId).Append("\r\n");
                    }
                    if (contentType != null)
                    {
                        head.Append("Content-Type: ").Append(contentType).Append("\r\n");
                    }
                    // Any body string, even "", gets a Content-Length, so an empty form still
                    // announces 0.
                    if (body != null)
                    {
                        head.Append("Content-Length: ").Append(content.Length).Append("\r\n");
                    }
                    head.Append("\r\n");

                    // Encoding.ASCII turns any non-ASCII character in the path, host or token into
                    // '?'.
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                    ssl.Write(headBytes, 0, headBytes.Length);
                    ssl.Write(content, 0, content.Length);
                    ssl.Flush();

                    // The Response is fully read before the using blocks close the TLS stream and
                    // the socket.
                    return Read(ssl);
                }
            }
        }

        // Status line, headers, then a body by Content-Length, chunks, or up to the end of the stream.
        private static Response Read(Stream stream)
        {
            string status = ReadLine(stream);
            // "HTTP/1.1 404 Not Found" splits so that parts[1] is "404"; the reason phrase is
            // ignored.
            string[] parts = status.Split(' ');
            int code;
            if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
            {
                throw new IOException("Not an HTTP answer: " + status);
            }

            // -1 means no Content-Length was seen; an unreadable value makes TryParse leave 0,
            // which gives an empty body.
            int length = -1;
            bool chunked = false;
            string header;
            // ReadLine drops the CR, so the blank "\r\n" ending the headers reads as "" and stops
            // the loop.
            while ((header = ReadLine(stream)).Length > 0)
            {
                int colon = header.IndexOf(':');
                // A header line without a colon is skipped.
                if (colon < 0) continue;
                string name = header.Substring(0, colon).Trim();
                string value = header.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length);
                }
                else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    chunked = value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }

            MemoryStream body = new MemoryStream();
            // Chunked encoding is checked first, so it wins when Content-Length is also present.
            if (chunked)
            {
                int size;
                // A size line such as "1a;ext=x" gives hex "1a", 26 bytes; the size-0 chunk ends
                // the loop, and the ReadLine after each chunk consumes the CRLF following its
                // data.
                while ((size = int.Parse(ReadLine(stream).Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) > 0)
                {
                    Copy(stream, body, size);
                    ReadLine(stream);
                }
            }
            else if (length >= 0)
            {
                Copy(stream, body, length);
            }
            else
            {
                // With no length and no chunking the body runs to the end of the stream, which
                // Connection: close makes the server produce.
                stream.CopyTo(body);
            }

            // Decoded as UTF-8 whatever charset the server named.
            return new Response { StatusCode = code, Body = Encoding.UTF8.GetString(body.ToArray()) };
        }

        private static void Copy(Stream from, Stream to, int count)
        {
            byte[] buffer = new byte[8192];
            while (count > 0)
            {
                // Never asks for more than count bytes, so nothing past this part of the answer is
                // consumed.
                int read = from.Read(buffer, 0, Math.Min(buffer.Length, count));
                // A stream that ends before count bytes arrive throws instead of giving a short
                // body.
                if (read <= 0)
                {
                    throw new IOException("The answer ended early.");
                }
                to.Write(buffer, 0, read);
                count -= read;
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            // One byte at a time, so no byte beyond the line is read ahead and lost to Copy; each
            // byte becomes one char, which suits the status line, headers and chunk sizes.
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            // A partial last line is returned; only a stream that ends before any byte of the line
            // throws.
            if (b < 0 && line.Length == 0)
            {
                throw new IOException("The connection closed before an answer.");
            }
            return line.ToString();
        }
    }
}
