// Stands in for the HTTPS side of the web servers the mod talks to (Twitch's id.twitch.tv and api.twitch.tv, the
// overlay backend): HTTPS/1.1 over TLS on 127.0.0.1, one request per connection, answers in JSON. Routes are
// per host name, as one address serves every host the mod was pointed at.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace TwitchStandIn
{
    public sealed class HttpsRequest
    {
        public string Method = "";
        public string Host = "";
        public string Path = "";
        public string Body = "";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A field of a form body ("" when missing).</summary>
        public string Form(string key)
        {
            string value;
            return ParseForm(Body).TryGetValue(key, out value) ? value : "";
        }

        public string QueryValue(string key)
        {
            string value;
            return Query.TryGetValue(key, out value) ? value : "";
        }

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>The token after "Bearer " or "OAuth " in Authorization, "" for none.</summary>
        public string Token()
        {
            // Any first word counts as the scheme here, whereas Twitch's API rejects an
            // Authorization header whose scheme is not the one it expects.
            string value = Header("Authorization");
            int space = value.IndexOf(' ');
            return space > 0 ? value.Substring(space + 1).Trim() : "";
        }

        internal static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int equals = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                fields[key] = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return fields;
        }
    }

    public sealed class HttpsReply
    {
        public int Status;
        public string Body = "";

        public static HttpsReply Json(int status, string json)
        {
            return new HttpsReply { Status = status, Body = json ?? "" };
        }

        /// <summary>Twitch's shape for an error: {"status":..,"message":..}.</summary>
        public static HttpsReply Error(int status, string message)
        {
            return Json(status, "{\"error\":\"" + Reason(status) + "\",\"status\":" + status + ",\"message\":\"" + JsonText.Escape(message) + "\"}");
        }

        internal static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                // Statuses not listed, such as 429, get a generic reason phrase here instead of
                // the standard one (Too Many Requests for 429).
                default: return status < 500 ? "Error" : "Internal Server Error";
            }
        }
    }

    public sealed class HttpsServer : IDisposable
    {
        private readonly X509Certificate2 _certificate;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<string, Func<HttpsRequest, HttpsReply>> _routes =
            new Dictionary<string, Func<HttpsRequest, HttpsReply>>(StringComparer.OrdinalIgnoreCase);
        private volatile bool _stopping;

        public HttpsServer(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public int Port { get; private set; }

        /// <summary>Handles METHOD host/path (path without the query).</summary>
        public void Route(string host, string method, string path, Func<HttpsRequest, HttpsReply> handler)
        {
            lock (_routes) _routes[method + " " + host + path] = handler;
        }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "StandIn.Https" }.Start();
        }

        public void Dispose()
        {
            _stopping = true;
            try { _listener.Stop(); } catch (Exception) { }
        }

        private void AcceptLoop()
        {
            while (!_stopping)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    using (SslStream ssl = new SslStream(client.GetStream(), false))
                    {
                        ssl.AuthenticateAsServer(_certificate);
                        HttpsRequest request = ReadRequest(ssl);
                        HttpsReply reply = Dispatch(request);
                        byte[] body = Encoding.UTF8.GetBytes(reply.Body);
                        // Every reply closes the connection and claims application/json, even a
                        // 204 with an empty body, whereas Twitch's servers keep HTTP/1.1
                        // connections open for reuse.
                        string head = "HTTP/1.1 " + reply.Status + " " + HttpsReply.Reason(reply.Status) + "\r\n"
                            + "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                        byte[] headBytes = Encoding.ASCII.GetBytes(head);
                        ssl.Write(headBytes, 0, headBytes.Length);
                        ssl.Write(body, 0, body.Length);
                        ssl.Flush();
                    }
                }
                catch (Exception)
                {
                    // A client that refused our certificate or went away: nothing to answer.
                }
            }
        }

        private HttpsReply Dispatch(HttpsRequest request)
        {
            Func<HttpsRequest, HttpsReply> handler;
            lock (_routes) _routes.TryGetValue(request.Method + " " + request.Host + request.Path, out handler);
            if (handler == null)
            {
                return HttpsReply.Error(404, "no such endpoint: " + request.Method + " " + request.Host + request.Path);
            }
            try
            {
                return handler(request);
            }
            catch (Exception ex)
            {
                return HttpsReply.Error(500, ex.Message);
            }
        }

        private static HttpsRequest ReadRequest(Stream stream)
        {
            HttpsRequest request = new HttpsRequest();
            string[] first = ReadLine(stream).Split(' ');
            if (first.Length < 3) throw new IOException("not an HTTP request");
            request.Method = first[0];
            string target = first[1];
            int question = target.IndexOf('?');
            request.Path = question < 0 ? target : target.Substring(0, question);
            if (question >= 0)
            {
                foreach (KeyValuePair<string, string> pair in HttpsRequest.ParseForm(target.Substring(question + 1)))
                    request.Query[pair.Key] = pair.Value;
            }

            string line;
            while ((line = ReadLine(stream)).Length > 0)
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string host = request.Header("Host");
            int port = host.IndexOf(':');
            request.Host = port < 0 ? host : host.Substring(0, port);

            int length;
            // Only a Content-Length body is read, so a chunked request body is never read, though
            // Twitch's servers accept one.
            if (int.TryParse(request.Header("Content-Length"), out length) && length > 0)
            {
                byte[] body = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int n = stream.Read(body, read, length - read);
                    if (n <= 0) throw new IOException("the body ended early");
                    read += n;
                }
                request.Body = Encoding.UTF8.GetString(body);
            }
            return request;
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            if (b < 0 && line.Length == 0) throw new IOException("the connection closed");
            return line.ToString();
        }
    }
}
