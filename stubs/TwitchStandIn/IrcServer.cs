// Stands in for Twitch chat at irc.chat.twitch.tv:6697: IRC over TLS with CAP, PASS/NICK (a token of the OAuth
// stand-in, or anonymous justinfan), 001, JOIN, PING/PONG and RECONNECT. A bad token gets the NOTICE Twitch sends
// ("Login authentication failed") and the connection is closed. Chat a signed-in client sends is printed.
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
    internal sealed class IrcServer : IDisposable
    {
        private readonly TwitchServer _twitch;
        private readonly X509Certificate2 _certificate;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Connection> _connections = new List<Connection>();
        private volatile bool _stopping;
        private string _lastJoined = "";

        public IrcServer(TwitchServer twitch, X509Certificate2 certificate)
        {
            _twitch = twitch;
            _certificate = certificate;
        }

        public int Port { get; private set; }

        public string LastJoinedChannel
        {
            get { lock (_connections) return _lastJoined; }
        }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "StandIn.Irc" }.Start();
        }

        public void Dispose()
        {
            _stopping = true;
            try { _listener.Stop(); } catch (Exception) { }
            DropAll();
        }

        /// <summary>Sends a raw line to every client in #channel; returns how many got it.</summary>
        public int SendToChannel(string channel, string line)
        {
            int sent = 0;
            foreach (Connection connection in Snapshot())
            {
                if (connection.Channel == channel && connection.Send(line)) sent++;
            }
            return sent;
        }

        public int SendToAll(string line)
        {
            int sent = 0;
            foreach (Connection connection in Snapshot())
            {
                if (connection.Send(line)) sent++;
            }
            return sent;
        }

        /// <summary>Cuts every connection, as a network failure would.</summary>
        public int DropAll()
        {
            List<Connection> all = Snapshot();
            foreach (Connection connection in all) connection.Close();
            return all.Count;
        }

        private List<Connection> Snapshot()
        {
            lock (_connections) return new List<Connection>(_connections);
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
            Connection connection = new Connection(client);
            try
            {
                SslStream ssl = new SslStream(client.GetStream(), false);
                ssl.AuthenticateAsServer(_certificate);
                connection.Attach(ssl);
                lock (_connections) _connections.Add(connection);

                string pass = "";
                string raw;
                while ((raw = connection.Reader.ReadLine()) != null)
                {
                    string tags = "";
                    string line = raw;
                    if (line.StartsWith("@", StringComparison.Ordinal))
                    {
                        int space = line.IndexOf(' ');
                        if (space < 0) continue;
                        tags = line.Substring(1, space - 1);
                        line = line.Substring(space + 1);
                    }
                    int colon = line.IndexOf(" :", StringComparison.Ordinal);
                    string trailing = colon >= 0 ? line.Substring(colon + 2) : "";
                    string[] words = (colon >= 0 ? line.Substring(0, colon) : line).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    string argument = words.Length > 1 ? words[1] : trailing;

                    // Commands not listed below are ignored silently, whereas Twitch answers them
                    // with 421 Unknown command.
                    switch (words[0].ToUpperInvariant())
                    {
                        case "CAP":
                            // Every requested capability is acknowledged, whereas Twitch
                            // acknowledges only those it knows, such as twitch.tv/tags, and
                            // answers others with NAK.
                            connection.Send(":tmi.twitch.tv CAP * ACK :" + trailing);
                            break;
                        case "PASS":
                            pass = argument;
                            break;
                        case "NICK":
                            if (!LogIn(connection, pass, argument)) return;
                            break;
                        case "JOIN":
                            if (connection.Nick.Length == 0) break;
                            // Each connection holds one channel, so a second JOIN replaces the
                            // first and a comma-separated list is taken as one name, whereas
                            // Twitch lets one connection join many channels.
                            Join(connection, argument.TrimStart('#').ToLowerInvariant());
                            break;
                        case "PART":
                            // Any PART clears the channel, whatever channel it names, and nothing
                            // is echoed back, unlike Twitch, which confirms a PART.
                            connection.Channel = "";
                            break;
                        case "PING":
                            connection.Send(":tmi.twitch.tv PONG tmi.twitch.tv :" + (trailing.Length > 0 ? trailing : argument));
                            break;
                        case "PRIVMSG":
                            // Twitch ignores what an anonymous reader writes.
                            if (connection.Login.Length == 0) break;
                            _twitch.NoteChat(argument.TrimStart('#'), connection.Login, trailing, ReplyParent(tags));
                            break;
                        case "QUIT":
                            return;
                    }
                }
            }
            catch (Exception)
            {
                // Dropped, refused our certificate, or the stand-in is stopping.
            }
            finally
            {
                lock (_connections) _connections.Remove(connection);
                connection.Close();
            }
        }

        private bool LogIn(Connection connection, string pass, string nick)
        {
            nick = nick.ToLowerInvariant();
            if (pass.StartsWith("oauth:", StringComparison.Ordinal))
            {
                TwitchServer.Grant grant = _twitch.GrantFor(pass.Substring(6));
                if (grant == null || !TwitchServer.HasScope(grant, "chat:read"))
                {
                    connection.Send(":tmi.twitch.tv NOTICE * :Login authentication failed");
                    return false;
                }
                connection.Login = grant.Login;
                nick = grant.Login;
            }
            else if (!nick.StartsWith("justinfan", StringComparison.Ordinal))
            {
                connection.Send(":tmi.twitch.tv NOTICE * :Improperly formatted auth");
                return false;
            }

            connection.Nick = nick;
            connection.Send(":tmi.twitch.tv 001 " + nick + " :Welcome, GLHF!");
            connection.Send(":tmi.twitch.tv 002 " + nick + " :Your host is tmi.twitch.tv");
            connection.Send(":tmi.twitch.tv 003 " + nick + " :This server is rather new");
            connection.Send(":tmi.twitch.tv 004 " + nick + " :-");
            connection.Send(":tmi.twitch.tv 375 " + nick + " :-");
            connection.Send(":tmi.twitch.tv 372 " + nick + " :You are in a maze of twisty passages, all alike.");
            connection.Send(":tmi.twitch.tv 376 " + nick + " :>");
            return true;
        }

        private void Join(Connection connection, string channel)
        {
            connection.Channel = channel;
            lock (_connections) _lastJoined = channel;
            if (connection.Login.Length > 0)
            {
                _twitch.NoteChatter(channel, _twitch.AccountOf(connection.Login));
            }
            string nick = connection.Nick;
            connection.Send(":" + nick + "!" + nick + "@" + nick + ".tmi.twitch.tv JOIN #" + channel);
            connection.Send(":" + nick + ".tmi.twitch.tv 353 " + nick + " = #" + channel + " :" + nick);
            connection.Send(":" + nick + ".tmi.twitch.tv 366 " + nick + " #" + channel + " :End of /NAMES list");
        }

        private static string ReplyParent(string tags)
        {
            foreach (string tag in tags.Split(';'))
            {
                if (tag.StartsWith("reply-parent-msg-id=", StringComparison.Ordinal)) return tag.Substring(20);
            }
            return "";
        }

        private sealed class Connection
        {
            private readonly TcpClient _client;
            private readonly object _writeGate = new object();
            private Stream _stream;
            private StreamWriter _writer;

            public Connection(TcpClient client)
            {
                _client = client;
            }

            public StreamReader Reader;
            public volatile string Nick = "";
            public volatile string Login = "";
            public volatile string Channel = "";

            public void Attach(Stream stream)
            {
                UTF8Encoding utf8 = new UTF8Encoding(false);
                _stream = stream;
                Reader = new StreamReader(stream, utf8);
                _writer = new StreamWriter(stream, utf8) { NewLine = "\r\n", AutoFlush = true };
            }

            public bool Send(string line)
            {
                try
                {
                    lock (_writeGate) _writer.WriteLine(line);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public void Close()
            {
                try { if (_stream != null) _stream.Dispose(); } catch (Exception) { }
                try { _client.Close(); } catch (Exception) { }
            }
        }
    }
}
