/*
 * Keeps one channel's Twitch chat connection alive on a background reader thread, while a second
 * sender thread writes queued replies. Start launches both threads. RunLoop connects over TLS,
 * logs in with the token or anonymously, joins the channel and parses each line, feeding chat
 * messages, channel events and log lines into concurrent queues that the owner empties with
 * TryDequeue, TryDequeueEvent and DrainLog. TrySend only enqueues; RunSender paces that queue with
 * a token bucket and writes only once the state is Joined. Dropped connections retry with growing
 * delays until Stop or a fatal notice ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// One channel's chat over TLS: reads messages and channel events, sends
    /// rate-limited replies and reconnects with backoff when the connection drops.
    /// </summary>
    public sealed class TwitchChatClient : IDisposable
    {
        /// <summary>
        /// Host is both the default ConnectHost and the name passed to TLS authentication, so the
        /// certificate is checked against it whatever ConnectHost is.
        /// </summary>
        private const string Host = "irc.chat.twitch.tv";
        private const int TlsPort = 6697;
        /// <summary>
        /// SendBucketCapacity tokens refill over SendWindow, which gives 0.5 sends per second on
        /// average with bursts of up to 15.
        /// </summary>
        private const double SendBucketCapacity = 15;
        /// <summary>
        /// TrySend refuses new replies once this many are already waiting.
        /// </summary>
        private const int MaxQueuedSends = 20;
        private const int SenderIntervalMs = 150;
        /// <summary>
        /// Cheer and notice events beyond this many waiting are discarded; chat messages have no
        /// such cap.
        /// </summary>
        private const int MaxQueuedEvents = 64;
        private readonly string _channel;
        private readonly string _token;
        private readonly string _username;
        private readonly TlsValidationMode _tlsValidation;
        private readonly string _announcement;
        private readonly Func<bool> _verbose;
        private Thread _thread;
        private Thread _sender;
        private volatile bool _stopping;
        /// <summary>
        /// Holds a ConnectionState as an int so the reader, sender and owner threads can read it
        /// without locking.
        /// </summary>
        private volatile int _state;

        /// <summary>
        /// These belong to the current connection only. CloseTransport nulls them, and SendRaw and
        /// DrainOutgoing treat a null writer as not connected.
        /// </summary>
        private TcpClient _tcp;
        private Stream _stream;
        private StreamReader _reader;
        private StreamWriter _writer;
        private bool _notedPinnedTrust;

        private long _messagesReceived;
        /// <summary>
        /// _announced is touched only on the reader thread. _announcementSent is an int so the
        /// sender can set it and the owner can clear it with Interlocked.
        /// </summary>
        private bool _announced;
        private int _announcementSent;

        private readonly ConcurrentQueue<ChatMessage> _incoming = new ConcurrentQueue<ChatMessage>();
        private readonly ConcurrentQueue<ChannelEvent> _events = new ConcurrentQueue<ChannelEvent>();
        private readonly ConcurrentQueue<LogLine> _pendingLog = new ConcurrentQueue<LogLine>();
        private readonly ConcurrentQueue<Outgoing> _outgoing = new ConcurrentQueue<Outgoing>();
        /// <summary>
        /// Serializes writes from the reader thread (PONG, JOIN) and the sender thread (chat
        /// replies) so their lines are not interleaved.
        /// </summary>
        private readonly object _writeGate = new object();

        /// <summary>
        /// Token-bucket state, read and changed only on the sender thread.
        /// </summary>
        private double _sendTokens = SendBucketCapacity;
        private DateTime _lastRefillUtc = DateTime.UtcNow;

        /// <summary>
        /// Where the connection is really made; Twitch unless set otherwise. TLS still names and checks Host, so only a
        /// server holding a certificate for Twitch's name is accepted there.
        /// </summary>
        public static string ConnectHost { get; set; } = Host;
        public static int ConnectPort { get; set; } = TlsPort;

        /// <summary>
        /// A read blocked longer than seven minutes throws, which RunLoop treats as a lost
        /// connection and reconnects.
        /// </summary>
        private static readonly int ReadTimeoutMs = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
        /// <summary>
        /// Delay before each reconnect; attempts past the end of the array reuse the last value, 60
        /// seconds.
        /// </summary>
        private static readonly int[] BackoffSeconds = { 2, 5, 10, 20, 40, 60 };
        private static readonly TimeSpan SendWindow = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Replies older than this when the sender reaches them are dropped; announcements are
        /// exempt.
        /// </summary>
        private static readonly TimeSpan SendExpiry = TimeSpan.FromSeconds(30);

        public TwitchChatClient(string channel, string token, string username,
            TlsValidationMode tlsValidation, Func<bool> verboseLogging = null, string announcement = null)
        {
            _verbose = verboseLogging ?? (() => false);
            // A channel such as " #SomeChannel " becomes "somechannel". Null becomes empty, which
            // Start treats as nothing to join.
            _channel = (channel ?? "").Trim().TrimStart('#').ToLowerInvariant();
            _token = NormalizeToken(token);
            _username = (username ?? "").Trim().ToLowerInvariant();
            _tlsValidation = tlsValidation;
            _announcement = OutgoingChat.Sanitize(announcement);
        }

        public ConnectionState State { get { return (ConnectionState)_state; } }
        public string Channel { get { return _channel; } }
        public long MessagesReceived { get { return Interlocked.Read(ref _messagesReceived); }
        }
        public bool IsAuthenticated { get { return _token.Length > 0 && _username.Length > 0; } }

        /// <summary>
        /// Returns true once after the announcement has been written and clears the flag, so a
        /// second call reports false until it is set again.
        /// </summary>
        public bool ConsumeAnnouncementSent()
        {
            return Interlocked.Exchange(ref _announcementSent, 0) == 1;
        }

        /// <summary>
        /// With no channel it only reports Idle. A second call while threads exist does nothing,
        /// since only Stop clears _thread.
        /// </summary>
        public void Start()
        {
            if (_channel.Length == 0)
            {
                _state = (int)ConnectionState.Idle;
                return;
            }
            if (_thread != null) return;
            _stopping = false;
            _state = (int)ConnectionState.Connecting;
            _thread = new Thread(RunLoop) { Name = "AllfathersEye.Chat", IsBackground = true };
            _thread.Start();
            _sender = new Thread(RunSender) { Name = "AllfathersEye.ChatSend", IsBackground = true };
            _sender.Start();
        }

        /// <summary>
        /// Closing the transport first makes the reader's blocked ReadLine fail so the loop can see
        /// _stopping. Each thread then gets two seconds to finish before it is interrupted, which
        /// ends any Thread.Sleep wait.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            CloseTransport();
            Thread runner = _thread;
            _thread = null;
            if (runner != null && runner.IsAlive)
            {
                if (!runner.Join(TimeSpan.FromSeconds(2)))
                    runner.Interrupt();
            }
            Thread sender = _sender;
            _sender = null;
            if (sender != null && sender.IsAlive)
            {
                if (!sender.Join(TimeSpan.FromSeconds(2)))
                    sender.Interrupt();
            }
            _state = (int)ConnectionState.Idle;
        }

        public void Dispose() { Stop(); }

        public bool TryDequeue(out ChatMessage message) { return _incoming.TryDequeue(out message); }
        public bool TryDequeueEvent(out ChannelEvent channelEvent) { return _events.TryDequeue(out channelEvent); }

        /// <summary>
        /// Log lines are produced on the worker threads and handed to the sink, in the order they
        /// were queued, on whichever thread calls this.
        /// </summary>
        public void DrainLog(Action<ChatLogLevel, string> sink)
        {
            if (sink == null) return;
            LogLine line;
            while (_pendingLog.TryDequeue(out line)) sink(line.Level, line.Text);
        }

        /// <summary>
        /// Only queues the reply. It returns false when the client is anonymous or stopping, when
        /// the sanitized text is empty, or when 20 replies already wait.
        /// </summary>
        public bool TrySend(string text, string replyToMessageId = null)
        {
            if (!IsAuthenticated) return false;
            if (_stopping || _channel.Length == 0) return false;
            string safe = OutgoingChat.Sanitize(text);
            if (safe.Length == 0) return false;
            if (_outgoing.Count >= MaxQueuedSends) return false;
            _outgoing.Enqueue(new Outgoing
            {
                Text = safe,
                ReplyTo = replyToMessageId ?? "",
                QueuedUtc = DateTime.UtcNow
            });
            return true;
        }

        private void RunLoop()
        {
            // Counts consecutive failures. It is reset only after Connect succeeds, so a drop
            // after a good session waits 2 seconds again.
            int attempt = 0;
            while (!_stopping)
            {
                try
                {
                    Connect();
                    attempt = 0;
                    ReadUntilClosed();
                    // Clean end of stream: reconnect without counting it as a failure.
                }
                catch (FatalChatException ex)
                {
                    // Auth rejections and bans end the loop for good, leaving the state Failed
                    // instead of Idle.
                    Enqueue(ChatLogLevel.Error, ex.Message + " Not retrying.");
                    _state = (int)ConnectionState.Failed;
                    CloseTransport();
                    return;
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt from Stop ends the loop without logging.
                    break;
                }
                catch (Exception ex)
                {
                    if (!_stopping) Enqueue(ChatLogLevel.Warning, "Twitch connection lost: " + Describe(ex));
                }
                finally
                {
                    CloseTransport();
                }

                if (_stopping) break;

                // Three failures in a row use attempts 0, 1 and 2, giving waits of 2, 5 and 10
                // seconds; from the sixth failure on the wait stays at 60.
                int wait = BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)];
                attempt++;
                _state = (int)ConnectionState.Reconnecting;
                Enqueue(ChatLogLevel.Info, "Reconnecting to Twitch in " + wait + "s.");
                if (!SleepInterruptibly(wait)) break;
            }
            _state = (int)ConnectionState.Idle;
        }

        private void Connect()
        {
            _state = (int)ConnectionState.Connecting;
            // SendTimeout bounds a blocked write at 15 seconds, and NoDelay sends each short IRC
            // line at once.
            _tcp = new TcpClient { NoDelay = true, SendTimeout = 15000 };
            IAsyncResult pending = _tcp.BeginConnect(ConnectHost, ConnectPort, null, null);
            // Waiting on BeginConnect for ten seconds gives a connect timeout; the IOException
            // thrown here falls into RunLoop's retry path.
            if (!pending.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)))
                throw new IOException("Timed out connecting to " + ConnectHost + ":" + ConnectPort);
            _tcp.EndConnect(pending);

            var ssl = new SslStream(_tcp.GetStream(), false, ValidateCertificate);
            // Authenticates against Host rather than ConnectHost, allows only TLS 1.2 and skips
            // revocation checks; ValidateCertificate runs during this call.
            ssl.AuthenticateAsClient(Host, null, SslProtocols.Tls12, false);
            _stream = ssl;

            // Some streams reject a ReadTimeout setting; the connection then simply has no read
            // timeout.
            try { _stream.ReadTimeout = ReadTimeoutMs; } catch (InvalidOperationException) { }

            // UTF-8 without a byte-order mark plus CRLF line endings, as IRC expects; AutoFlush
            // pushes every line out immediately.
            var utf8 = new System.Text.UTF8Encoding(false);
            _reader = new StreamReader(_stream, utf8);
            _writer = new StreamWriter(_stream, utf8) { AutoFlush = true, NewLine = "\r\n" };
            Handshake();
        }

        private void Handshake()
        {
            // Asks for message tags and Twitch commands, which supply the msg-id tag that
            // HandleNotice checks and the USERNOTICE lines parsed below.
            SendRaw("CAP REQ :twitch.tv/tags twitch.tv/commands", null);
            // A real login needs both a token and a name. Otherwise a random anonymous nick lets
            // the client read, while TrySend refuses to queue anything.
            if (_token.Length > 0 && _username.Length > 0)
            {
                // The second argument keeps the token out of verbose logs.
                SendRaw("PASS oauth:" + _token, "PASS oauth:***");
                SendRaw("NICK " + _username, null);
            }
            else
            {
                string anon = "justinfan" + new Random().Next(10000, 99999);
                SendRaw("PASS SCHMOOPIIE", null);
                SendRaw("NICK " + anon, null);
            }
            _state = (int)ConnectionState.Handshaking;
        }

        private void ReadUntilClosed()
        {
            // Scoped to this connection, so the Joined log appears after every reconnect while
            // _announced still limits the announcement to once.
            bool joinNoted = false;
            StreamReader reader = _reader;
            if (reader == null) throw new IOException("Connection was closed during the handshake.");

            while (!_stopping)
            {
                string raw = reader.ReadLine();
                // End of stream counts as a failure, so RunLoop backs off before reconnecting.
                if (raw == null) throw new IOException("Twitch closed the connection.");

                IrcLine line;
                // Lines the parser cannot read are skipped rather than ending the connection.
                if (!IrcParser.TryParse(raw, out line)) continue;

                switch (line.Command)
                {
                    // Numeric replies and acknowledgements that need no action.
                    case "PONG":
                    case "366":
                    case "376":
                    case "353":
                    case "372":
                    case "375":
                    case "CAP":
                        break;
                    case "PING":
                        // Echoes the server's token back; when the trailing part is empty, the
                        // server name is used instead.
                        SendRaw("PONG :" + (line.Trailing.Length > 0 ? line.Trailing : "tmi.twitch.tv"), null);
                        break;
                    case "PRIVMSG":
                        ChatMessage message;
                        if (!IrcParser.TryParsePrivmsg(ref line, out message)) break;
                        Interlocked.Increment(ref _messagesReceived);
                        _incoming.Enqueue(message);
                        // A message carrying bits is also reported as a Cheer event with a count
                        // of 1, but only while fewer than 64 events wait.
                        if (message.Bits > 0 && _events.Count < MaxQueuedEvents)
                            _events.Enqueue(new ChannelEvent(ChannelEventKind.Cheer, message.Login,
                                message.DisplayName, message.Channel, message.Bits, message.Text, 1));
                        break;
                    case "USERNOTICE":
                        ChannelEvent notice;
                        if (IrcParser.TryParseUserNotice(ref line, out notice) && _events.Count < MaxQueuedEvents)
                            _events.Enqueue(notice);
                        break;
                    // JOIN is sent only after the 001 reply, the first sign that login was
                    // accepted.
                    case "001":
                        SendRaw("JOIN #" + _channel, null);
                        break;
                    case "JOIN":
                        // Only the first JOIN on this connection changes the state; later JOIN
                        // lines are ignored.
                        if (!joinNoted)
                        {
                            joinNoted = true;
                            _state = (int)ConnectionState.Joined;
                            Enqueue(ChatLogLevel.Info, "Joined Twitch channel #" + _channel +
                                (IsAuthenticated ? " as " + _username + "." : " anonymously."));
                            SendAnnouncement();
                        }
                        break;
                    case "NOTICE":
                        HandleNotice(ref line);
                        break;
                    case "RECONNECT":
                        // Thrown as an ordinary IOException so RunLoop reconnects through its
                        // normal backoff.
                        throw new IOException("Twitch requested a reconnect.");
                    default:
                        if (_verbose()) Enqueue(ChatLogLevel.Debug, "IRC << " + raw);
                        break;
                }
            }
        }

        private sealed class FatalChatException : Exception
        {
            public FatalChatException(string message) : base(message) { }
        }

        /// <summary>
        /// Turns login failures and channel bans into FatalChatException, which stops RunLoop from
        /// retrying; every other notice is only logged. A login failure is matched by msg-id or,
        /// failing that, by text.
        /// </summary>
        private void HandleNotice(ref IrcLine line)
        {
            string text = line.Trailing;
            string id = IrcParser.GetTag(line.Tags, "msg-id");
            bool authRejected = id == "invalid_user"
                || text.IndexOf("authentication failed", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Improperly formatted auth", StringComparison.OrdinalIgnoreCase) >= 0;
            if (authRejected)
                throw new FatalChatException("Twitch rejected the login: " + text +
                    " Disconnect and reconnect the account in F1 -> 2 - Twitch, or stay disconnected to read anonymously.");

            if (id == "msg_channel_suspended" || id == "msg_banned")
                throw new FatalChatException("Cannot read #" + _channel + ": " + text);

            Enqueue(ChatLogLevel.Info, "Twitch notice: " + text);
        }

        /// <summary>
        /// Writes one line under the write lock. With no writer, the line is silently dropped. When
        /// redacted is given, it replaces the logged text.
        /// </summary>
        private void SendRaw(string line, string redacted = null)
        {
            StreamWriter writer = _writer;
            if (writer == null) return;
            lock (_writeGate) writer.WriteLine(line);
            if (_verbose()) Enqueue(ChatLogLevel.Debug, "IRC >> " + (redacted ?? line));
        }

        /// <summary>
        /// Wakes every 150 ms. A failed send is logged only in verbose mode, and the loop keeps
        /// going.
        /// </summary>
        private void RunSender()
        {
            while (!_stopping)
            {
                try { DrainOutgoing(); }
                catch (ThreadInterruptedException) { break; }
                catch (Exception ex)
                {
                    if (!_stopping && _verbose()) Enqueue(ChatLogLevel.Debug, "Send failed: " + Describe(ex));
                }
                try { Thread.Sleep(SenderIntervalMs); }
                catch (ThreadInterruptedException) { break; }
            }
        }

        private void DrainOutgoing()
        {
            // Nothing is sent until the channel is joined, so replies queued during a reconnect
            // wait and may go stale.
            if (_outgoing.IsEmpty) return;
            if (_writer == null || State != ConnectionState.Joined) return;
            RefillSendTokens();

            Outgoing item;
            // Each send costs one token. The loop stops when fewer than one remains, leaving the
            // rest queued for a later pass.
            while (_sendTokens >= 1 && _outgoing.TryDequeue(out item))
            {
                bool stale = !item.IsAnnouncement
                    && DateTime.UtcNow - item.QueuedUtc > SendExpiry;
                // Stale items are discarded without spending a token.
                if (stale)
                {
                    if (_verbose()) Enqueue(ChatLogLevel.Debug, "Dropped a stale chat reply.");
                    continue;
                }
                _sendTokens--;
                SendRaw(Format(item), null);
                if (item.IsAnnouncement)
                {
                    // Lets ConsumeAnnouncementSent report the send to the owner.
                    Interlocked.Exchange(ref _announcementSent, 1);
                    Enqueue(ChatLogLevel.Info, "Announced the mod in #" + _channel + ".");
                }
            }
        }

        /// <summary>
        /// Adds 0.5 tokens per elapsed second, capped at 15. For example, 3 tokens and 4 seconds
        /// since the last refill give 3 + 4 × 15/30 = 5. A clock step backwards adds no tokens but
        /// still moves the reference time.
        /// </summary>
        private void RefillSendTokens()
        {
            DateTime now = DateTime.UtcNow;
            double elapsed = (now - _lastRefillUtc).TotalSeconds;
            _lastRefillUtc = now;
            if (elapsed <= 0) return;
            _sendTokens = Math.Min(SendBucketCapacity,
                _sendTokens + elapsed * (SendBucketCapacity / SendWindow.TotalSeconds));
        }

        /// <summary>
        /// Adds the reply-parent tag only for an id that passes IsUsableMessageId; otherwise the
        /// reply goes out as a plain message.
        /// </summary>
        private string Format(Outgoing item)
        {
            string line = "PRIVMSG #" + _channel + " :" + item.Text;
            return IsUsableMessageId(item.ReplyTo)
                ? "@reply-parent-msg-id=" + item.ReplyTo + " " + line : line;
        }

        /// <summary>
        /// Accepts up to 64 hex digits and hyphens, such as "0a1b-2c3d". A space, a semicolon or
        /// any other character rejects the id, so it cannot alter the tag prefix or the command.
        /// </summary>
        internal static bool IsUsableMessageId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                bool plain = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') || c == '-';
                if (!plain) return false;
            }
            return true;
        }

        // Posts the announcement once per client, and only when the account can speak.
        private void SendAnnouncement()
        {
            if (_announced || _announcement.Length == 0 || !IsAuthenticated) return;
            _announced = true;
            _outgoing.Enqueue(new Outgoing
            {
                Text = _announcement,
                ReplyTo = "",
                QueuedUtc = DateTime.UtcNow,
                IsAnnouncement = true
            });
        }

        /// <summary>
        /// TlsTrust.Validate decides. When it accepts despite platform errors, the note is logged
        /// once per client. A refusal makes AuthenticateAsClient throw, which RunLoop treats as a
        /// lost connection and retries.
        /// </summary>
        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            string reason;
            if (TlsTrust.Validate(_tlsValidation, certificate, chain, errors, out reason))
            {
                if (errors != SslPolicyErrors.None && !_notedPinnedTrust)
                {
                    _notedPinnedTrust = true;
                    Enqueue(ChatLogLevel.Info, "This runtime's certificate store could not vouch for Twitch (" + errors +
                        "), so the chain was verified against the pinned Amazon/Starfield roots instead. The connection is authenticated.");
                }
                return true;
            }
            Enqueue(ChatLogLevel.Error, "Refused the Twitch TLS certificate: " + reason +
                ". The connection was NOT established and no data was sent. If this persists, Twitch may have changed certificate authority - the bundled roots then need updating.");
            return false;
        }

        /// <summary>
        /// Clears the fields before disposing so the other threads see no writer while teardown
        /// runs. Stop may call this on the owner's thread while the reader is blocked, and disposal
        /// errors are ignored.
        /// </summary>
        private void CloseTransport()
        {
            TcpClient tcp = _tcp;
            Stream stream = _stream;
            _reader = null;
            _writer = null;
            _stream = null;
            _tcp = null;
            SafeDispose(stream);
            if (tcp != null)
            {
                try { tcp.Close(); } catch (Exception) { }
            }
        }

        private static void SafeDispose(IDisposable disposable)
        {
            if (disposable == null) return;
            try { disposable.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Sleeps in 100 ms slices so that Stop is noticed within a tenth of a second; returns
        /// false if stopping or interrupted.
        /// </summary>
        private bool SleepInterruptibly(int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (_stopping) return false;
                try { Thread.Sleep(100); }
                catch (ThreadInterruptedException) { return false; }
            }
            return !_stopping;
        }

        private void Enqueue(ChatLogLevel level, string text)
        {
            _pendingLog.Enqueue(new LogLine { Level = level, Text = text });
        }

        /// <summary>
        /// Socket errors are shown by their error code, and other errors by exception type and
        /// message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            var socket = ex as SocketException;
            if (socket != null) return socket.SocketErrorCode + " (" + socket.Message + ")";
            return ex.GetType().Name + ": " + ex.Message;
        }

        /// <summary>
        /// Strips a leading "oauth:" in any case, because Handshake adds it back: "OAuth:abc"
        /// becomes "abc" and is sent as "PASS oauth:abc".
        /// </summary>
        private static string NormalizeToken(string token)
        {
            string value = (token ?? "").Trim();
            if (value.StartsWith("oauth:", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(6);
            return value;
        }

        private struct LogLine
        {
            public ChatLogLevel Level;
            public string Text;
        }

        /// <summary>
        /// IsAnnouncement exempts the item from expiry and sets the sent flag once it is written.
        /// </summary>
        private struct Outgoing
        {
            public string Text;
            public string ReplyTo;
            public DateTime QueuedUtc;
            public bool IsAnnouncement;
        }
    }
}
