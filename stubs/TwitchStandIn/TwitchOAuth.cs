// Stands in for Twitch's sign-in at id.twitch.tv: the device-code flow (/oauth2/device, /oauth2/token),
// refreshing (/oauth2/token, which rotates both tokens), /oauth2/validate and /oauth2/revoke. A device code is
// confirmed by the typed line "activate <code>", which is what the streamer does on twitch.tv/activate.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TwitchStandIn
{
    public sealed partial class TwitchServer
    {
        private readonly List<Grant> _grants = new List<Grant>();
        private readonly List<DeviceCode> _deviceCodes = new List<DeviceCode>();

        internal sealed class Grant
        {
            public string AccessToken;
            public string RefreshToken;
            public string Login;
            public string ClientId;
            public string Scopes;
            public DateTime ExpiresUtc;
        }

        private sealed class DeviceCode
        {
            public string Code;
            public string UserCode;
            public string ClientId;
            public string Scopes;
            public DateTime ExpiresUtc;
            public string ConfirmedBy = "";
            public string ConfirmedScopes;
        }

        /// <summary>The live grant for an access token, or null for an unknown, revoked or expired one.</summary>
        internal Grant GrantFor(string accessToken)
        {
            lock (_gate)
            {
                Grant grant = _grants.Find(g => g.AccessToken == accessToken);
                return grant != null && DateTime.UtcNow < grant.ExpiresUtc ? grant : null;
            }
        }

        internal static bool HasScope(Grant grant, string scope)
        {
            return Array.IndexOf(grant.Scopes.Split(' '), scope) >= 0;
        }

        private void RouteOAuth()
        {
            Https.Route(AuthHost, "POST", "/oauth2/device", StartDeviceFlow);
            Https.Route(AuthHost, "POST", "/oauth2/token", IssueToken);
            Https.Route(AuthHost, "GET", "/oauth2/validate", Validate);
            Https.Route(AuthHost, "POST", "/oauth2/revoke", Revoke);
        }

        private HttpsReply StartDeviceFlow(HttpsRequest request)
        {
            string clientId = request.Form("client_id");
            if (clientId.Length == 0) return HttpsReply.Error(400, "missing client id");

            DeviceCode code = new DeviceCode
            {
                Code = Random(40, "abcdefghijklmnopqrstuvwxyz0123456789"),
                UserCode = Random(8, "ABCDEFGHJKLMNPQRSTUVWXYZ"),
                ClientId = clientId,
                Scopes = request.Form("scopes"),
                ExpiresUtc = DateTime.UtcNow.AddMinutes(30)
            };
            lock (_gate) _deviceCodes.Add(code);
            return HttpsReply.Json(200, JsonText.Object(
                "device_code", JsonText.Quote(code.Code),
                "expires_in", "1800",
                "interval", PollIntervalSeconds.ToString(),
                "user_code", JsonText.Quote(code.UserCode),
                "verification_uri", JsonText.Quote("https://www.twitch.tv/activate?public=true&device-code=" + code.UserCode)));
        }

        // What the streamer does on twitch.tv/activate: confirms the code for their account.
        private string Activate(string userCode, string login, string scopes)
        {
            lock (_gate)
            {
                DeviceCode code = _deviceCodes.Find(d => string.Equals(d.UserCode, userCode, StringComparison.OrdinalIgnoreCase));
                if (code == null || DateTime.UtcNow >= code.ExpiresUtc) return "No such code waiting: " + userCode;
                if (code.ConfirmedBy.Length > 0) return "That code is already confirmed.";
                // Twitch only lets an existing account confirm a code; here any typed login
                // becomes an account on the spot.
                code.ConfirmedBy = AccountOf(login).Login;
                // Twitch grants the scopes the app asked for; here a scope list typed with
                // activate replaces them.
                code.ConfirmedScopes = scopes ?? code.Scopes;
                return code.ConfirmedBy + " allowed the app (" + code.ConfirmedScopes + ").";
            }
        }

        private HttpsReply IssueToken(HttpsRequest request)
        {
            string grantType = request.Form("grant_type");
            string clientId = request.Form("client_id");
            lock (_gate)
            {
                if (grantType == "urn:ietf:params:oauth:grant-type:device_code")
                {
                    DeviceCode code = _deviceCodes.Find(d => d.Code == request.Form("device_code") && d.ClientId == clientId);
                    if (code == null) return HttpsReply.Error(400, "invalid device code");
                    if (DateTime.UtcNow >= code.ExpiresUtc) return HttpsReply.Error(400, "expired_token");
                    if (code.ConfirmedBy.Length == 0) return HttpsReply.Error(400, "authorization_pending");
                    _deviceCodes.Remove(code);
                    return TokenReply(NewGrant(code.ConfirmedBy, clientId, code.ConfirmedScopes));
                }
                if (grantType == "refresh_token")
                {
                    Grant old = _grants.Find(g => g.RefreshToken == request.Form("refresh_token") && g.ClientId == clientId);
                    if (old == null) return HttpsReply.Error(400, "Invalid refresh token");
                    _grants.Remove(old);
                    return TokenReply(NewGrant(old.Login, clientId, old.Scopes));
                }
                return HttpsReply.Error(400, "Invalid grant type");
            }
        }

        private Grant NewGrant(string login, string clientId, string scopes)
        {
            Grant grant = new Grant
            {
                AccessToken = Random(30, "abcdefghijklmnopqrstuvwxyz0123456789"),
                RefreshToken = Random(50, "abcdefghijklmnopqrstuvwxyz0123456789"),
                Login = login,
                ClientId = clientId,
                Scopes = (scopes ?? "").Trim(),
                ExpiresUtc = DateTime.UtcNow + TokenLifetime
            };
            _grants.Add(grant);
            return grant;
        }

        private HttpsReply TokenReply(Grant grant)
        {
            return HttpsReply.Json(200, JsonText.Object(
                "access_token", JsonText.Quote(grant.AccessToken),
                "expires_in", SecondsLeft(grant),
                "refresh_token", JsonText.Quote(grant.RefreshToken),
                "scope", ScopeArray(grant),
                "token_type", JsonText.Quote("bearer")));
        }

        private HttpsReply Validate(HttpsRequest request)
        {
            Grant grant = GrantFor(request.Token());
            if (grant == null) return HttpsReply.Error(401, "invalid access token");
            return HttpsReply.Json(200, JsonText.Object(
                "client_id", JsonText.Quote(grant.ClientId),
                "login", JsonText.Quote(grant.Login),
                "scopes", ScopeArray(grant),
                "user_id", JsonText.Quote(AccountOf(grant.Login).Id),
                "expires_in", SecondsLeft(grant)));
        }

        // Revoking the access token ends the grant, refresh token included.
        private HttpsReply Revoke(HttpsRequest request)
        {
            lock (_gate)
            {
                string token = request.Form("token");
                Grant grant = _grants.Find(g => (g.AccessToken == token || g.RefreshToken == token) && g.ClientId == request.Form("client_id"));
                if (grant == null) return HttpsReply.Error(400, "Invalid token");
                _grants.Remove(grant);
                return HttpsReply.Json(200, "");
            }
        }

        // "expire": the account's access tokens run out now; their refresh tokens stay good.
        private string Expire(string login)
        {
            lock (_gate)
            {
                int count = 0;
                foreach (Grant grant in _grants)
                {
                    if (grant.Login != login.ToLowerInvariant()) continue;
                    grant.ExpiresUtc = DateTime.UtcNow;
                    count++;
                }
                return count + " token(s) of " + login + " expired.";
            }
        }

        // "revoke": the account takes the app's access away on twitch.tv (Connections).
        private string RevokeAll(string login)
        {
            lock (_gate)
            {
                int count = _grants.RemoveAll(g => g.Login == login.ToLowerInvariant());
                return count + " grant(s) of " + login + " revoked.";
            }
        }

        private static string SecondsLeft(Grant grant)
        {
            return Math.Max(0, (int)(grant.ExpiresUtc - DateTime.UtcNow).TotalSeconds).ToString();
        }

        private static string ScopeArray(Grant grant)
        {
            List<string> quoted = new List<string>();
            foreach (string scope in grant.Scopes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) quoted.Add(JsonText.Quote(scope));
            return JsonText.Array(quoted);
        }

        private static string Random(int length, string alphabet)
        {
            char[] chars = new char[length];
            for (int i = 0; i < length; i++) chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(chars);
        }
    }
}
