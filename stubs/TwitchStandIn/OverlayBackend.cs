// Stands in for the backend of the mod's Twitch extension, the overlay shop, at https://allfatherseye.example/mod/sync:
// it keeps the catalog and the balances the mod sends while the overlay is watched, answers watched/needCatalog/needPoints
// from what it holds, hands the mod the purchases viewers made in the overlay (typed here: "overlay buy <user id>
// <action>") and prints the results the mod reports back; "overlay down" has it answer 503 until "overlay up". Served by
// the HttpsServer beside it.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TwitchStandIn
{
    public sealed class OverlayBackend
    {
        public const string Host = "allfatherseye.example";

        // The key the mod signs its check-ins with (the plugin's YOUR_OVERLAY_CLIENT_ID); anything else is a 401.
        public const string Key = "YOUR_OVERLAY_CLIENT_ID";

        private readonly object _gate = new object();
        private readonly Action<string> _print;

        // Somebody has the overlay open on the stream.
        private bool _watched;

        // The backend is down: every check-in gets a 503.
        private bool _down;

        // The broadcaster's user id the mod checks in for; a new one starts from nothing.
        private string _channel = "";
        private bool _modOpen;
        private DateTime _lastSyncUtc = DateTime.MinValue;

        private readonly Dictionary<string, string> _prices = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _balances = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _queued = new List<string>();
        private int _sequence;

        public OverlayBackend(HttpsServer server, Action<string> print)
        {
            _print = print ?? delegate { };
            server.Route(Host, "POST", "/mod/sync", Sync);
        }

        /// <summary>"overlay open|close|buy &lt;user id&gt; &lt;action&gt;" or "overlay" for the state; false when the line is not ours.</summary>
        public bool HandleLine(string line)
        {
            string[] words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !string.Equals(words[0], "overlay", StringComparison.OrdinalIgnoreCase)) return false;

            string verb = words.Length > 1 ? words[1].ToLowerInvariant() : "";
            lock (_gate)
            {
                switch (verb)
                {
                    case "open":
                        _watched = true;
                        _print("overlay: a viewer opened the shop; the mod hears it on its next check-in.");
                        return true;
                    case "close":
                        _watched = false;
                        _print("overlay: nobody watches the shop any more.");
                        return true;
                    case "buy":
                        Buy(words);
                        return true;
                    case "down":
                    case "up":
                        _down = verb == "down";
                        _print(_down ? "overlay: the backend answers 503 until 'overlay up'." : "overlay: the backend answers again.");
                        return true;
                    default:
                        _print("overlay: " + (_watched ? "watched" : "not watched")
                            + " | channel " + (_channel.Length > 0 ? _channel : "(none yet)")
                            + " | mod " + (_lastSyncUtc == DateTime.MinValue ? "never checked in" : (_modOpen ? "in a world" : "not in a world")
                                + ", last check-in " + (int)(DateTime.UtcNow - _lastSyncUtc).TotalSeconds + "s ago")
                            + " | catalog " + _prices.Count + " action(s) | balances " + Describe(_balances)
                            + " | waiting purchases " + _queued.Count);
                        _print("overlay: overlay open | overlay close | overlay buy <user id> <action> | overlay down | overlay up");
                        return true;
                }
            }
        }

        private void Buy(string[] words)
        {
            if (words.Length < 4)
            {
                _print("overlay: overlay buy <user id> <action>");
                return;
            }
            if (!_watched)
            {
                _print("overlay: nobody has the shop open - 'overlay open' first.");
                return;
            }
            if (!_prices.ContainsKey(words[3]))
            {
                _print("overlay: '" + words[3] + "' is not in the catalog the mod sent (" + _prices.Count + " action(s)).");
                return;
            }
            string id = "p" + (++_sequence);
            _queued.Add(JsonText.Object("id", JsonText.Quote(id), "user", JsonText.Quote(words[2]), "action", JsonText.Quote(words[3])));
            _print("overlay: purchase " + id + " of " + words[3] + " by user " + words[2] + " waits for the mod.");
        }

        private HttpsReply Sync(HttpsRequest request)
        {
            if (request.Token() != Key)
            {
                return HttpsReply.Error(401, "unknown key");
            }

            JsonElement body;
            try
            {
                body = JsonDocument.Parse(request.Body).RootElement.Clone();
            }
            catch (JsonException)
            {
                return HttpsReply.Error(400, "not JSON");
            }

            lock (_gate)
            {
                if (_down) return HttpsReply.Error(503, "down");
                string channel = Text(body, "channel");
                if (channel != _channel)
                {
                    _channel = channel;
                    _prices.Clear();
                    _balances.Clear();
                    _queued.Clear();
                }
                _modOpen = body.TryGetProperty("open", out JsonElement open) && open.ValueKind == JsonValueKind.True;
                _lastSyncUtc = DateTime.UtcNow;

                JsonElement list;
                if (body.TryGetProperty("catalog", out list) && list.ValueKind == JsonValueKind.Array)
                {
                    _prices.Clear();
                    foreach (JsonElement action in list.EnumerateArray())
                    {
                        _prices[Text(action, "id")] = Text(action, "price");
                    }
                    _print("overlay: catalog received, " + _prices.Count + " action(s): " + Describe(_prices));
                }
                if (body.TryGetProperty("points", out list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement viewer in list.EnumerateArray())
                    {
                        _balances[Text(viewer, "id")] = Text(viewer, "login") + "=" + Text(viewer, "balance");
                    }
                    _print("overlay: balances received: " + Describe(_balances));
                }
                if (body.TryGetProperty("results", out list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement result in list.EnumerateArray())
                    {
                        bool ok = result.TryGetProperty("ok", out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
                        string wait = Text(result, "wait");
                        _print("overlay: purchase " + Text(result, "purchase") + (ok ? " done" : " refused: " + Text(result, "reason"))
                            + (wait.Length > 0 && wait != "0" ? ", wait " + wait + "s" : ""));
                    }
                }

                // Purchases go to a mod that is in a world to carry them out, once each.
                string purchases = "[]";
                if (_modOpen && _queued.Count > 0)
                {
                    purchases = JsonText.Array(_queued);
                    _queued.Clear();
                }
                return HttpsReply.Json(200, JsonText.Object(
                    "watched", _watched ? "true" : "false",
                    "needCatalog", _watched && _prices.Count == 0 ? "true" : "false",
                    "needPoints", _watched && _balances.Count == 0 ? "true" : "false",
                    "purchases", purchases));
            }
        }

        private static string Text(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out value)) return "";
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }

        private static string Describe(Dictionary<string, string> values)
        {
            if (values.Count == 0) return "none";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> pair in values) parts.Add(pair.Key + " " + pair.Value);
            return string.Join(", ", parts);
        }
    }
}
