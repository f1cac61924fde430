/*
 * Runs a background thread that posts a JSON body to the backend's sync path and turns each reply
 * into three flags and a queue of purchases. Game-side callers hand in configuration, the catalog,
 * point balances and purchase outcomes under _gate. The worker snapshots them under the same lock,
 * sends without holding it, and on success removes only what it sent and what was not changed
 * meanwhile. Purchases from replies wait in a concurrent queue that the caller drains with
 * TryDequeue. No request goes out until Configure has supplied a host, token and channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using AllfathersEye.Twitch;
using BepInEx.Logging;

namespace AllfathersEye.Overlay
{
    /// <summary>
    /// Checks in with the overlay backend on a background thread: sends the
    /// catalog, point balances and purchase results, and collects the
    /// purchases viewers made there.
    /// </summary>
    internal sealed class OverlaySync
    {
        private const int IntervalMs = 2000;
        private const int IdleMs = 5000;
        /// <summary>
        /// Cap on distinct user ids buffered between successful full syncs. New ids past it are
        /// dropped, while ids already buffered keep updating their balance.
        /// </summary>
        private const int MaxPointsPerSync = 250;
        private const string SyncPath = "/mod/sync";

        private readonly ManualLogSource _log;
        private Thread _worker;
        /// <summary>
        /// Written by Stop on the caller's thread and polled by the worker loop, hence volatile.
        /// </summary>
        private volatile bool _stopping;
        private bool _open;
        /// <summary>
        /// These flags are written by the worker and read by the game thread through the
        /// properties.
        /// </summary>
        private volatile bool _connected;
        private volatile bool _watched;

        /// <summary>
        /// Guards host, token, channel, open, catalog, points and outcomes, which both threads
        /// touch.
        /// </summary>
        private readonly object _gate = new object();
        private string _host = "";
        private string _token = "";
        private string _channel = "";
        private string _catalog = "";
        private readonly Dictionary<string, KeyValuePair<string, int>> _points =
            new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal);
        private readonly List<Outcome> _outcomes = new List<Outcome>();
        private readonly ConcurrentQueue<Purchase> _incoming = new ConcurrentQueue<Purchase>();

        /// <summary>
        /// Starts true so NeedsCatalog asks for a catalog before any reply arrives. Every
        /// successful reply then overwrites it with the backend's needCatalog value.
        /// </summary>
        private volatile bool _needCatalog = true;
        private volatile bool _needPoints = true;
        /// <summary>
        /// Touched only on the worker thread, by Complain and Absorb.
        /// </summary>
        private string _lastFailure = "";

        public OverlaySync(ManualLogSource log)
        {
            _log = log;
        }

        public bool IsConnected
        {
            get { return _connected; }
        }

        public bool NeedsCatalog
        {
            get { return _needCatalog; }
        }

        public bool NeedsPoints
        {
            get { return _needPoints; }
        }

        public bool IsWatched
        {
            get { return _watched; }
        }

        public void Start()
        {
            // Start does nothing while a worker exists. Stop nulls the field, so a later Start
            // creates a fresh thread.
            if (_worker != null)
            {
                return;
            }

            _stopping = false;
            _worker = new Thread(RunLoop)
            {
                Name = "AllfathersEye.Overlay",
                IsBackground = true
            };
            _worker.Start();
        }

        public void Stop()
        {
            _stopping = true;
            Thread worker = _worker;
            _worker = null;
            // Stop waits up to two seconds and then interrupts. An interrupt that lands in the
            // sleep or the check-in ends the loop through its ThreadInterruptedException catch.
            if (worker != null && worker.IsAlive && !worker.Join(TimeSpan.FromSeconds(2d)))
            {
                worker.Interrupt();
            }
        }

        public void Configure(string host, string token, string channel, bool open)
        {
            lock (_gate)
            {
                // Host compares case-insensitively, channel exactly. A change to only the token or
                // the open flag keeps the current flags and connection state.
                bool changed = !string.Equals(_host, host, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_channel, channel, StringComparison.Ordinal);
                _host = host ?? "";
                _token = token ?? "";
                _channel = channel ?? "";
                _open = open;
                if (changed)
                {
                    // A new backend or channel starts from nothing.
                    _needCatalog = true;
                    _needPoints = true;
                    _connected = false;
                    _watched = false;
                }
            }
        }

        public void SetCatalog(string catalogJson)
        {
            lock (_gate)
            {
                _catalog = catalogJson ?? "";
                // Clearing the flag locally stops the caller from rebuilding the catalog until a
                // later reply asks for it again.
                _needCatalog = false;
            }
        }

        public void NotePoints(string userId, string login, int balance)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return;
            }

            lock (_gate)
            {
                // Example: with 250 ids buffered, a 251st new id is ignored, but one of the 250
                // can still update its balance.
                if (_points.Count >= MaxPointsPerSync && !_points.ContainsKey(userId))
                {
                    return;
                }

                _points[userId] = new KeyValuePair<string, int>(login ?? "", balance);
                // A single noted balance clears _needPoints until the next reply sets it again.
                _needPoints = false;
            }
        }

        public void Report(string purchaseId, bool ok, string reason, int waitSeconds)
        {
            if (string.IsNullOrEmpty(purchaseId))
            {
                return;
            }

            lock (_gate)
            {
                // Outcomes are appended in order. A successful full check-in removes them from the
                // front by count, so the order has to be kept.
                _outcomes.Add(new Outcome
                {
                    Purchase = purchaseId,
                    Ok = ok,
                    Reason = reason ?? "",
                    Wait = waitSeconds
                });
            }
        }

        public bool TryDequeue(out Purchase purchase)
        {
            return _incoming.TryDequeue(out purchase);
        }

        public void Reset()
        {
            lock (_gate)
            {
                // Reset empties the buffers and the incoming queue but keeps host, token, channel
                // and _watched. The worker thread keeps running.
                _points.Clear();
                _outcomes.Clear();
                _catalog = "";
                _needCatalog = true;
                _needPoints = true;
                _connected = false;
            }

            Purchase dropped;
            while (_incoming.TryDequeue(out dropped))
            {
            }
        }

        private void RunLoop()
        {
            while (!_stopping)
            {
                // The idle delay is the default, so a check-in that throws still waits the longer
                // interval before retrying.
                int delay = IdleMs;
                try
                {
                    // The short interval applies only when a check-in was attempted and the latest
                    // known reply said the stream is watched. An unconfigured sync sleeps the idle
                    // interval.
                    delay = CheckIn() && _watched ? IntervalMs : IdleMs;
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged through Complain and the loop carries on.
                    Complain(ex.Message);
                }

                try
                {
                    Thread.Sleep(delay);
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
            }
        }

        private bool CheckIn()
        {
            string host;
            string token;
            string body;
            bool full;
            string sentCatalog;
            int sentOutcomes;
            List<KeyValuePair<string, KeyValuePair<string, int>>> sentPoints;
            lock (_gate)
            {
                host = _host;
                token = _token;
                // Returning false here means no request was made, which selects the idle delay.
                if (host.Length == 0 || token.Length == 0 || _channel.Length == 0)
                {
                    return false;
                }

                // Only a watched stream gets the full payload; what it
                // carried is handed over once, when the backend took it.
                full = _watched;
                // The body is built inside the lock, so it matches exactly the catalog, outcome
                // count and points snapshot taken just after.
                body = BuildBody(full);
                sentCatalog = _catalog;
                sentOutcomes = _outcomes.Count;
                // A copy of the sent points, so that entries updated while the request is in
                // flight can be told apart afterwards.
                sentPoints = new List<KeyValuePair<string, KeyValuePair<string, int>>>(_points);
            }

            // The request runs outside the lock, so game-thread calls like NotePoints and Report
            // never wait on network I/O.
            HttpsClient.Response response = HttpsClient.PostJson(
                host, SyncPath, body, TlsValidationMode.PinnedRoots, token);
            // On a failed answer every buffer is kept for the next attempt. Returning true lets
            // the last watched flag still choose the delay. A 401 adds a token hint to the logged
            // message.
            if (!response.IsSuccess)
            {
                _connected = false;
                Complain("the backend answered " + response.StatusCode.ToString()
                    + (response.StatusCode == 401 ? " - check the token on both sides" : ""));
                return true;
            }

            // Only a full body carried catalog, points and results, so only then is anything
            // removed.
            if (full)
            {
                lock (_gate)
                {
                    // What changed while the request was out goes with the next one.
                    foreach (KeyValuePair<string, KeyValuePair<string, int>> sent in sentPoints)
                    {
                        KeyValuePair<string, int> current;
                        // Example: user A was sent with balance 10. If A is still 10, the entry is
                        // removed. If it became 12 meanwhile, it stays and 12 goes out next time.
                        if (_points.TryGetValue(sent.Key, out current) && current.Equals(sent.Value))
                        {
                            _points.Remove(sent.Key);
                        }
                    }
                    // Outcomes reported during the request sit after index sentOutcomes and
                    // survive. Math.Min covers a Reset that shrank the list meanwhile.
                    _outcomes.RemoveRange(0, Math.Min(sentOutcomes, _outcomes.Count));
                    // The catalog is cleared only if SetCatalog did not replace it in flight. Once
                    // cleared, it is not re-sent until a new one is set.
                    if (string.Equals(_catalog, sentCatalog, StringComparison.Ordinal))
                    {
                        _catalog = "";
                    }
                }
            }

            // Runs after any successful check-in, full or light, so a light one can still switch
            // on watching.
            Absorb(response.Body);
            return true;
        }

        /// <summary>
        /// Must be called while holding _gate. A light body carries only the channel and the open
        /// flag.
        /// </summary>
        private string BuildBody(bool full)
        {
            StringBuilder json = new StringBuilder(256);
            json.Append("{\"channel\":\"").Append(Json.Escape(_channel)).Append('"');
            json.Append(",\"open\":").Append(_open ? "true" : "false");

            if (full && _catalog.Length > 0)
            {
                // Appended unescaped as a raw JSON value, so SetCatalog has to be given valid
                // JSON.
                json.Append(",\"catalog\":").Append(_catalog);
            }

            if (full && _points.Count > 0)
            {
                json.Append(",\"points\":[");
                bool first = true;
                foreach (KeyValuePair<string, KeyValuePair<string, int>> pair in _points)
                {
                    if (!first)
                    {
                        json.Append(',');
                    }

                    first = false;
                    json.Append("{\"id\":\"").Append(Json.Escape(pair.Key));
                    json.Append("\",\"login\":\"").Append(Json.Escape(pair.Value.Key));
                    json.Append("\",\"balance\":").Append(pair.Value.Value).Append('}');
                }
                json.Append(']');
            }

            if (full && _outcomes.Count > 0)
            {
                json.Append(",\"results\":[");
                for (int i = 0; i < _outcomes.Count; i++)
                {
                    if (i > 0)
                    {
                        json.Append(',');
                    }

                    Outcome outcome = _outcomes[i];
                    json.Append("{\"purchase\":\"").Append(Json.Escape(outcome.Purchase));
                    json.Append("\",\"ok\":").Append(outcome.Ok ? "true" : "false");
                    json.Append(",\"reason\":\"").Append(Json.Escape(outcome.Reason));
                    json.Append("\",\"wait\":").Append(outcome.Wait).Append('}');
                }
                json.Append(']');
            }

            json.Append('}');
            return json.ToString();
        }

        private void Absorb(string responseBody)
        {
            Dictionary<string, string> reply = Json.ParseObject(responseBody);
            // Each reply overwrites all three flags, and anything other than the exact text true
            // reads as false.
            _needCatalog = string.Equals(Json.Get(reply, "needCatalog"), "true", StringComparison.Ordinal);
            _needPoints = string.Equals(Json.Get(reply, "needPoints"), "true", StringComparison.Ordinal);
            _watched = string.Equals(Json.Get(reply, "watched"), "true", StringComparison.Ordinal);

            // Purchases without an id are skipped, while user and action are queued as read, even
            // if empty.
            List<Dictionary<string, string>> purchases = Json.ParseObjectArray(responseBody, "purchases");
            for (int i = 0; i < purchases.Count; i++)
            {
                string id = Json.Get(purchases[i], "id");
                if (id.Length == 0)
                {
                    continue;
                }

                _incoming.Enqueue(new Purchase
                {
                    Id = id,
                    User = Json.Get(purchases[i], "user"),
                    Action = Json.Get(purchases[i], "action")
                });
            }

            // These run only on the change from disconnected to connected, so "reached" is logged
            // once per reconnection. Clearing _lastFailure makes the next failure log even if its
            // message repeats the last one.
            if (!_connected)
            {
                _connected = true;
                _lastFailure = "";
                _log.LogInfo("Overlay backend reached.");
            }
        }

        // Logs a failure once until it changes.
        private void Complain(string detail)
        {
            // Identical consecutive messages are suppressed, so a backend that stays down logs
            // once rather than every few seconds.
            if (string.Equals(_lastFailure, detail, StringComparison.Ordinal))
            {
                return;
            }

            _lastFailure = detail;
            _log.LogWarning("Overlay sync failed: " + detail);
        }

        private struct Outcome
        {
            public string Purchase;
            public bool Ok;
            public string Reason;
            public int Wait;
        }

        public struct Purchase
        {
            public string Id;
            public string User;
            public string Action;
        }
    }
}
