/*
 * Keeps a Twitch login alive on one background thread and shows its status to other threads
 * through lock-guarded properties. Public calls only queue commands; RunLoop drains them in order,
 * runs the device-code flow or a disconnect, then checks the stored token on every pass. Each
 * successful step goes through PersistAndPublish or ValidateTokens, which save the tokens, mark
 * the state Connected and raise a flag that ConsumeCredentialsChanged reports once. A failed
 * refresh or a disconnect goes through ForgetTokens, which deletes the stored login. Start has to
 * run before any queued command is acted on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace AllfathersEye.Twitch
{
    // Authorises the mod against Twitch with the device-code flow. No client secret is sent:
    // the player opens twitch.tv/activate, confirms the code, and Twitch hands over an
    // access token and a refresh token.
    public sealed class TwitchAuth
    {
        /// <summary>
        /// Every device, token, validate and revoke request goes to this host.
        /// </summary>
        private const string AuthHost = "id.twitch.tv";

        // The scopes requested during the device flow.
        public const string Scopes = "chat:read chat:edit "
            + "moderator:read:chatters moderator:read:followers channel:read:redemptions";

        // Optional scopes that callers can test for with HasScope.
        public const string ChattersScope = "moderator:read:chatters";
        /// <summary>
        /// These match entries in Scopes, so HasScope can tell whether the player actually granted
        /// them.
        /// </summary>
        public const string FollowersScope = "moderator:read:followers";

        // Re-check a stored token once an hour even without an error, so a revoked token does not
        // linger as "connected", and refresh early enough that chat never stalls on an expired one.
        private static readonly TimeSpan ValidateInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// A token is refreshed once the current time reaches ExpiresUtc minus this lead. For
        /// example, a token with ExpiresUtc at 13:00 is refreshed on the first loop pass at or
        /// after 12:45.
        /// </summary>
        private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(15);

        /// <summary>
        /// A null client id becomes an empty string, so the form encoding below always gets a
        /// string.
        /// </summary>
        private readonly string _clientId;
        private readonly TlsValidationMode _tls;
        private readonly Action<ChatLogLevel, string> _log;

        /// <summary>
        /// This is the only thread that talks to Twitch. It is set by Start and set back to null by
        /// Stop, so Start can run again after a Stop.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// This is volatile because Stop writes it from another thread while RunLoop, PollForToken
        /// and Sleep read it on the worker.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// This is null when there is no login. ValidateTokens updates the object's fields in
        /// place, and every swap of the reference happens under _gate.
        /// </summary>
        private StoredTokens _tokens;
        private AuthState _state;
        /// <summary>
        /// This is set whenever the published token or login changes. ConsumeCredentialsChanged
        /// clears it, so each change is reported once.
        /// </summary>
        private bool _credentialsChanged;

        /// <summary>
        /// Commands are queued so that callers never block on network calls; only the worker
        /// dequeues them.
        /// </summary>
        private readonly ConcurrentQueue<Command> _commands = new ConcurrentQueue<Command>();
        /// <summary>
        /// This guards every field below it as well as _state, _tokens and _credentialsChanged.
        /// </summary>
        private readonly object _gate = new object();
        private string _statusDetail = "";
        private string _userCode = "";
        private string _verificationUri = "";
        private DateTime _deviceCodeExpiresUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue means "validate on the next pass". Failed checks push this 5 minutes ahead, and
        /// a successful check pushes it ValidateInterval ahead.
        /// </summary>
        private DateTime _nextValidateUtc = DateTime.MinValue;

        public TwitchAuth(string clientId, TlsValidationMode tls, Action<ChatLogLevel, string> log)
        {
            _clientId = clientId ?? "";
            _tls = tls;
            // A null log callback is replaced with a no-op, so _log can be called without a null
            // check.
            _log = log ?? delegate { };
        }

        public AuthState State { get { lock (_gate) return _state; } }
        public string StatusDetail { get { lock (_gate) return _statusDetail; } }
        public string UserCode { get { lock (_gate) return _userCode; } }
        public string VerificationUri { get { lock (_gate) return _verificationUri; } }
        public string Login { get { lock (_gate) return _tokens != null ? _tokens.Login : ""; } }
        /// <summary>
        /// Unlike State, this also requires a token, so it is false during the brief moments when
        /// the state says Connected but no token is stored.
        /// </summary>
        public bool IsConnected { get { lock (_gate) return _state == AuthState.Connected && _tokens != null && _tokens.HasTokens; } }

        /// <summary>Numeric ID of the authorised account. Empty for tokens saved before the ID
        /// was captured.</summary>
        public string UserId { get { lock (_gate) return _tokens != null ? _tokens.UserId : ""; } }

        public string GrantedScopes { get { lock (_gate) return _tokens != null ? _tokens.Scopes : ""; } }

        /// <summary>
        /// An empty or null scope counts as granted. The granted list is split on spaces and commas
        /// and compared without regard to case, so "chat:read,Moderator:Read:Chatters" satisfies
        /// HasScope("moderator:read:chatters").
        /// </summary>
        public bool HasScope(string scope)
        {
            if (string.IsNullOrEmpty(scope)) return true;
            string granted;
            // The scope string is copied under the lock so the split runs without holding it.
            lock (_gate)
            {
                if (_tokens == null) return false;
                granted = _tokens.Scopes ?? "";
            }
            foreach (string part in granted.Split(new[] { ' ', ',' }))
            {
                if (string.Equals(part.Trim(), scope, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>The token for the IRC PASS line; empty if there is no live login.</summary>
        public string GetAccessTokenForChat()
        {
            // While a new device code is pending the state is WaitingForUser, so this returns an
            // empty string even if an older token exists.
            lock (_gate)
                return _state == AuthState.Connected && _tokens != null ? _tokens.AccessToken : "";
        }

        public string GetAccessTokenForApi()
        {
            // The same rule as the chat token applies: a token is returned only in the Connected
            // state.
            lock (_gate)
                return _state == AuthState.Connected && _tokens != null ? _tokens.AccessToken : "";
        }

        public bool ConsumeCredentialsChanged()
        {
            lock (_gate)
            {
                // Reading and clearing happen under one lock, so two callers cannot both see the
                // same change.
                if (!_credentialsChanged) return false;
                _credentialsChanged = false;
                return true;
            }
        }

        public void Start()
        {
            // A second Start while the worker runs does nothing and does not reload the store.
            if (_worker != null) return;
            StoredTokens stored = TokenStore.Load();
            lock (_gate)
            {
                _tokens = stored;
                if (stored != null && stored.HasTokens)
                {
                    // A saved token is trusted at once so chat can start. _nextValidateUtc is
                    // MinValue, so the first MaintainTokens pass checks it with Twitch right away.
                    _state = AuthState.Connected;
                    _statusDetail = "Checking the saved login... / Prüfe die gespeicherte Anmeldung...";
                    _nextValidateUtc = DateTime.MinValue;
                    _credentialsChanged = true;
                }
                else
                {
                    _state = AuthState.NotConnected;
                    _statusDetail = "";
                }
            }
            _stopping = false;
            // The thread is a background thread, so it does not keep the process alive if Stop is
            // never called.
            _worker = new Thread(RunLoop) { Name = "AllfathersEye.Auth", IsBackground = true };
            _worker.Start();
        }

        public void Stop()
        {
            _stopping = true;
            Thread worker = _worker;
            _worker = null;
            // The worker gets two seconds to notice _stopping. After that it is interrupted, which
            // ends Sleep and the catch in RunLoop.
            if (worker != null && worker.IsAlive && !worker.Join(TimeSpan.FromSeconds(2)))
            {
                worker.Interrupt();
            }
        }

        public void BeginConnect() { _commands.Enqueue(Command.Connect); }
        public void Disconnect() { _commands.Enqueue(Command.Disconnect); }
        public void CancelPending() { _commands.Enqueue(Command.Cancel); }

        private void RunLoop()
        {
            // Each pass handles every queued command first, then token upkeep, then sleeps one
            // second.
            while (!_stopping)
            {
                try
                {
                    Command command;
                    while (_commands.TryDequeue(out command))
                    {
                        // RunDeviceFlow blocks this loop until polling ends, so a Disconnect
                        // queued meanwhile runs only after that.
                        if (command == Command.Connect) RunDeviceFlow();
                        else if (command == Command.Disconnect) RunDisconnect();
                        else if (command == Command.Cancel) ClearPending("Cancelled. / Abgebrochen.");
                    }
                    MaintainTokens();
                }
                catch (ThreadInterruptedException) { break; }
                catch (Exception ex)
                {
                    // Any other failure marks the state Failed but keeps the loop running, so
                    // later commands are still served.
                    SetStatus(AuthState.Failed, Describe(ex));
                }
                // Sleep returns false on stop or interrupt, which ends the thread.
                if (!Sleep(TimeSpan.FromSeconds(1))) return;
            }
        }

        // ------------------------------------------------------------------
        // Token lifecycle: validate now and then, refresh shortly before expiry
        // ------------------------------------------------------------------

        private void MaintainTokens()
        {
            StoredTokens tokens;
            AuthState state;
            DateTime next;
            lock (_gate)
            {
                tokens = _tokens;
                state = _state;
                next = _nextValidateUtc;
            }
            // Nothing is maintained while not connected or while a device code is pending.
            if (state != AuthState.Connected || tokens == null || !tokens.HasTokens) return;

            DateTime now = DateTime.UtcNow;
            // An ExpiresInSeconds of 0 means no known lifetime, so the token is never refreshed
            // early and is only validated.
            if (tokens.ExpiresInSeconds > 0 && now >= tokens.ExpiresUtc - RefreshLeadTime)
            {
                // The refresh ends with its own validation, so no separate check is needed in the
                // same pass.
                RefreshTokens(tokens);
                return;
            }
            if (now < next) return;

            ValidateTokens(tokens);
        }

        // ------------------------------------------------------------------
        // Steps
        // ------------------------------------------------------------------

        private void RunDeviceFlow()
        {
            SetStatus(AuthState.Requesting, "Contacting Twitch... / Kontaktiere Twitch...");

            // The same form fields, client id and scopes, are sent again on each poll below.
            string form = "client_id=" + HttpsClient.FormEncode(_clientId)
                        + "&scopes=" + HttpsClient.FormEncode(Scopes);
            HttpsClient.Response response = HttpsClient.PostForm(AuthHost, "/oauth2/device", form, _tls);
            Dictionary<string, string> json = Json.ParseObject(response.Body);
            if (!response.IsSuccess || json == null)
            {
                SetStatus(AuthState.Failed, "Twitch refused the request (" + response.StatusCode
                    + "). / Twitch hat die Anfrage abgelehnt (" + response.StatusCode + ").");
                return;
            }

            string deviceCode = Json.Get(json, "device_code");
            string userCode = Json.Get(json, "user_code");
            string verificationUri = Json.Get(json, "verification_uri");
            // The poll interval has a floor of 1 second and defaults to 5; a reply of 0 gives 1.
            int interval = Math.Max(1, Json.GetInt(json, "interval", 5));
            // The code lifetime has a floor of 60 seconds and defaults to 1800.
            int expiresIn = Math.Max(60, Json.GetInt(json, "expires_in", 1800));

            if (deviceCode.Length == 0 || userCode.Length == 0)
            {
                SetStatus(AuthState.Failed, "Twitch sent an unexpected reply. / Twitch hat unerwartet geantwortet.");
                return;
            }

            lock (_gate)
            {
                _userCode = userCode;
                // If Twitch sends no verification URI, the public activation page is shown
                // instead.
                _verificationUri = verificationUri.Length > 0 ? verificationUri : "https://www.twitch.tv/activate";
                _deviceCodeExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn);
                _state = AuthState.WaitingForUser;
                _statusDetail = "Waiting for confirmation... / Warte auf Bestätigung...";
            }
            // Only the F1 window shows the user code; the log line leaves it out.
            _log(ChatLogLevel.Info, "Twitch authorisation started; the code is shown in the F1 window only.");

            PollForToken(deviceCode, interval);
        }

        private void PollForToken(string deviceCode, int intervalSeconds)
        {
            while (!_stopping)
            {
                DateTime deadline;
                AuthState state;
                lock (_gate)
                {
                    deadline = _deviceCodeExpiresUtc;
                    state = _state;
                }
                // If a ClearPending call or a success has already moved the state on, polling
                // stops.
                if (state != AuthState.WaitingForUser) return;

                if (DateTime.UtcNow >= deadline)
                {
                    ClearPending("The code expired. Please try again. / Der Code ist abgelaufen. Bitte erneut versuchen.");
                    return;
                }

                // The wait comes before the request, so the first poll happens one interval after
                // the code is issued.
                if (!Sleep(TimeSpan.FromSeconds(intervalSeconds))) return;

                Command pending;
                // TryPeek leaves the Cancel in the queue, so RunLoop dequeues it and clears the
                // pending state.
                if (_commands.TryPeek(out pending) && pending == Command.Cancel) return;

                string form = "client_id=" + HttpsClient.FormEncode(_clientId)
                            + "&scopes=" + HttpsClient.FormEncode(Scopes)
                            + "&device_code=" + HttpsClient.FormEncode(deviceCode)
                            + "&grant_type=urn:ietf:params:oauth:grant-type:device_code";
                HttpsClient.Response response;
                try
                {
                    response = HttpsClient.PostForm(AuthHost, "/oauth2/token", form, _tls);
                }
                catch (Exception ex)
                {
                    _log(ChatLogLevel.Debug, "Token poll failed, retrying: " + Describe(ex));
                    // A network error is retried on the next round until the code's deadline
                    // passes.
                    continue;
                }

                Dictionary<string, string> json = Json.ParseObject(response.Body);
                if (response.IsSuccess && json != null)
                {
                    AdoptTokens(json, "");
                    return;
                }

                string error = Json.Get(json, "message");
                if (error.IndexOf("authorization_pending", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // When the message names authorization_pending, the loop waits another
                    // interval and asks again.
                    continue; // the player has not confirmed yet
                }
                if (error.IndexOf("slow_down", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Each slow_down adds 2 seconds to the interval, so 5 seconds becomes 7, then
                    // 9.
                    intervalSeconds += 2;
                    continue;
                }

                // Any other refusal ends the flow. ClearPending returns to Connected if an older
                // login is still held.
                ClearPending(error.Length > 0
                    ? "Twitch refused: " + error + " / Twitch hat abgelehnt: " + error
                    : "Authorisation failed. / Anmeldung fehlgeschlagen.");
                return;
            }
        }

        /// <summary>
        /// knownLogin is empty from the device flow. The ValidateTokens call that follows fills in
        /// the login from Twitch's reply.
        /// </summary>
        private void AdoptTokens(Dictionary<string, string> json, string knownLogin)
        {
            StoredTokens tokens = new StoredTokens
            {
                AccessToken = Json.Get(json, "access_token"),
                RefreshToken = Json.Get(json, "refresh_token"),
                Scopes = Json.Get(json, "scope"),
                ExpiresInSeconds = Json.GetInt(json, "expires_in", 0),
                ObtainedUtc = DateTime.UtcNow,
                Login = knownLogin ?? ""
            };
            if (!tokens.HasTokens)
            {
                ClearPending("Twitch sent no usable token. / Twitch hat kein brauchbares Token geliefert.");
                return;
            }

            // Persist and go live at once, then fill in the login name reported by Twitch.
            PersistAndPublish(tokens);
            // Validation supplies the login, user id and the scopes Twitch reports.
            ValidateTokens(tokens);
        }

        // Asks Twitch whether the token is still good and, while here, who it belongs to.
        private void ValidateTokens(StoredTokens tokens)
        {
            HttpsClient.Response response;
            try
            {
                response = HttpsClient.Get(AuthHost, "/oauth2/validate", _tls, tokens.AccessToken);
            }
            catch (Exception ex)
            {
                _log(ChatLogLevel.Debug, "Token validation could not run: " + Describe(ex));
                // If the check cannot reach Twitch, the token stays in use and the check is
                // retried in 5 minutes.
                lock (_gate) _nextValidateUtc = DateTime.UtcNow.AddMinutes(5);
                return;
            }

            if (response.StatusCode == 401)
            {
                // A 401 means the access token is dead, so the refresh token is tried. If that
                // fails, RefreshTokens forgets the login.
                RefreshTokens(tokens);
                return;
            }
            if (!response.IsSuccess)
            {
                lock (_gate) _nextValidateUtc = DateTime.UtcNow.AddMinutes(5);
                return;
            }

            Dictionary<string, string> json = Json.ParseObject(response.Body);
            string login = Json.Get(json, "login");
            string userId = Json.Get(json, "user_id");
            string grantedScopes = Json.Get(json, "scopes");
            // Twitch's expires_in here is the remaining lifetime. Together with ObtainedUtc = now
            // below it restates the expiry from this moment; for example, 3000 seconds left now
            // gives ExpiresInSeconds 3000.
            int expiresIn = Json.GetInt(json, "expires_in", tokens.ExpiresInSeconds);

            // These compare the reply with the stored values. Empty reply fields never overwrite
            // stored ones.
            bool loginChanged = login.Length > 0 && !string.Equals(login, tokens.Login, StringComparison.Ordinal);
            bool idChanged = userId.Length > 0 && !string.Equals(userId, tokens.UserId, StringComparison.Ordinal);
            bool scopesChanged = grantedScopes.Length > 0
                && !string.Equals(grantedScopes, tokens.Scopes, StringComparison.Ordinal);
            tokens.Login = login.Length > 0 ? login : tokens.Login;
            tokens.UserId = userId.Length > 0 ? userId : tokens.UserId;
            tokens.Scopes = grantedScopes.Length > 0 ? grantedScopes : tokens.Scopes;
            tokens.ExpiresInSeconds = expiresIn;
            tokens.ObtainedUtc = DateTime.UtcNow;
            // The store is written only when the login, the id or the scopes changed. An updated
            // lifetime alone stays in memory.
            if (loginChanged || idChanged || scopesChanged)
            {
                try { TokenStore.Save(tokens); }
                catch (Exception ex) { _log(ChatLogLevel.Warning, "Could not save the Twitch account details: " + Describe(ex)); }
            }

            lock (_gate)
            {
                _tokens = tokens;
                _state = AuthState.Connected;
                _statusDetail = "Connected as " + tokens.Login + " / Verbunden als " + tokens.Login;
                _userCode = "";
                _verificationUri = "";
                // This publishes the validated token and schedules the next check one hour ahead.
                _nextValidateUtc = DateTime.UtcNow.Add(ValidateInterval);
                _credentialsChanged = true;
            }
        }

        private void RefreshTokens(StoredTokens tokens)
        {
            string form = "client_id=" + HttpsClient.FormEncode(_clientId)
                        + "&grant_type=refresh_token&refresh_token="
                        + HttpsClient.FormEncode(tokens.RefreshToken);
            HttpsClient.Response response;
            try
            {
                response = HttpsClient.PostForm(AuthHost, "/oauth2/token", form, _tls);
            }
            catch (Exception ex)
            {
                _log(ChatLogLevel.Debug, "Token refresh could not run: " + Describe(ex));
                // If the network fails, the current token is kept and the next check is pushed
                // back 5 minutes.
                lock (_gate) _nextValidateUtc = DateTime.UtcNow.AddMinutes(5);
                return;
            }

            Dictionary<string, string> json = Json.ParseObject(response.Body);
            if (!response.IsSuccess || json == null || Json.Get(json, "access_token").Length == 0)
            {
                // The refresh token is no longer good (revoked, or unused past its lifetime). The
                // stored login has to be dropped, otherwise the mod would sit forever trying to
                // refresh a dead token while the window still says "Connected".
                ForgetTokens("Twitch sign-in expired, please connect again. / Twitch-Anmeldung abgelaufen, bitte erneut verbinden.");
                return;
            }

            // UserId is not copied into the new tokens; ValidateTokens fills it in when its reply
            // carries user_id.
            StoredTokens refreshed = new StoredTokens
            {
                AccessToken = Json.Get(json, "access_token"),
                RefreshToken = Json.Get(json, "refresh_token"),
                Scopes = Json.Get(json, "scope"),
                ExpiresInSeconds = Json.GetInt(json, "expires_in", 0),
                ObtainedUtc = DateTime.UtcNow,
                Login = tokens.Login
            };
            // The refreshed token is saved and published before it is validated.
            PersistAndPublish(refreshed);
            ValidateTokens(refreshed);
        }

        private void PersistAndPublish(StoredTokens tokens)
        {
            // If saving fails, the token is still used for this session; only the next start loses
            // it.
            try { TokenStore.Save(tokens); }
            catch (Exception ex) { _log(ChatLogLevel.Error, "Could not save the Twitch tokens, you will have to connect again next start: " + Describe(ex)); }

            lock (_gate)
            {
                _tokens = tokens;
                _state = AuthState.Connected;
                _userCode = "";
                _verificationUri = "";
                // Right after the device flow the login is still unknown, so the status reads just
                // "Connected." until validation names the account.
                _statusDetail = tokens.Login.Length > 0
                    ? "Connected as " + tokens.Login + " / Verbunden als " + tokens.Login
                    : "Connected. / Verbunden.";
                _credentialsChanged = true;
            }
        }

        private void RunDisconnect()
        {
            StoredTokens tokens;
            lock (_gate) tokens = _tokens;

            // Revocation is attempted only when an access token exists. Its response is ignored,
            // and ForgetTokens runs whether revocation succeeds or throws.
            if (tokens != null && tokens.AccessToken.Length > 0)
            {
                try
                {
                    string form = "client_id=" + HttpsClient.FormEncode(_clientId)
                                + "&token=" + HttpsClient.FormEncode(tokens.AccessToken);
                    HttpsClient.PostForm(AuthHost, "/oauth2/revoke", form, _tls);
                }
                catch (Exception ex)
                {
                    _log(ChatLogLevel.Debug, "Could not revoke the token at Twitch: " + Describe(ex));
                }
            }
            ForgetTokens("Disconnected. / Getrennt.");
        }

        private void ForgetTokens(string detail)
        {
            // The saved login is deleted before the in-memory state is cleared.
            TokenStore.Delete();
            lock (_gate)
            {
                _tokens = null;
                _state = AuthState.NotConnected;
                _statusDetail = detail;
                _userCode = "";
                _verificationUri = "";
                _nextValidateUtc = DateTime.MinValue;
                // Raising the flag lets the chat side notice that its token is gone.
                _credentialsChanged = true;
            }
        }

        private void ClearPending(string detail)
        {
            lock (_gate)
            {
                _userCode = "";
                _verificationUri = "";
                _deviceCodeExpiresUtc = DateTime.MinValue;
                // A cancelled or failed new login keeps an existing session rather than dropping
                // it.
                _state = _tokens != null && _tokens.HasTokens ? AuthState.Connected : AuthState.NotConnected;
                _statusDetail = detail;
            }
        }

        /// <summary>
        /// Only the state and the detail text change; a user code or token already held stays as it
        /// is.
        /// </summary>
        private void SetStatus(AuthState state, string detail)
        {
            lock (_gate)
            {
                _state = state;
                _statusDetail = detail;
            }
        }

        private bool Sleep(TimeSpan duration)
        {
            // The wait is split into 100 ms slices so that a stop is noticed quickly. One second
            // gives 10 slices, and any duration under 100 ms still sleeps one slice.
            int slices = Math.Max(1, (int)(duration.TotalMilliseconds / 100));
            for (int i = 0; i < slices; i++)
            {
                if (_stopping) return false;
                try { Thread.Sleep(100); }
                catch (ThreadInterruptedException) { return false; }
            }
            // A stop that arrives during the last slice still reports false.
            return !_stopping;
        }

        private static string Describe(Exception ex) { return ex.GetType().Name + ": " + ex.Message; }

        private enum Command { Connect, Disconnect, Cancel }
    }
}
