/*
 * Runs the OAuth 2.0 authorization-code flow with PKCE for a desktop client. SignIn makes a random
 * verifier and state and checks that the authorize endpoint answers. It then opens the system
 * browser and waits on a loopback HttpListener for the redirect, and exchanges the returned code
 * for tokens. The code exchange and RefreshToken share RequestToken, which posts a form and turns
 * either the JSON answer or the HTTP error into an OAuthTokenResult. CancelSignIn may be called
 * from another thread and reaches a running SignIn through a lock-guarded flag and event that
 * SignIn resets when it ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// OAuth 2.0 client for the TelraLin sign-in:
//   - oauth/authorize   authorization code with PKCE (S256), opened in the system browser;
//                       the redirect comes back to a loopback HttpListener
//   - oauth/token       code exchange and refresh (form POST, JSON answer)
namespace TelraLin.OutlookPlugin.CirrusData
{
    internal class OAuthClient
    {
        /// <summary>
        /// Used as the timeout of the authorize check and of each token request (60 000 ms); the
        /// wait for the browser uses the caller's timeout instead.
        /// </summary>
        private const int TokenRequestTimeoutMs = 60000;

        private readonly Uri _apiUrl;
        private readonly string _clientId;
        private readonly ILogger _logger;

        // CancelSignIn runs on another thread; the flag and the event are guarded by this lock.
        private readonly object _cancelLock = new object();
        /// <summary>
        /// Non-null only while a SignIn is running, so CancelSignIn can wake the wait in
        /// WaitForCode.
        /// </summary>
        private ManualResetEvent _cancelEvent;
        /// <summary>
        /// Set by CancelSignIn and cleared when SignIn ends; a cancel made while no sign-in runs
        /// stays set and makes the next SignIn return Cancelled.
        /// </summary>
        private bool _cancelled;

        public OAuthClient(Uri apiUrl, string clientId, ILogger logger)
        {
            _apiUrl = apiUrl ?? throw new ArgumentNullException(nameof(apiUrl));
            _clientId = clientId;
            _logger = logger;
        }

        /// <summary>
        /// Relative resolution against _apiUrl: a base path ending in /api/ gives
        /// /api/oauth/authorize, while /api without the trailing slash has its last segment
        /// replaced, giving /oauth/authorize.
        /// </summary>
        private Uri AuthorizeUrl => new Uri(_apiUrl, "oauth/authorize");
        private Uri TokenUrl => new Uri(_apiUrl, "oauth/token");

        #region Sign-in

        // Interactive sign-in: blocks until the browser comes back to the redirect URI,
        // the timeout passes or CancelSignIn is called.
        public OAuthTokenResult SignIn(string redirectUri, string scope, TimeSpan timeout)
        {
            // Only an absolute http loopback address passes, because the same address is bound by
            // the local HttpListener below; https or a remote host fails before any network call.
            Uri redirect;
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out redirect)
                || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback)
            {
                return Failed("The redirect URI must be an http loopback address: " + redirectUri);
            }

            // 32 random bytes give a 43-character base64url verifier, the smallest length PKCE
            // allows; the state's 16 bytes give 22 characters.
            string verifier = RandomToken(32);
            string state = RandomToken(16);
            string challenge;
            // The S256 challenge is the SHA-256 of the verifier's ASCII bytes, base64url-encoded
            // without padding: 43 characters for the 32-byte hash.
            using (var sha = SHA256.Create())
            {
                challenge = Base64UrlEncode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }

            // The event is published into _cancelEvent under the lock, so a CancelSignIn from
            // another thread can wake WaitForCode.
            var cancelEvent = new ManualResetEvent(false);
            lock (_cancelLock)
            {
                // A cancel that came before the sign-in started still counts.
                _cancelEvent = cancelEvent;
                if (_cancelled)
                {
                    cancelEvent.Set();
                }
            }

            // The listener is started before the browser opens and stays open until the finally,
            // so a redirect cannot arrive before anything is listening.
            var listener = new HttpListener();
            try
            {
                try
                {
                    // A failure to register the prefix or to start the listener, for example a
                    // port already in use, is returned as a failed result.
                    listener.Prefixes.Add(ListenerPrefix(redirect));
                    listener.Start();
                }
                catch (Exception ex)
                {
                    _logger.Log("OAuth: cannot listen on " + redirectUri, ex);
                    return Failed("Cannot listen on " + redirectUri + ": " + ex.Message);
                }

                // The query carries only the S256 challenge; the verifier itself is sent later, to
                // the token endpoint only.
                var authorizeUrl = new UriBuilder(AuthorizeUrl)
                {
                    Query = FormEncode(new Dictionary<string, string>
                    {
                        ["response_type"] = "code",
                        ["client_id"] = _clientId,
                        ["redirect_uri"] = redirectUri,
                        ["scope"] = scope,
                        ["state"] = state,
                        ["code_challenge"] = challenge,
                        ["code_challenge_method"] = "S256",
                    })
                }.Uri;

                // A non-null result ends the sign-in here, before the browser opens.
                var refused = CheckAuthorizeRequest(authorizeUrl);
                if (refused != null)
                {
                    return refused;
                }
                // Cancel is checked again, because the check above can take up to the request
                // timeout.
                if (IsCancelled)
                {
                    return CancelledResult();
                }

                try
                {
                    // The log line has the endpoint without its query, so state and challenge are
                    // not written.
                    _logger.WriteDebugLog("OAuth: opening the browser at " + AuthorizeUrl);
                    Utils.OpenWithShell(authorizeUrl.AbsoluteUri);
                }
                catch (Exception ex)
                {
                    _logger.Log("OAuth: cannot open the browser", ex);
                    return Failed("Cannot open the browser: " + ex.Message);
                }

                string code;
                // failure is null exactly when a code came back, and code then holds it.
                var failure = WaitForCode(listener, redirect, state, timeout, cancelEvent, out code);
                if (failure != null)
                {
                    return failure;
                }
                // A cancel that lands between the callback and here still wins over the code
                // exchange.
                if (IsCancelled)
                {
                    return CancelledResult();
                }

                _logger.WriteDebugLog("OAuth: authorization code received, exchanging it");
                // The exchange repeats the same redirect_uri and sends the verifier, so the server
                // can check it against the challenge sent earlier.
                return RequestToken(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["redirect_uri"] = redirectUri,
                    ["client_id"] = _clientId,
                    ["code_verifier"] = verifier,
                });
            }
            finally
            {
                // The finally runs on every return: it closes the listener, clears the shared
                // cancel state so the next SignIn starts uncancelled, and disposes the event only
                // after _cancelEvent no longer points to it, so CancelSignIn cannot Set a disposed
                // event.
                listener.Close();
                lock (_cancelLock)
                {
                    _cancelEvent = null;
                    _cancelled = false;
                }
                cancelEvent.Dispose();
            }
        }

        // Safe from any thread; makes a running SignIn return Cancelled.
        public void CancelSignIn()
        {
            lock (_cancelLock)
            {
                _cancelled = true;
                // With no sign-in running, _cancelEvent is null and only the flag is set.
                _cancelEvent?.Set();
            }
        }

        private bool IsCancelled
        {
            get
            {
                lock (_cancelLock)
                {
                    return _cancelled;
                }
            }
        }

        // HttpListener prefixes must end with a slash.
        private static string ListenerPrefix(Uri redirect)
        {
            // GetLeftPart(Path) drops the query; a redirect path of /callback becomes a prefix
            // ending in /callback/, while /callback/ stays as it is.
            string prefix = redirect.GetLeftPart(UriPartial.Path);
            return prefix.EndsWith("/", StringComparison.Ordinal) ? prefix : prefix + "/";
        }

        // The authorize URL is requested once without following its redirect, so an
        // unreachable server or a refused client fails now rather than at the timeout.
        private OAuthTokenResult CheckAuthorizeRequest(Uri authorizeUrl)
        {
            // With AllowAutoRedirect off, a redirect answer, for example to a login page, is
            // returned as success without being followed; only an error status or no answer fails
            // the check.
            var request = (HttpWebRequest)WebRequest.Create(authorizeUrl);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.Timeout = TokenRequestTimeoutMs;
            try
            {
                using (request.GetResponse())
                {
                    return null;
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                {
                    // An HTTP error answer, such as 400 with an OAuth error body, becomes a failed
                    // result that carries that status.
                    var result = ErrorResult((int)response.StatusCode, response.StatusDescription, ReadBody(response));
                    _logger.WriteDebugLog("OAuth: authorize request refused: " + result.Message);
                    return result;
                }
            }
            catch (WebException ex)
            {
                _logger.Log("OAuth: sign-in server not reachable", ex);
                // With no HTTP answer (name lookup, connection or timeout) the result has
                // HttpStatus 0.
                return Failed("Cannot reach the sign-in server " + AuthorizeUrl.GetLeftPart(UriPartial.Authority) + ": " + ex.Message);
            }
        }

        // Serves the loopback listener until the callback arrives. Returns null with the
        // code, or the result to return (cancel, timeout, error from the server).
        private OAuthTokenResult WaitForCode(HttpListener listener, Uri redirect, string state, TimeSpan timeout,
            WaitHandle cancelEvent, out string code)
        {
            code = null;
            // One deadline covers the whole wait, so requests that are not the callback do not
            // extend it.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                // Each pass starts one accept; a return on cancel or timeout leaves it pending
                // until SignIn closes the listener.
                IAsyncResult pending = listener.BeginGetContext(null, null);
                TimeSpan remaining = deadline - DateTime.UtcNow;
                // Clamped because WaitAny throws on negative timeouts other than infinite, which a
                // deadline passed between passes would produce.
                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }

                // The cancel event comes first, so it wins when both are set.
                int signalled = WaitHandle.WaitAny(new[] { cancelEvent, pending.AsyncWaitHandle }, remaining);
                if (signalled == 0)
                {
                    _logger.WriteDebugLog("OAuth: sign-in cancelled");
                    return CancelledResult();
                }
                if (signalled == WaitHandle.WaitTimeout)
                {
                    _logger.WriteDebugLog("OAuth: sign-in timed out");
                    // A 5-minute timeout reads "5 minutes"; 90 seconds reads "2 minutes", since
                    // {0:0} rounds 1.5 up; 30 seconds reads "30 seconds".
                    string limit = timeout.TotalMinutes >= 1
                        ? string.Format(CultureInfo.InvariantCulture, "{0:0} minutes", timeout.TotalMinutes)
                        : string.Format(CultureInfo.InvariantCulture, "{0:0} seconds", timeout.TotalSeconds);
                    return Failed("The sign-in was not completed within " + limit + ".");
                }

                HttpListenerContext context = listener.EndGetContext(pending);
                if (!IsCallbackPath(context.Request.Url, redirect))
                {
                    // Anything else the browser asks for (a favicon) is not the callback.
                    Respond(context, 404, "Not found.");
                    continue;
                }

                var query = context.Request.QueryString;
                // The state must match exactly; a wrong or missing state fails the sign-in at once
                // rather than waiting for another callback.
                if (!string.Equals(query["state"], state, StringComparison.Ordinal))
                {
                    Respond(context, 400, "Sign-in failed: the answer does not belong to this sign-in. You can close this window.");
                    return Failed("The sign-in answer does not match the request (state).");
                }

                string error = query["error"];
                if (!string.IsNullOrEmpty(error))
                {
                    string description = query["error_description"];
                    // For example error=invalid_scope with a description gives "description
                    // (invalid_scope)", and without one just "invalid_scope".
                    string message = string.IsNullOrEmpty(description) ? error : description + " (" + error + ")";
                    Respond(context, 200, "Sign-in failed: " + message + ". You can close this window.");
                    _logger.WriteDebugLog("OAuth: authorize error " + message);
                    // The user refused access in the browser: treated as a cancel.
                    return error == "access_denied" ? CancelledResult(message) : Failed(message);
                }

                code = query["code"];
                if (string.IsNullOrEmpty(code))
                {
                    Respond(context, 400, "Sign-in failed: no authorization code. You can close this window.");
                    return Failed("The sign-in answer holds no authorization code.");
                }

                // The browser gets its page before the code is returned.
                Respond(context, 200, "Signed in to TelraLin. You can close this window.");
                return null;
            }
        }

        private static bool IsCallbackPath(Uri requestUrl, Uri redirect)
        {
            // Trailing slashes are ignored on both sides, so /callback and /callback/ match; the
            // comparison is case-sensitive.
            return string.Equals(requestUrl.AbsolutePath.TrimEnd('/'), redirect.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);
        }

        // Small page for the browser tab; the browser may be gone already.
        private void Respond(HttpListenerContext context, int status, string text)
        {
            try
            {
                // HtmlEncode makes server-supplied error text show as plain text in the page.
                string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>TelraLin</title></head>"
                    + "<body style=\"font-family: sans-serif; margin: 3em\"><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
                byte[] bytes = Encoding.UTF8.GetBytes(html);
                var response = context.Response;
                response.StatusCode = status;
                response.ContentType = "text/html; charset=utf-8";
                // The length is set before writing, so the body is sent with a fixed length.
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                // Failures here are only logged, so a closed browser tab never changes the sign-in
                // result.
                _logger.WriteDebugLog("OAuth: writing the browser page failed: " + ex.Message);
            }
        }

        #endregion

        #region Token endpoint

        public OAuthTokenResult RefreshToken(string refreshToken)
        {
            _logger.WriteDebugLog("OAuth: refreshing the access token");
            // The same token endpoint and result handling serve the code exchange; a null refresh
            // token is sent as an empty value.
            return RequestToken(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = _clientId,
            });
        }

        // POSTs the form to the token endpoint. Transport failures give HttpStatus 0,
        // refusals carry the HTTP status and the server's error text.
        private OAuthTokenResult RequestToken(IDictionary<string, string> form)
        {
            var request = (HttpWebRequest)WebRequest.Create(TokenUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/json";
            request.Timeout = TokenRequestTimeoutMs;
            // ASCII is enough because FormEncode percent-escapes every non-ASCII character.
            byte[] body = Encoding.ASCII.GetBytes(FormEncode(form));
            request.ContentLength = body.Length;
            // Only the grant type is logged; codes, tokens and the verifier are not.
            _logger.WriteDebugLog($"POST {TokenUrl} grant_type={form["grant_type"]}");

            try
            {
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // A success status still yields a failed result when the JSON has no
                    // access_token.
                    return TokenResult((int)response.StatusCode, ReadBody(response));
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                {
                    var result = ErrorResult((int)response.StatusCode, response.StatusDescription, ReadBody(response));
                    _logger.WriteDebugLog("OAuth: token request refused: " + result.Message);
                    return result;
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                _logger.Log("OAuth: token request failed", ex);
                return Failed(ex.Message);
            }
        }

        private static OAuthTokenResult TokenResult(int status, string body)
        {
            var json = ParseJsonObject(body);
            // A blank, unparsable or non-object body counts as having no access token.
            string accessToken = json != null ? GetString(json, "access_token") : null;
            if (string.IsNullOrEmpty(accessToken))
            {
                return Failed("The token answer holds no access token.", status);
            }

            int expiresIn = 0;
            // expires_in may arrive as a number or a string; both go through invariant text, so
            // 3600 gives 3600, while 3600.5 or a missing value leave ExpiresIn at 0.
            if (json.TryGetValue("expires_in", out object expires) && expires != null)
            {
                int.TryParse(Convert.ToString(expires, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out expiresIn);
            }

            return new OAuthTokenResult
            {
                Success = true,
                HttpStatus = status,
                AccessToken = accessToken,
                RefreshToken = GetString(json, "refresh_token"),
                ExpiresIn = expiresIn,
            };
        }

        // OAuth error JSON ({"error","error_description"}) when there is one, else the text.
        private static OAuthTokenResult ErrorResult(int status, string statusDescription, string body)
        {
            string message = null;
            var json = ParseJsonObject(body);
            if (json != null)
            {
                string error = GetString(json, "error");
                string description = GetString(json, "error_description");
                // {"error":"invalid_grant"} gives "invalid_grant", with a description "description
                // (invalid_grant)"; JSON without both fields leaves the message empty for the
                // fallback below.
                message = string.IsNullOrEmpty(description) ? error : description + " (" + error + ")";
            }
            else if (!string.IsNullOrWhiteSpace(body) && !body.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                message = body.Trim();
                if (message.Length > 300)
                {
                    message = message.Substring(0, 300) + "...";
                }
            }

            if (string.IsNullOrEmpty(message))
            {
                // For example "HTTP 502 Bad Gateway" when the body gave nothing usable.
                message = string.Format(CultureInfo.InvariantCulture, "HTTP {0} {1}", status, statusDescription);
            }
            return Failed(message, status);
        }

        #endregion

        #region Helpers

        // Claims of a JWT (payload only, the signature is not checked); null on bad input.
        public static Dictionary<string, object> ReadJwtClaims(string jwt)
        {
            if (string.IsNullOrEmpty(jwt))
            {
                return null;
            }
            // Only the second, payload segment is decoded; input with fewer than two dot-separated
            // parts gives null.
            string[] parts = jwt.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }

            try
            {
                string payload = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                // A payload that is valid JSON but not an object gives null through the as cast.
                return new JavaScriptSerializer().DeserializeObject(payload) as Dictionary<string, object>;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        private static Dictionary<string, object> ParseJsonObject(string text)
        {
            // Blank text gives null without parsing; JSON that is not an object also gives null.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        private static string GetString(Dictionary<string, object> json, string name)
        {
            // Non-string values are converted with the invariant culture, so the number 3600 gives
            // "3600".
            return json.TryGetValue(name, out object value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
        }

        private static string ReadBody(WebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static string FormEncode(IDictionary<string, string> values)
        {
            // Keys and values are escaped with EscapeDataString and joined with &; a null value is
            // sent as key= with nothing after it.
            return string.Join("&", values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }

        private static string RandomToken(int byteCount)
        {
            var bytes = new byte[byteCount];
            // Drawn from a cryptographic generator, because verifier and state must not be
            // guessable.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64UrlEncode(bytes);
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            // Standard base64 with the padding removed and + and / swapped for - and _, so the
            // value can go into a URL unescaped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Base64UrlDecode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length mod 4: 22 characters (mod 2) get "==", 23 get
            // "="; a remainder of 1 cannot be valid, and FromBase64String then throws
            // FormatException, which ReadJwtClaims turns into null.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }

        private static OAuthTokenResult Failed(string message, int httpStatus = 0)
        {
            // Success stays false, and HttpStatus is 0 unless a status is passed in.
            return new OAuthTokenResult { Message = message, HttpStatus = httpStatus };
        }

        private static OAuthTokenResult CancelledResult(string message = "The sign-in was cancelled.")
        {
            // Cancelled results carry no HTTP status; an access_denied answer from the browser
            // reuses this with the server's message.
            return new OAuthTokenResult { Cancelled = true, Message = message };
        }

        #endregion
    }

    // Outcome of a sign-in or refresh. HttpStatus is 0 when no HTTP answer came back.
    internal class OAuthTokenResult
    {
        /// <summary>
        /// Success and Cancelled together tell the three outcomes apart: both false means the
        /// sign-in or refresh failed.
        /// </summary>
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string Message { get; set; }
        public int HttpStatus { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Seconds taken from expires_in; 0 when the answer had none or it was not an integer.
        /// </summary>
        public int ExpiresIn { get; set; }
    }
}
