// Stand-in for TelraLin's OAuth sign-in: the authorize endpoint (approves the seed's first user
// without a page), the token endpoint (authorization code with PKCE S256, refresh tokens that
// rotate) and the HS256 JWT access tokens the API accepts as bearer tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TelraLin.Stubs.TelraLinServer
{
    internal sealed class OAuth
    {
        public const string ClientId = "telralin-outlook-addin";
        public const string RedirectUri = "http://127.0.0.1:47819/oauth/callback/";
        public const int AccessTokenSeconds = 3600;
        private static readonly string[] KnownScopes = { "api", "offline_access" };
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

        private sealed class Grant
        {
            public long UserId;
            public string UserName;
            public string Scope;
            public string RedirectUri;
            public string Challenge;
            public DateTime Expires;
        }

        private readonly byte[] _key = RandomBytes(32);
        private readonly string _issuer;
        private readonly Dictionary<string, Grant> _codes = new Dictionary<string, Grant>(StringComparer.Ordinal);
        private readonly Dictionary<string, Grant> _refreshTokens = new Dictionary<string, Grant>(StringComparer.Ordinal);
        private readonly HashSet<string> _liveAccessTokens = new HashSet<string>(StringComparer.Ordinal);
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public OAuth(string issuer)
        {
            _issuer = issuer;
        }

        public void ExpireAccessTokens() => _liveAccessTokens.Clear();

        public void RevokeRefreshTokens() => _refreshTokens.Clear();

        // ---------------------------------------------------------------- authorize

        /// <summary>
        /// GET oauth/authorize. Returns the redirect target, or null with <paramref name="error"/> set when
        /// the client or redirect URI is wrong (then nothing may be sent to that URI).
        /// </summary>
        public string Authorize(IDictionary<string, string> q, DataStore store, out string error)
        {
            error = null;
            string clientId = Get(q, "client_id");
            string redirect = Get(q, "redirect_uri");
            if (clientId != ClientId)
            {
                error = "Unknown client_id '" + clientId + "'.";
                return null;
            }
            if (!IsRegisteredRedirect(redirect))
            {
                error = "redirect_uri '" + redirect + "' is not registered for " + ClientId + ".";
                return null;
            }

            string state = Get(q, "state");
            if (Get(q, "response_type") != "code")
            {
                return WithQuery(redirect, "error", "unsupported_response_type", "error_description", "Only response_type=code is supported.", "state", state);
            }
            string challenge = Get(q, "code_challenge");
            if (string.IsNullOrEmpty(challenge) || Get(q, "code_challenge_method") != "S256")
            {
                return WithQuery(redirect, "error", "invalid_request", "error_description", "PKCE with code_challenge_method=S256 is required.", "state", state);
            }
            string[] scopes = (Get(q, "scope") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string unknown = scopes.FirstOrDefault(s => !KnownScopes.Contains(s));
            if (unknown != null)
            {
                return WithQuery(redirect, "error", "invalid_scope", "error_description", "Unknown scope '" + unknown + "'.", "state", state);
            }

            // The sign-in page is skipped: the seed's first user approves at once.
            Dictionary<string, string> user = store.Object("User")?.Records.FirstOrDefault(r => !DataStore.IsDeleted(store.Object("User"), r));
            if (user == null)
            {
                return WithQuery(redirect, "error", "access_denied", "error_description", "The data has no User record.", "state", state);
            }

            string code = Base64Url(RandomBytes(32));
            _codes[code] = new Grant
            {
                UserId = DataStore.RecordId(user),
                UserName = UserName(user),
                Scope = scopes.Length == 0 ? "api" : string.Join(" ", scopes.Distinct()),
                RedirectUri = redirect,
                Challenge = challenge,
                Expires = DateTime.UtcNow + CodeLifetime,
            };
            return WithQuery(redirect, "code", code, "state", state);
        }

        private static string UserName(IDictionary<string, string> user)
        {
            string name;
            if (user.TryGetValue("username", out name) && !string.IsNullOrEmpty(name)) { return name; }
            if (user.TryGetValue("Name", out name) && !string.IsNullOrEmpty(name)) { return name; }
            return DataStore.RecordId(user).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The registered URI; on the loopback address any port is accepted (RFC 8252 7.3).</summary>
        private static bool IsRegisteredRedirect(string redirect)
        {
            Uri given, registered = new Uri(RedirectUri);
            if (string.IsNullOrEmpty(redirect) || !Uri.TryCreate(redirect, UriKind.Absolute, out given)) { return false; }
            return given.Scheme == registered.Scheme
                   && given.Host == registered.Host
                   && given.AbsolutePath == registered.AbsolutePath
                   && string.IsNullOrEmpty(given.Query)
                   && string.IsNullOrEmpty(given.Fragment);
        }

        private static string WithQuery(string uri, params string[] pairs)
        {
            var sb = new StringBuilder(uri);
            char sep = uri.Contains("?") ? '&' : '?';
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i + 1] == null) { continue; }
                sb.Append(sep).Append(pairs[i]).Append('=').Append(Uri.EscapeDataString(pairs[i + 1]));
                sep = '&';
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- token

        /// <summary>POST oauth/token: returns the HTTP status and the JSON body.</summary>
        public int Token(IDictionary<string, string> form, out string json)
        {
            Grant grant;
            string grantType = Get(form, "grant_type");
            if (Get(form, "client_id") != ClientId)
            {
                json = Error("invalid_client", "Unknown client_id.");
                return 400;
            }

            if (grantType == "authorization_code")
            {
                string code = Get(form, "code") ?? "";
                if (!_codes.TryGetValue(code, out grant))
                {
                    json = Error("invalid_grant", "The authorization code is unknown or was already used.");
                    return 400;
                }
                _codes.Remove(code);
                if (grant.Expires < DateTime.UtcNow)
                {
                    json = Error("invalid_grant", "The authorization code has expired.");
                    return 400;
                }
                if (Get(form, "redirect_uri") != grant.RedirectUri)
                {
                    json = Error("invalid_grant", "redirect_uri does not match the authorization request.");
                    return 400;
                }
                string verifier = Get(form, "code_verifier") ?? "";
                if (verifier.Length < 43 || verifier.Length > 128 || verifier.Any(c => !(char.IsLetterOrDigit(c) && c < 128) && "-._~".IndexOf(c) < 0))
                {
                    json = Error("invalid_grant", "code_verifier must be 43 to 128 unreserved characters.");
                    return 400;
                }
                string computed;
                using (var sha = SHA256.Create()) { computed = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))); }
                if (computed != grant.Challenge)
                {
                    json = Error("invalid_grant", "code_verifier does not match the code_challenge.");
                    return 400;
                }
            }
            else if (grantType == "refresh_token")
            {
                string token = Get(form, "refresh_token") ?? "";
                if (!_refreshTokens.TryGetValue(token, out grant) || grant.Expires < DateTime.UtcNow)
                {
                    json = Error("invalid_grant", "The refresh token is unknown, expired or was already used.");
                    return 400;
                }
                // Rotation: a refresh token is good for one use.
                _refreshTokens.Remove(token);
            }
            else
            {
                json = Error("unsupported_grant_type", "Use authorization_code or refresh_token.");
                return 400;
            }

            var answer = new Dictionary<string, object>
            {
                { "access_token", IssueAccessToken(grant) },
                { "token_type", "Bearer" },
                { "expires_in", AccessTokenSeconds },
                { "scope", grant.Scope },
            };
            if (grant.Scope.Split(' ').Contains("offline_access"))
            {
                string refresh = Base64Url(RandomBytes(32));
                _refreshTokens[refresh] = new Grant
                {
                    UserId = grant.UserId, UserName = grant.UserName, Scope = grant.Scope,
                    Expires = DateTime.UtcNow + RefreshLifetime,
                };
                answer["refresh_token"] = refresh;
            }
            json = _json.Serialize(answer);
            return 200;
        }

        private string Error(string error, string description) =>
            _json.Serialize(new Dictionary<string, object> { { "error", error }, { "error_description", description } });

        private string IssueAccessToken(Grant grant)
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string jti = Base64Url(RandomBytes(16));
            string header = Base64Url(Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object> { { "alg", "HS256" }, { "typ", "JWT" } })));
            string payload = Base64Url(Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object>
            {
                { "iss", _issuer },
                { "aud", ClientId },
                { "sub", grant.UserName },
                { "cs_user_id", grant.UserId.ToString(CultureInfo.InvariantCulture) },
                { "scope", grant.Scope },
                { "iat", now },
                { "exp", now + AccessTokenSeconds },
                { "jti", jti },
            })));
            _liveAccessTokens.Add(jti);
            return header + "." + payload + "." + Sign(header + "." + payload);
        }

        private string Sign(string data)
        {
            using (var hmac = new HMACSHA256(_key)) { return Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(data))); }
        }

        // ---------------------------------------------------------------- API requests

        /// <summary>
        /// Checks "Authorization: Bearer &lt;jwt&gt;": signature, expiry, not expired by the test hook,
        /// and the api scope. Returns the user's record id, or 0 with the reason.
        /// </summary>
        public long Authenticate(string authorization, out string error, out bool insufficientScope)
        {
            error = null;
            insufficientScope = false;
            const string scheme = "Bearer ";
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                error = "A bearer access token is required.";
                return 0;
            }
            string[] parts = authorization.Substring(scheme.Length).Trim().Split('.');
            if (parts.Length != 3 || !FixedTimeEquals(Sign(parts[0] + "." + parts[1]), parts[2]))
            {
                error = "The access token is not valid.";
                return 0;
            }
            IDictionary<string, object> claims;
            try
            {
                claims = _json.DeserializeObject(Encoding.UTF8.GetString(FromBase64Url(parts[1]))) as IDictionary<string, object>;
            }
            catch (Exception)
            {
                claims = null;
            }
            object exp, jti, userId, scope;
            long id;
            if (claims == null || !claims.TryGetValue("exp", out exp) || !claims.TryGetValue("jti", out jti)
                || !claims.TryGetValue("cs_user_id", out userId)
                || !long.TryParse(Convert.ToString(userId, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out id))
            {
                error = "The access token is not valid.";
                return 0;
            }
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            if (Convert.ToInt64(exp, CultureInfo.InvariantCulture) <= now || !_liveAccessTokens.Contains(Convert.ToString(jti, CultureInfo.InvariantCulture)))
            {
                error = "The access token has expired.";
                return 0;
            }
            if (!claims.TryGetValue("scope", out scope) || !Convert.ToString(scope, CultureInfo.InvariantCulture).Split(' ').Contains("api"))
            {
                error = "The access token lacks the api scope.";
                insufficientScope = true;
                return 0;
            }
            return id;
        }

        // ---------------------------------------------------------------- helpers

        private static string Get(IDictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a == null || b == null || a.Length != b.Length) { return false; }
            int diff = 0;
            for (int i = 0; i < a.Length; i++) { diff |= a[i] ^ b[i]; }
            return diff == 0;
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
            return bytes;
        }

        public static string Base64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
