/*
 * Talks to a REST data service for contact and event records. Sign-in uses OAuth, and the bearer
 * access token is refreshed before it expires and once more on a 401 through
 * ExecuteWithReAuthentication. Reads send SQL-like select text to the Query endpoint and page with
 * OFFSET. The XML replies are mapped onto data objects by ParseDataResponse, using SelectHelper's
 * field mapping. Writes are serialized by UploadBodySerializer into an XML document posted
 * form-encoded to DataAction, and field metadata comes from the JSON describe endpoints. Token
 * state is shared across threads under _oauthLock and mirrored into preference storage; Initialize
 * or SignIn must run first, because every authenticated call throws without a token.
 */
using TelraLin.OutlookPlugin;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.Properties;
using TelraLin.OutlookPlugin.SyncServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Xml;

// TelraLin REST / OAuth API client:
//   - DescribeAll / Describe/{Object}   (field metadata)
//   - Query?selectQuery=<SQL>           (snapshot reads, owner-scoped)
//   - DataAction/{Object}               (insert/update/upsert/delete)
// Auth is a bearer JWT obtained through OAuthClient, with a refresh token.
namespace TelraLin.OutlookPlugin.CirrusData
{
    /// <summary>
    /// One instance holds one session. Every request builder reads the token fields when it runs,
    /// while refresh and sign-out replace them under _oauthLock from whichever thread triggers
    /// them.
    /// </summary>
    internal class RestApiClient : IApiClient
    {
        #region Fields / properties

        // Session tokens, refreshed before expiry by EnsureFreshAccessToken and
        // on 401 by ExecuteWithReAuthentication.
        private string authenticationToken;
        /// <summary>
        /// Backing field for ApiUrl; once it holds a non-null value, later changes to the stored
        /// URL are not seen by this instance.
        /// </summary>
        private Uri _apiUrl;
        private readonly ILogger logger;
        /// <summary>
        /// User id taken from the token claims at sign-in or from storage at startup; it feeds the
        /// owner filter and the user name lookup.
        /// </summary>
        private string userPrivateId;
        private readonly IPreferenceStorage _preferenceStorage;

        /// <summary>
        /// These names are static and shared by every instance. SelectHelper, the upload serializer
        /// and all query builders read them at call time, so a change affects every request built
        /// afterwards.
        /// </summary>
        public static string FieldOwnerId { get; set; } = Settings.Default.SyncFieldNameOwnerId;
        public static string FieldObjectId { get; set; } = Settings.Default.SyncFieldNameObjectId;
        public static string FieldOutlookId { get; set; } = Settings.Default.SyncFieldNameOutlookId;
        public static string FieldModificationDate { get; set; } = Settings.Default.SyncFieldNameModificationDate;

        /// <summary>
        /// When true, additional fields are escaped with SecurityElement.Escape and written raw;
        /// when false, XmlWriter escapes them itself. An empty value gives an empty element either
        /// way.
        /// </summary>
        public static bool XmlWriteRawData { get; set; } = true;
        /// <summary>
        /// Letters, digits and underscore only: "Contact_2" passes, while "Contact.Name" or "a b"
        /// fail. An empty name is rejected separately by ValidateApiName.
        /// </summary>
        private static readonly Regex SafeApiName = new Regex("^[A-Za-z0-9_]+$");
        /// <summary>
        /// Matches a trailing offset of one or two digits after a space, plus or minus, with
        /// optional minutes. FixTrailTimezone uses it to turn "...14:30:00-05" into
        /// "...14:30:00-05:00" before the K format in ParseDataResponse reads it.
        /// </summary>
        private static Regex fixTrailTimezone = new Regex(@"(?<tz_s>\s|\+|\-)(?<tz>\d{1,2})(?<tz_m>\:\d{2})?$");
        /// <summary>
        /// The lookarounds consume nothing, so only the '&amp;' itself is matched, and only when it
        /// starts a named reference such as "&amp;copy;". "&amp;amp;", "&amp;lt;", a numeric
        /// "&amp;#169;" and a bare "&amp; " are left alone.
        /// </summary>
        private static readonly Regex HtmlNamedEntity =
            new Regex(@"&(?!(?:amp|lt|gt|quot|apos);)(?=[A-Za-z][A-Za-z0-9]*;)", RegexOptions.CultureInvariant);
        /// <summary>
        /// When false, GetSnapshot stops after the first response instead of asking for further
        /// pages with OFFSET.
        /// </summary>
        public static bool EnableOffsetFunctionality { get; set; } = true;

        static RestApiClient()
        {
            // Negotiate up to TLS 1.2, process-wide, without removing protocols
            // that were already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Only stores the dependencies. No session exists until Initialize or SignIn has run, and
        /// GetAuthenticatedQueryString throws while no token is held.
        /// </summary>
        public RestApiClient(IPreferenceStorage preferenceStorage, ILogger logger)
        {
            _preferenceStorage = preferenceStorage;
            this.logger = logger;
        }

        /// <summary>
        /// Display user name: the stored e-mail after Initialize, or the name worked out by
        /// ResolveUserName after SignIn.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// A null result is not cached, so an unset URL is read again from storage on each access
        /// until one is present.
        /// </summary>
        public Uri ApiUrl => _apiUrl ?? (_apiUrl = _preferenceStorage.ApiUrl);

        /// <summary>
        /// Contact field holding the company id. When it is empty, ProcessContactSnapshot skips
        /// company lookups and the account pair from AccountAndAddress is dropped for its empty
        /// key.
        /// </summary>
        public string AccountIdFieldName { get; set; }

        private const string IsDeletedFieldName = "IsDeleted";
        /// <summary>
        /// GetDeletedIds joins this with an id match, so the query only returns records that are
        /// marked deleted.
        /// </summary>
        private const string IsDeletedFilter = "IsDeleted=true";

        #endregion

        #region Session

        /// <summary>
        /// Restores the saved session before any data call, and throws at once when no API URL is
        /// configured.
        /// </summary>
        public void Initialize()
        {
            if (ApiUrl == null)
            {
                throw new InvalidOperationException("Initialization failed");
            }

            authenticationToken = _preferenceStorage.AuthenticationToken;
            TokenPersisted = _preferenceStorage.PreserveAuthentication;
            userPrivateId = _preferenceStorage.UserPrivateId;
            UserId = _preferenceStorage.UserEmail;

            // Only a stored token that fails IsJwt clears the session here; an empty token skips
            // both branches and leaves the client unauthenticated.
            if (!string.IsNullOrEmpty(authenticationToken) && !IsJwt(authenticationToken))
            {
                // A stored token that is not a JWT cannot be used with the bearer API.
                ClearSession();
            }
            else if (IsAuthenticated)
            {
                _refreshToken = _preferenceStorage.RefreshToken;
                // A missing stored expiry becomes DateTime.MinValue, so EnsureFreshAccessToken
                // treats the token as expired and refreshes it straight away if a refresh token
                // exists.
                _accessTokenExpiresUtc = _preferenceStorage.AccessTokenExpiresUtc ?? DateTime.MinValue;
                try
                {
                    EnsureFreshAccessToken();
                }
                catch (Exception ex)
                {
                    logger.WriteDebugLog("Access token refresh at startup failed: " + ex.Message);
                }
            }

            if (IsAuthenticated)
            {
                // ToArray forces the lazy DescribeAll request to run inside the wrapper, so a 401
                // is caught there. With a null retry action, a successful refresh ends the call
                // without repeating it. Other WebExceptions are swallowed, but a failed refresh
                // still throws InvalidCredentialException out of Initialize.
                ExecuteWithReAuthentication(() => ExecuteDescribeAllInner().ToArray(), null, false);
            }
        }

        public void Logout()
        {
            ClearSession();
        }

        /// <summary>
        /// Runs under the lock so it does not interleave with ApplyTokenResult on another thread.
        /// The stored user e-mail, UserId and the PreserveAuthentication flag are kept.
        /// </summary>
        private void ClearSession()
        {
            lock (_oauthLock)
            {
                authenticationToken = null;
                userPrivateId = null;
                _refreshToken = null;
                _accessTokenExpiresUtc = DateTime.MinValue;
                _preferenceStorage.AuthenticationToken = null;
                _preferenceStorage.RefreshToken = null;
                _preferenceStorage.AccessTokenExpiresUtc = null;
            }
        }

        /// <summary>
        /// Only the prefix is checked; the token's signature and expiry are not examined here.
        /// </summary>
        private static bool IsJwt(string token)
        {
            return !string.IsNullOrEmpty(token) && token.StartsWith("eyJ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Retries the same action after a successful refresh and rethrows any other WebException.
        /// </summary>
        private void ExecuteWithReAuthentication(Action fetchAction)
        {
            ExecuteWithReAuthentication(fetchAction, fetchAction, true);
        }

        private void ExecuteWithReAuthentication(Action fetchAction, Action retryAction, bool rethrowWebException)
        {
            ExecuteWithReAuthentication(fetchAction, retryAction, rethrowWebException, true);
        }

        // Runs the action; on a 401 the access token is refreshed once and the
        // retry action (if any) runs again without a second refresh.
        private void ExecuteWithReAuthentication(Action fetchAction, Action retryAction, bool rethrowWebException, bool allowReAuthentication)
        {
            try
            {
                fetchAction();
            }
            catch (WebException ex)
            {
                // Only WebExceptions are examined here; other exception types pass straight out. A
                // WebException without a response, such as a timeout, is treated like any non-401
                // error.
                var httpResponse = ex.Response as HttpWebResponse;
                if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The token is captured before refreshing so TryRefreshAccessToken can tell
                    // whether another thread has already replaced it.
                    string rejectedToken = authenticationToken;
                    if (allowReAuthentication && TryRefreshAccessToken(rejectedToken))
                    {
                        if (retryAction != null)
                        {
                            // The retry runs with allowReAuthentication false, so a second 401
                            // throws InvalidCredentialException instead of refreshing again:
                            // request 401, refresh ok, retry 401, exception. The retry always
                            // rethrows other WebExceptions, whatever the first call's flag was.
                            ExecuteWithReAuthentication(retryAction, null, true, false);
                        }
                        return;
                    }
                    // Reached when the refresh fails or is not allowed; the original WebException
                    // is kept as the inner exception.
                    throw new System.Security.Authentication.InvalidCredentialException("Invalid access token. Please re-authenticate.", ex);
                }

                if (rethrowWebException)
                {
                    throw;
                }
            }
        }

        #endregion

        #region HTTP

        private string GetServerResponse(string relativeUrl)
        {
            return GetServerResponse(relativeUrl, "");
        }

        /// <summary>
        /// Builds the authenticated path, which may refresh the token first, and issues a GET that
        /// asks for XML.
        /// </summary>
        private string GetServerResponse(string relativeUrl, string queryString)
        {
            return GetServerResponseRaw(GetAuthenticatedQueryString(relativeUrl, queryString));
        }

        // Builds "relativeUrl?queryString" and demands a live session.
        private string GetAuthenticatedQueryString(string relativeUrl, string queryString)
        {
            // Callers pass path and querystring separately.
            if (relativeUrl.Contains("?"))
            {
                // For example, "Query?x=1" throws here. Callers pass ("Query", "x=1") instead,
                // which becomes "Query?x=1".
                throw new InvalidOperationException("Must not contain querystring: " + relativeUrl);
            }

            // Runs before the token check so that an expired token with a refresh token is renewed
            // rather than sent. If the refresh cleared the session, the check below throws.
            EnsureFreshAccessToken();

            if (string.IsNullOrEmpty(authenticationToken))
            {
                throw new System.Security.Authentication.InvalidCredentialException("API not authenticated");
            }

            // A null or empty query string leaves the path without a '?'.
            if (!string.IsNullOrEmpty(queryString))
            {
                relativeUrl += "?" + queryString;
            }

            return relativeUrl;
        }

        // Session credentials go out as a bearer header, never in the URL.
        private void ApplyAuthorization(HttpWebRequest request)
        {
            // The field is read when each request is built. A retry after TryRefreshAccessToken
            // therefore sends the new token, even when its URL was built before the refresh.
            string token = authenticationToken;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            }
        }

        private string GetServerResponseRaw(string relativeUrl)
        {
            // relativeUrl is resolved against ApiUrl with standard Uri rules, so the result
            // depends on whether ApiUrl ends in '/'.
            Uri uriQuery = new Uri(ApiUrl, relativeUrl);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uriQuery);
            httpWebRequest.Method = "GET";
            httpWebRequest.Accept = "application/xml";
            ApplyAuthorization(httpWebRequest);
            logger.WriteDebugLog($"{httpWebRequest.Method} {httpWebRequest.RequestUri} Accept:{httpWebRequest.Accept}");

            string response = ReadResponse(httpWebRequest);
            logger.WriteDebugLog($"{httpWebRequest.Method} {httpWebRequest.RequestUri} Accept:{httpWebRequest.Accept}", response);
            return response;
        }

        /// <summary>
        /// Returns the whole body as text, or null when the response has no stream. The exception
        /// is logged and rethrown with throw, which keeps the WebException and its Response for the
        /// 401 and 400 handling in the callers.
        /// </summary>
        private string ReadResponse(HttpWebRequest request)
        {
            try
            {
                using (WebResponse webResponse = request.GetResponse())
                using (var responseStream = webResponse.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return null;
                    }

                    using (var streamReader = new StreamReader(responseStream))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteDebugLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// The XML document is sent form-encoded as the value of an empty-named field:
        /// "&lt;Data/&gt;" goes out as "=%3CData%2F%3E". UrlEncode leaves only ASCII, so the UTF-8
        /// byte count matches the body length.
        /// </summary>
        private string GetServerResponseRaw(string relativeUrl, string postContent)
        {
            Uri uriQuery = new Uri(ApiUrl, relativeUrl);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uriQuery);
            httpWebRequest.Method = "POST";
            string contentType = "application/x-www-form-urlencoded";
            // The body is an XML document sent as form data under the "=" key.
            string body = "=" + WebUtility.UrlEncode(postContent);
            httpWebRequest.ContentType = contentType;
            httpWebRequest.Accept = contentType;
            ApplyAuthorization(httpWebRequest);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            httpWebRequest.ContentLength = bytes.Length;
            logger.WriteDebugLog($"{httpWebRequest.Method} {uriQuery} {httpWebRequest.ContentType} {httpWebRequest.ContentLength} bytes");
            try
            {
                string result;
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                result = ReadResponse(httpWebRequest);
                // A successful post logs the full body at debug level; the failure log below
                // records only its length.
                logger.WriteDebugLog($"HTTP POST {uriQuery} {contentType}\r\n{body}", result);
                return result;
            }
            catch (Exception ex)
            {
                logger.Log($"Error uploading: HTTP POST {uriQuery} {contentType} ({body.Length} characters)", ex);
                throw;
            }
        }

        private XmlParser GetServerResponseXml(string query)
        {
            return new XmlParser(GetServerResponse(query));
        }

        /// <summary>
        /// Uses the same authenticated path as the XML GET but asks for JSON. An empty body gives
        /// null. Otherwise JavaScriptSerializer turns JSON objects into string-keyed dictionaries
        /// and arrays into object arrays, which is what JsonObjects and JsonValue expect.
        /// MaxJsonLength lifts the serializer's default size limit.
        /// </summary>
        private object GetServerResponseJson(string relativeUrl)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(ApiUrl, GetAuthenticatedQueryString(relativeUrl, null)));
            httpWebRequest.Method = "GET";
            httpWebRequest.Accept = "application/json";
            ApplyAuthorization(httpWebRequest);
            logger.WriteDebugLog($"{httpWebRequest.Method} {httpWebRequest.RequestUri} Accept:{httpWebRequest.Accept}");

            string response = ReadResponse(httpWebRequest);
            logger.WriteDebugLog($"{httpWebRequest.Method} {httpWebRequest.RequestUri} Accept:{httpWebRequest.Accept}", response);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(response);
        }

        #endregion

        #region JSON metadata

        /// <summary>
        /// Yields the object items of a deserialized JSON array. A string is
        /// IEnumerable&lt;char&gt;, so it is excluded explicitly; null and non-enumerable values
        /// yield nothing, and non-object items are skipped.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> JsonObjects(object value)
        {
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                if (value is string)
                {
                    yield break;
                }
                foreach (object item in enumerable)
                {
                    var dictionary = item as IDictionary<string, object>;
                    if (dictionary != null)
                    {
                        yield return dictionary;
                    }
                }
            }
        }

        /// <summary>
        /// A null object and a missing key both give null, the same as an explicit JSON null.
        /// </summary>
        private static object JsonValue(IDictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Non-string values are formatted invariantly, so a JSON number 12.5 gives "12.5" in any
        /// locale.
        /// </summary>
        private static string JsonString(IDictionary<string, object> obj, string key)
        {
            object value = JsonValue(obj, key);
            if (value != null)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// JSON true and false come back as bool. Strings go through bool.TryParse, so "True"
        /// works, while "yes", numbers or a missing key give null.
        /// </summary>
        private static bool? JsonBool(IDictionary<string, object> obj, string key)
        {
            object value = JsonValue(obj, key);
            if (value is bool)
            {
                return (bool)value;
            }
            return ParseBool(value as string);
        }

        /// <summary>
        /// An int is returned directly. Other values are formatted and parsed digits-only, so "12"
        /// gives 12, while "-3", 12.0 or a number beyond int range give null.
        /// </summary>
        private static int? JsonInt(IDictionary<string, object> obj, string key)
        {
            object value = JsonValue(obj, key);
            if (value is int)
            {
                return (int)value;
            }
            if (value != null)
            {
                return ParseInt(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return null;
        }

        /// <summary>
        /// Lazy: the DescribeAll request runs only when enumeration starts, so callers materialize
        /// it inside ExecuteWithReAuthentication. Entries without APIName are dropped, and Fields
        /// stays unset for GetObjectDescriptors to fill.
        /// </summary>
        private IEnumerable<ObjectDescriptor> ExecuteDescribeAllInner()
        {
            foreach (var item in JsonObjects(GetServerResponseJson("DescribeAll")))
            {
                var descriptor = new ObjectDescriptor { ApiName = JsonString(item, "APIName"), Label = JsonString(item, "Label") };
                if (!string.IsNullOrEmpty(descriptor.ApiName))
                {
                    yield return descriptor;
                }
            }
        }

        /// <summary>
        /// The text kinds collapse to Text and both picklist kinds to PickList. DateTime maps to
        /// Date, while the listed date-only, numeric and checkbox kinds become Unsupported, which
        /// is still kept. An unlisted name becomes Unknown, and ExecuteDescribeObjectFields drops
        /// it.
        /// </summary>
        private static FieldDataType ParseDataType(string text)
        {
            switch (text)
            {
                case "LookupRelationship":
                    return FieldDataType.LookupRelationship;
                case "LookupMultiRelationships":
                    return FieldDataType.LookupMultiRelationships;
                case "Text":
                case "TextArea":
                case "TextAreaLong":
                case "TextAreaRich":
                    return FieldDataType.Text;
                case "Phone":
                    return FieldDataType.TextPhone;
                case "Email":
                    return FieldDataType.TextEmail;
                case "URL":
                    return FieldDataType.TextUrl;
                case "DateTime":
                    return FieldDataType.Date;
                case "Picklist":
                case "PicklistMultiSelect":
                    return FieldDataType.PickList;
                case "Date":
                case "Checkbox":
                case "Currency":
                case "Number":
                case "AutoNumber":
                case "IconRating":
                case "Percent":
                case "RollUpSummary":
                    return FieldDataType.Unsupported;
                case "File":
                    return FieldDataType.File;
                default:
                    return FieldDataType.Unknown;
            }
        }

        /// <summary>
        /// NumberStyles.None accepts digits only: no sign, spaces or thousands separators.
        /// </summary>
        private static int? ParseInt(string text)
        {
            int value;
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return null;
        }

        private static bool? ParseBool(string text)
        {
            bool value;
            if (bool.TryParse(text, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Lazy like ExecuteDescribeAllInner; a reply without a Fields array yields nothing. Absent
        /// flags default to false and Length to 0, the raw type name is kept in OriginalDataType,
        /// and RelatedToObject is read only for the two lookup types.
        /// </summary>
        private IEnumerable<FieldDescriptor> ExecuteDescribeObjectFields(string objectId)
        {
            var describe = GetServerResponseJson("Describe/" + objectId) as IDictionary<string, object>;
            foreach (var item in JsonObjects(JsonValue(describe, "Fields")))
            {
                string dataType = JsonString(item, "DataType");
                var field = new FieldDescriptor
                {
                    DataType = ParseDataType(dataType),
                    OriginalDataType = dataType,
                    IsEditable = JsonBool(item, "IsEditable") ?? false,
                    IsRequired = JsonBool(item, "IsRequired") ?? false,
                    IsUnique = JsonBool(item, "IsUnique") ?? false,
                    Label = JsonString(item, "Label"),
                    Name = JsonString(item, "Name"),
                    Length = JsonInt(item, "Length") ?? 0,
                    IsFormula = JsonBool(item, "IsFormula") ?? false
                };
                if (field.DataType == FieldDataType.LookupRelationship || field.DataType == FieldDataType.LookupMultiRelationships)
                {
                    field.RelatedObjectTypes = JsonString(item, "RelatedToObject");
                }
                // Fields without a name or with an Unknown type are left out.
                if (!string.IsNullOrEmpty(field.Name) && field.DataType != FieldDataType.Unknown)
                {
                    yield return field;
                }
            }
        }

        #endregion

        #region Updates / files

        /// <summary>
        /// Contacts go through the general path with the address mapping, so each row can also
        /// carry the address columns.
        /// </summary>
        public ContactDataUpdateResponse[] UpdateContacts(MapObjectData mapObject, MapAddressData mapAddressData, ContactData[] contacts, ModeUpdate modeUpdate)
        {
            return
                UpdateObjects<ContactData, ContactDataUpdateResponse>(mapObject, mapAddressData, FolderType.Contacts, modeUpdate,
                    contacts);
        }

        public EventDataUpdateResponse[] UpdateEvents(MapObjectData mapObject, EventData[] data, ModeUpdate modeUpdate)
        {
            return UpdateObjects<EventData, EventDataUpdateResponse>(mapObject, FolderType.Calendar, modeUpdate, data);
        }

        /// <summary>
        /// The mode is not read: every upload row gets an empty modification date element whatever
        /// the mode.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> getAdditionalFields(ModeUpdate modeUpdate)
        {
            yield return new KeyValuePair<string, string>(FieldModificationDate, "");
        }

        /// <summary>
        /// Does nothing while FileInteractionsEnabled is false. The token is checked and refreshed
        /// while the URL is built, but this HttpClient post is not wrapped in
        /// ExecuteWithReAuthentication. A rejected request therefore surfaces as the
        /// HttpRequestException from EnsureSuccessStatusCode instead of leading to a refresh.
        /// </summary>
        public void UploadFile(string fileName, string recordId, SyncParameters syncParameters, byte[] data)
        {
            if (FileInteractionsEnabled)
            {
                var queryMapObjectId = syncParameters.MapObjectData.MapObjectId;
                var queryMapPictureField = syncParameters.MapPictureField;
                var queryString = $"fileName={Uri.EscapeDataString(fileName)}&fieldName={queryMapPictureField}&objectName={queryMapObjectId}&RecGUID={recordId}";
                // The file name is escaped; the ids go into the query string as they are.
                var uri = new Uri(ApiUrl, GetAuthenticatedQueryString("UploadFile", queryString));

                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authenticationToken);

                    // The body is a JSON string literal holding the byte array text: bytes 1, 2
                    // and 255 give "[1,2,255]" wrapped in quotes. Three characters per byte plus
                    // 100 is only a starting capacity.
                    StringBuilder body = new StringBuilder(data.Length * 3 + 100);
                    string separator = "";
                    body.Append("\"");
                    body.Append('[');
                    foreach (var b in data)
                    {
                        // separator is empty only before the first byte, so a comma precedes every
                        // later byte.
                        if (string.IsNullOrEmpty(separator))
                        {
                            separator = ",";
                        }
                        else
                        {
                            body.Append(',');
                        }
                        body.Append(b.ToString("0", CultureInfo.InvariantCulture));
                    }
                    body.Append(']');
                    body.Append("\"");

                    using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
                    {
                        // .Result blocks the calling thread until the post completes, and a
                        // faulted task throws AggregateException. A completed post with a
                        // non-success status throws from EnsureSuccessStatusCode.
                        httpClient.PostAsync(uri, content).Result.EnsureSuccessStatusCode();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when file interactions are off or when either the object or the picture
        /// field mapping is empty; otherwise it returns the raw bytes.
        /// </summary>
        public byte[] DownloadFile(SyncParameters syncParameters, string recordId)
        {
            Uri uri;
            byte[] binResult = null;
            if (FileInteractionsEnabled)
            {
                var queryMapObjectId = syncParameters.MapObjectData.MapObjectId;
                var queryMapPictureField = syncParameters.MapPictureField;
                if (!(string.IsNullOrEmpty(queryMapPictureField) || string.IsNullOrEmpty(queryMapObjectId)))
                {
                    var queryString = $"objectName={queryMapObjectId}&fieldname={queryMapPictureField}&recordId={recordId}";
                    // The URL is built once, before the wrapper, and an expired token is refreshed
                    // at this point. A 401 retries the same download once, which works because
                    // DownloadFile(Uri) reads the current token when it runs.
                    uri = new Uri(ApiUrl, GetAuthenticatedQueryString("DownloadFile", queryString));
                    ExecuteWithReAuthentication(() =>
                    {
                        binResult = DownloadFile(uri);
                    });
                }
            }

            return binResult;
        }

        // Raw GET of the download endpoint.
        private byte[] DownloadFile(Uri url)
        {
            // WebClient.DownloadData throws WebException on HTTP errors, which lets the
            // surrounding wrapper see a 401.
            using (WebClient webClient = new WebClient())
            {
                webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + authenticationToken;
                return webClient.DownloadData(url);
            }
        }

        public TResponse[] UpdateObjects<T, TResponse>(MapObjectData mapObject, FolderType folderType, ModeUpdate modeUpdate,
       T[] source) where TResponse : class, T, new()
        {
            // Callers without an address mapping get MapAddressType None, so no address columns
            // are added.
            return UpdateObjects<T, TResponse>(mapObject, new MapAddressData() { MapAddressType = MapAddressType.None }, folderType, modeUpdate, source);
        }

        // Whether the target object carries an Outlook record id field, looked up
        // in the cached remote field descriptors.
        public static bool HasOutlookIdField(string mapObjectId)
        {
            // Returns false when any part of the settings chain is missing, when no cached
            // descriptor lists fields for the object, or when no field is named FieldOutlookId.
            return ClassFactory.Instance?.UserSettingsLoader?.Settings?.RemoteDescriptors
                ?.FirstOrDefault(d => d.ApiName == mapObjectId).Fields
                ?.Any(f => f.Name == FieldOutlookId) ?? false;
        }

        public TResponse[] UpdateObjects<T, TResponse>(MapObjectData mapObject, MapAddressData mapAddressData, FolderType folderType, ModeUpdate modeUpdate,
            T[] source) where TResponse : class, T, new()
        {
            // Update and Delete always go as one request; Insert and Upsert go as one only when
            // the object has an Outlook id field.
            bool sendAsBatch = ModeUpdate.Update == modeUpdate || modeUpdate == ModeUpdate.Delete;

            string outlookIdField = null;
            if (!sendAsBatch)
            {
                // With an Outlook id field the whole batch can be sent at once; records
                // without an id get a generated one so responses can be paired.
                if (HasOutlookIdField(mapObject.MapObjectId))
                {
                    outlookIdField = FieldOutlookId;
                    sendAsBatch = true;
                }

                // Ids are generated before either path, in place on the caller's objects, as 32
                // hex digits without dashes. In batch mode they go out as the Outlook id, and for
                // Upsert also as the record id; in per-item mode they are copied to PairedId.
                foreach (var item in source)
                {
                    var apiDataEntity = item as ApiDataEntity;
                    if (apiDataEntity != null && string.IsNullOrEmpty(apiDataEntity.Id))
                    {
                        apiDataEntity.Id = Guid.NewGuid().ToString("n");
                    }
                }
            }

            if (sendAsBatch)
            {
                return UpdateObjectsInner<T, TResponse>(mapObject, mapAddressData, folderType, modeUpdate, outlookIdField, source);
            }
            else
            {
                // One request per record, so each response pairs with its source by construction.
                // A request that returns nothing adds a null entry, keeping the result aligned
                // with source positions.
                List<TResponse> responses = new List<TResponse>();
                foreach (var sourceItem in source)
                {
                    TResponse response = UpdateObjectsInner<T, TResponse>(mapObject, mapAddressData, folderType, modeUpdate, outlookIdField, new[] { sourceItem })?.FirstOrDefault();

                    if (response is ApiDataEntity res)
                    {
                        res.PairedId = (sourceItem as ApiDataEntity)?.Id;
                    }

                    responses.Add(response);
                }

                return responses.ToArray();
            }
        }

        // Serializes the batch as an XML body, posts it to DataAction/<Object> and
        // parses the server's response XML into update responses.
        private TResponse[] UpdateObjectsInner<T, TResponse>(MapObjectData mapObject, MapAddressData mapAddressData, FolderType folderType, ModeUpdate modeUpdate,
            string outlookField, T[] source) where TResponse : class, T, new()
        {
            // A single key field named Email with Upsert posts to
            // DataAction/<object>?action=upsert&matchingFieldName=Email. With zero or several key
            // fields, or for Update and Delete, matching falls back to FieldObjectId.
            string relativeUrl = "DataAction/" + mapObject.MapObjectId;
            string action = null;
            string matchingFieldName = mapObject.KeyFields.Length == 1 ? mapObject.KeyFields[0].FieldInTelraLin : null;
            switch (modeUpdate)
            {
                case ModeUpdate.Update:
                    action = "update";
                    matchingFieldName = null;
                    break;
                case ModeUpdate.Upsert:
                    action = "upsert";
                    break;
                case ModeUpdate.Insert:
                    action = "insert";
                    break;
                case ModeUpdate.Delete:
                    action = "delete";
                    matchingFieldName = null;
                    break;
            }
            if (string.IsNullOrEmpty(matchingFieldName))
            {
                matchingFieldName = FieldObjectId;
            }

            // The serializer keeps its column set across calls, so the per-record payloads logged
            // below are written with the batch's full column list.
            var serializer = new UploadBodySerializer(AccountIdFieldName, mapAddressData, folderType, mapObject, modeUpdate, outlookField, getAdditionalFields(modeUpdate));
            string uploadBody = serializer.GetUploadBody(source);
            // A null body means no row had any field to send. Nothing is posted, and an empty
            // array is returned.
            if (!string.IsNullOrEmpty(uploadBody))
            {
                string serverResponse = null;
                // Built once, outside the wrapper: the token is refreshed here if expired, and on
                // a 401 the retry reposts the same URL and body with the refreshed bearer header.
                string uploadUrl = GetAuthenticatedQueryString(relativeUrl, "action=" + action + "&matchingFieldName=" + matchingFieldName);
                ExecuteWithReAuthentication(() => { serverResponse = GetServerResponseRaw(uploadUrl, uploadBody); });

                if (!string.IsNullOrEmpty(serverResponse))
                {
                    // Response records are read in document order and paired with source items by
                    // index. Only the overlapping count is checked for errors.
                    TResponse[] responses = ParseDataResponse<TResponse>(serverResponse, new SelectHelper(mapObject, folderType, AccountIdFieldName)).ToArray();
                    var reportedErrors = new HashSet<string>();
                    bool hasErrors = false;
                    for (int i = 0; i < Math.Min(source.Length, responses.Length); i++)
                    {
                        var updateResponse = responses[i] as IUpdateResponse;
                        string errorMessage = updateResponse?.ErrorMessage;
                        // Each distinct error text is traced once, with the payload of the first
                        // item that produced it.
                        if (!string.IsNullOrEmpty(errorMessage) && !updateResponse.Success && reportedErrors.Add(errorMessage))
                        {
                            string payload = serializer.GetUploadBody(AsEnumerable(source[i]));
                            Trace.TraceError("Error {0} updating with payload {1}", errorMessage, payload);
                            hasErrors = true;
                        }
                    }

                    // The full request and response are dumped only for batches of at most ten
                    // records, which keeps large uploads out of the debug log.
                    if (hasErrors && source.Length <= 10)
                    {
                        ClassFactory.Instance.Logger?.WriteDebugLog("\r\n-------------------------Full request\r\n" + uploadUrl + "\r\n" + uploadBody +
                            "\r\n-------------------------\r\nFull response\r\n" + serverResponse + "\r\n-------------------------");
                    }
                    return responses;
                }
            }
            return new TResponse[0];
        }

        #endregion

        #region Insert/Upsert request serialization
        /// <summary>
        /// Turns data objects into the DataAction XML body: a Data element holding one element per
        /// row, named after the object, with one child per column. Mapped property values are
        /// converted to text and filtered against the object's editable fields; the mode decides
        /// whether record ids and the Outlook id are added. Contacts also add account and address
        /// fields.
        /// </summary>
        public class UploadBodySerializer
        {
            private readonly FolderType folderType;
            private readonly MapObjectData mapObjectData;
            private readonly ModeUpdate modeUpdate;
            private readonly MapAddressData mapAddressData;
            private readonly KeyValuePair<string, string>[] additionalFields;
            private readonly string outlookFieldId;
            private string AccountIdFieldName { get; set; }
            /// <summary>
            /// Case-insensitive union of every key passed to AddFieldValue. It only grows, so a
            /// later GetUploadBody call on the same instance writes the earlier columns too.
            /// </summary>
            private readonly HashSet<string> allColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public UploadBodySerializer(string accountIdFieldName, MapAddressData mapAddressData, FolderType folderType, MapObjectData mapObjectData,
                ModeUpdate modeUpdate, string outlookFieldId,
                IEnumerable<KeyValuePair<string, string>> additionalFields)
            {
                this.AccountIdFieldName = accountIdFieldName;
                this.mapAddressData = mapAddressData;
                this.folderType = folderType;
                this.mapObjectData = mapObjectData;
                this.modeUpdate = modeUpdate;
                this.outlookFieldId = outlookFieldId;
                this.additionalFields = additionalFields.ToArray();
            }

            // Records one request field in the per-row value table and in allColumns,
            // which fixes the serialized column list for the whole batch. A key set
            // twice for one row keeps its first value and the duplicate is logged.
            private void AddFieldValue(IDictionary<string, string> hashFieldValues, string key, string value)
            {
                allColumns.Add(key);
                if (hashFieldValues.ContainsKey(key))
                {
                    ClassFactory.Instance.Logger.Log($"Error when serializing {folderType}: " +
                        $"Key {key} already present in collection with value '{hashFieldValues[key]}', new value '{value}'", new Exception());
                    return;
                }
                hashFieldValues.Add(key, value);
            }

            /// <summary>
            /// Returns null when no row has any field. Rows are keyed by their item, so passing the
            /// same item twice makes Dictionary.Add throw.
            /// </summary>
            public string GetUploadBody<T>(IEnumerable<T> dataList)
            {
                // Per mode: Insert sends mapped fields and the Outlook id; Upsert sends mapped
                // fields, the record id and the Outlook id; Update sends mapped fields and the
                // record id; Delete sends only the record id.
                bool isNotInsert = !(modeUpdate == ModeUpdate.Insert);
                bool isDelete = modeUpdate == ModeUpdate.Delete;

                ObjectDescriptor? apiObjectDescriptor = ClassFactory.Instance?.UserSettingsLoader?.Settings?.RemoteDescriptors?.FirstOrDefault(d => d.ApiName == mapObjectData.MapObjectId);
                // Null when no descriptor is cached, in which case every mapped field is sent;
                // otherwise only editable, non-formula fields are sent.
                HashSet<string> hashNamesApiEditableFields = apiObjectDescriptor?.Fields == null
                    ? null
                    : new HashSet<string>(apiObjectDescriptor.Value.Fields
                                .Where(f => f.IsEditable && ! f.IsFormula)
                                .Select(f => f.Name));
                OrderedPropertiesCache orderedPropertiesCache = OrderedPropertiesCache.GetDataCache(folderType);
                // Key fields come first in the union. When a key mapping and a data mapping target
                // the same remote field, the key mapping's property supplies the value.
                var fieldMatchList = (Utils.Nz(mapObjectData.KeyFields).Union(Utils.Nz(mapObjectData.DataFields))).Where(f => f.IsFullMatch).ToArray();

                // The body is built row by row; the union of all columns is written
                // for every row, with empty elements for missing values.
                var rows = new Dictionary<T, Dictionary<string, string>>();
                string fieldObjectId = RestApiClient.FieldObjectId;
                bool hasOutlookIdField = !string.IsNullOrEmpty(outlookFieldId);
                foreach (var dataItem in dataList)
                {

                    var rowFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (!isDelete)
                    {
                        HashSet<string> csFieldsAdded = new HashSet<string>();
                        foreach (var csMatch in fieldMatchList)
                        {
                            if (!csFieldsAdded.Add(csMatch.FieldInTelraLin))
                            {
                                // stop if TelraLin Field already added (simple version, non-dictionary)
                                continue;
                            }
                            if (hashNamesApiEditableFields != null && !hashNamesApiEditableFields.Contains(csMatch.FieldInTelraLin))
                            {
                                // TelraLin doesn't allow writing the field. Don't send it.
                                continue;
                            }
                            var propertyInfo = orderedPropertiesCache.GetPropertyInfo(csMatch.FieldInOutlook);
                            if (propertyInfo == null)
                            {
                                continue;
                            }
                            // A null property value leaves the cell out of this row. If another
                            // row supplies that column, it is written here as an empty element.
                            var rawValue = propertyInfo.GetValue(dataItem);
                            if (rawValue == null)
                            {
                                continue;
                            }
                            AddFieldValue(rowFields, csMatch.FieldInTelraLin, ConvertValue(propertyInfo.PropertyType, rawValue));
                        }
                        // Contacts add the account id and, when an address mapping is set, the six
                        // address fields. Entries whose field name is empty are skipped, and a
                        // name already in the row keeps its first value.
                        if (dataItem is ContactData cd)
                        {
                            var accountFields = AccountAndAddress(cd);
                            foreach (var accountField in accountFields)
                            {
                                if (!string.IsNullOrEmpty(accountField.Key))
                                {
                                    AddFieldValue(rowFields, accountField.Key, accountField.Value);
                                }
                            }
                        }
                    }
                    if (isDelete || isNotInsert)
                    {
                        // no record id is sent for newly created entities;
                        // skip sending RecGUID if it's empty
                        var id = (dataItem as ApiDataEntity)?.Id;
                        if (! string.IsNullOrWhiteSpace(id))
                        {
                            AddFieldValue(rowFields, fieldObjectId, id);
                        }
                    }
                    // At Insert and Upsert we post the Outlook Id so we can sync back later.
                    if (hasOutlookIdField)
                    {
                        if (modeUpdate == ModeUpdate.Insert ||
                              modeUpdate == ModeUpdate.Upsert)
                        {
                            string id = (dataItem as ApiDataEntity)?.Id;
                            if (!string.IsNullOrEmpty(id))
                            {
                                AddFieldValue(rowFields, outlookFieldId, id);
                            }
                        }
                    }

                    // A row with no fields at all, for instance a Delete of an item without an id,
                    // is left out of the body.
                    if (rowFields.Count > 0)
                    {
                        rows.Add(dataItem, rowFields);
                    }

                }
                if (rows.Any())
                {
                    StringBuilder sb = new StringBuilder();
                    // The columns are fixed only after all rows are collected, so every row gets
                    // the same set of elements.
                    var columnNames = allColumns.ToArray();
                    var additionalFields = this.additionalFields?.ToArray();
                    var xmlWriterSettings = new XmlWriterSettings
                    {
                        OmitXmlDeclaration = true,
                    };

                    using (var xmlWriter = XmlWriter.Create(new StringWriter(sb), xmlWriterSettings))
                    {
                        // The result is a Data element containing one element per row, named after
                        // the object. Each holds every collected column followed by the additional
                        // fields, which here means the empty modification date element.
                        xmlWriter.WriteStartElement("Data");
                        foreach (var row in rows)
                        {
                            xmlWriter.WriteStartElement(mapObjectData.MapObjectId);
                            // Missing cells are written as empty elements.
                            var fieldValues = row.Value;
                            foreach (var field in columnNames)
                            {
                                xmlWriter.WriteElementString(field, fieldValues.ContainsKey(field) ? fieldValues[field] : "");
                            }
                            if (additionalFields != null)
                            {
                                foreach (var field in additionalFields)
                                {
                                    if (XmlWriteRawData)
                                    {
                                        xmlWriter.WriteStartElement(field.Key);
                                        // SecurityElement.Escape replaces the five XML special
                                        // characters, so the raw write still yields well-formed
                                        // content.
                                        if (!string.IsNullOrEmpty(field.Value)) xmlWriter.WriteRaw(System.Security.SecurityElement.Escape(field.Value));
                                        xmlWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        xmlWriter.WriteElementString(field.Key, field.Value);
                                    }
                                }
                            }
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                    }
                    return sb.ToString();
                }
                return null;
            }

            /// <summary>
            /// The account id is yielded only when the contact has one. The address pairs are
            /// yielded even when their values are null, and such a null becomes an empty element in
            /// the body.
            /// </summary>
            private IEnumerable<KeyValuePair<string, string>> AccountAndAddress(ContactData cd)
            {
                var account = cd.CompanyId;
                if (!String.IsNullOrEmpty(account))
                {
                    yield return new KeyValuePair<string, string>(AccountIdFieldName, account);
                }
                if(mapAddressData.MapAddressType != MapAddressType.None)
                {
                    yield return new KeyValuePair<string, string>(mapAddressData.StreetField, cd.AddressStreet);
                    yield return new KeyValuePair<string, string>(mapAddressData.CityField, cd.AddressCity);
                    yield return new KeyValuePair<string, string>(mapAddressData.StateField, cd.AddressState);
                    yield return new KeyValuePair<string, string>(mapAddressData.PostalCodeField, cd.AddressPostalCode);
                    yield return new KeyValuePair<string, string>(mapAddressData.CountryField, cd.AddressCountry);
                    yield return new KeyValuePair<string, string>(mapAddressData.POBoxField, cd.AddressPOBox);
                }
            }
        }
        #endregion
        /// <summary>
        /// DateTime values use SerializeDate's wire format. Everything else is formatted
        /// invariantly, so 1.5 becomes "1.5" and true becomes "True".
        /// </summary>
        private static string ConvertValue(Type propertyType, object rawValue)
        {
            if (propertyType == typeof(DateTime))
            {
                return RestApiClient.SerializeDate((DateTime)rawValue,false);
            }
            else
            {
                return Convert.ToString(rawValue, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A UTC value ends with "Z" and is kept. A local value at -05:00 turns "14:30:00-05:00"
        /// into "14:30:00-05", while a +05:30 offset is kept because it does not end in ":00".
        /// </summary>
        internal static string SerializeDate(DateTime dateTime, bool useInUrl)
        {
            var result = dateTime.ToString("yyyy-MM-dd HH:mm:ssK", CultureInfo.InvariantCulture);
            // the host wants hours-only timezone offsets ("-05" vs "-05:00"); only a local time has
            // an offset, an unspecified one ends with its seconds
            if (dateTime.Kind == DateTimeKind.Local && result.EndsWith(":00"))
            {
                result = result.Substring(0, result.Length - 3);
            }
            return result;
        }

        private static IEnumerable<T> AsEnumerable<T>(T source)
        {
            yield return source;
        }

        /// <summary>
        /// Loads the whole document at construction. LoadXml throws XmlException on empty or
        /// malformed text, so callers have to pass a real document. XPath queries run through the
        /// namespace manager holding the ns prefix.
        /// </summary>
        private class XmlParser
        {
            private readonly XmlDocument doc = new XmlDocument();
            private readonly XmlNamespaceManager nsManager;
            public const string NamespacePrefix = "ns";

            public XmlParser(string rawXml)
            {
                doc.LoadXml(rawXml);
                nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace(NamespacePrefix, "http://schemas.datacontract.org/2004/07/TelraLin.MetaModel");
            }
            public XmlElement Root
            {
                get { return doc.DocumentElement; }
            }

            public XmlNode SelectSingleNode(XmlNode parentNode, string xpath)
            {
                return parentNode.SelectSingleNode(xpath, nsManager);
            }
            public XmlNodeList SelectNodes(string xpath)
            {
                return SelectNodes(Root, xpath);
            }
            public XmlNodeList SelectNodes(XmlNode parentNode, string xpath)
            {
                return parentNode.SelectNodes(xpath, nsManager);
            }
        }

        /// <summary>
        /// Maps remote field names to one object type's properties. remoteFields gives the ordered
        /// column list for selects, and byCsId resolves each response element to the properties it
        /// fills, id aliases and the Outlook id included. csIdByLocalProperty answers the reverse
        /// question for GetEvents.
        /// </summary>
        private class SelectHelper
        {
            public string ApiFieldByLocalField(string localFieldName)
            {
                if (!csIdByLocalProperty.ContainsKey(localFieldName))
                {
                    return null;
                }
                return csIdByLocalProperty[localFieldName];
            }
            /// <summary>
            /// Case-insensitive, so response element names match whatever their casing. One remote
            /// field can fill several properties.
            /// </summary>
            private readonly Dictionary<string, HashSet<PropertyInfo>> byCsId = new Dictionary<string, HashSet<PropertyInfo>>(StringComparer.OrdinalIgnoreCase);
            private readonly List<string> remoteFields = new List<string>();
            /// <summary>
            /// The first remote field registered for a property name wins; later mappings of the
            /// same property are not recorded here.
            /// </summary>
            private readonly Dictionary<string, string> csIdByLocalProperty = new Dictionary<string, string>();


            #region Object Members
            public OrderedPropertiesCache DataCache { get; }

            public MapObjectData ObjectData { get; }

            /// <summary>
            /// Remote property name = field name in remote server. 
            /// </summary>
            /// <param name="fieldName"></param>
            /// <param name="propertyInfo"></param>
            private void AddPropertyInfoToField(string fieldName, PropertyInfo propertyInfo)
            {
                HashSet<PropertyInfo> selectPropertyInfos;
                if (byCsId.ContainsKey(fieldName))
                {
                    selectPropertyInfos = byCsId[fieldName];
                }
                else
                {
                    selectPropertyInfos = new HashSet<PropertyInfo>();
                    byCsId.Add(fieldName, selectPropertyInfos);
                }
                selectPropertyInfos.Add(propertyInfo);
            }
            private void AddField(string fieldName, PropertyInfo propertyInfo)
            {
                AddPropertyInfoToField(fieldName, propertyInfo);
                remoteFields.Add(fieldName);
            }

            /// <summary>
            /// Contacts pick up the user's contact special-field mapping. Other folder types get
            /// none, so only the id, modification date and full-match fields are mapped.
            /// </summary>
            public SelectHelper(MapObjectData objectData, FolderType folderType, string accountIdFieldName) : this(objectData, folderType, folderType == FolderType.Contacts ? ClassFactory.Instance.UserSettingsLoader.Settings.Contacts : null, accountIdFieldName)
            {
            }

            public SelectHelper(MapObjectData objectData, FolderType folderType, ISpecialFieldsMapping specialFieldsMapping, string accountIdFieldName)
            {
                this.ObjectData = objectData;
                DataCache = OrderedPropertiesCache.GetDataCache(folderType);

                // Columns start with FieldObjectId and FieldModificationDate, then the full-match
                // fields, then the contact special fields.
                var id = DataCache.GetPropertyInfo("Id");
                AddField(FieldObjectId, id);
                // Also accept the record id under its configured aliases.
                foreach (var alias in Settings.Default.SyncFieldNameObjectIdAliases)
                {
                    AddPropertyInfoToField(alias, id);
                }
                // The Outlook id is mapped only for parsing, into PairedId; it is not added to the
                // selected columns.
                AddPropertyInfoToField(FieldOutlookId, DataCache.GetPropertyInfo("PairedId"));
                AddField(FieldModificationDate, DataCache.GetPropertyInfo("LastUpdated"));
                var fieldMatchList = (Utils.Nz(objectData.KeyFields).Union(Utils.Nz(objectData.DataFields))).Where(d=>d.IsFullMatch).ToArray();

                foreach (var fieldMatch in fieldMatchList)
                {
                    AddField(fieldMatch);
                }
                if (folderType == FolderType.Contacts && specialFieldsMapping != null)
                {
                    AddSpecialField(accountIdFieldName, "CompanyId");
                    AddSpecialField(specialFieldsMapping.MapPictureField, "PictureFileName");
                    // The address block is gated on the user settings' contact mapping, while the
                    // field names come from specialFieldsMapping. With the convenience constructor
                    // these are the same object.
                    if (ClassFactory.Instance.UserSettingsLoader.Settings.Contacts.MapAddressData.MapAddressType != MapAddressType.None)
                    {
                        AddSpecialField(specialFieldsMapping.MapAddressData.StreetField, "AddressStreet");
                        AddSpecialField(specialFieldsMapping.MapAddressData.CityField, "AddressCity");
                        AddSpecialField(specialFieldsMapping.MapAddressData.StateField, "AddressState");
                        AddSpecialField(specialFieldsMapping.MapAddressData.PostalCodeField, "AddressPostalCode");
                        AddSpecialField(specialFieldsMapping.MapAddressData.CountryField, "AddressCountry");
                        AddSpecialField(specialFieldsMapping.MapAddressData.POBoxField, "AddressPOBox");
                    }
                }
            }
            private void AddSpecialField(string specialFieldNameInCS, string fieldInOutlook)
            {
                if (!string.IsNullOrEmpty(specialFieldNameInCS))
                {
                    AddField(new FieldMatch() { FieldInTelraLin = specialFieldNameInCS, FieldInOutlook = fieldInOutlook });
                }
            }

            /// <summary>
            /// Registers the remote field for selects and parsing, and records the reverse mapping
            /// from the property name.
            /// </summary>
            private void AddField(FieldMatch fieldInfo)
            {
                PropertyInfo propertyInfo = DataCache.GetPropertyInfo(fieldInfo.FieldInOutlook);
                AddField(fieldInfo.FieldInTelraLin, propertyInfo);
                if (!csIdByLocalProperty.ContainsKey(propertyInfo.Name))
                {
                    csIdByLocalProperty.Add(propertyInfo.Name, fieldInfo.FieldInTelraLin);
                }
            }
            #endregion

            #region Iterators
            /// <summary>
            /// Yields fields in registration order, which is the column order of the select
            /// statement.
            /// </summary>
            public IEnumerable<string> AllRemoteFields
            {
                get
                {
                    foreach (var s in remoteFields)
                    {
                        yield return s;
                    }
                    yield break;
                }
            }

            /// <summary>
            /// Unknown names give an empty sequence rather than null, so ParseDataResponse can loop
            /// without a check.
            /// </summary>
            public IEnumerable<PropertyInfo> GetProperties(string remoteField)
            {
                if (!byCsId.ContainsKey(remoteField))
                {
                    return NoProperties;
                }
                return byCsId[remoteField];
            }

            private static IEnumerable<PropertyInfo> NoProperties
            {
                get
                {
                    yield break;
                }
            }



            #endregion
        }

        #region OAuth authentication
        /// <summary>
        /// Guards the token fields, the refresh sequence and the in-flight sign-in client. C# locks
        /// are re-entrant, so ClearSession and ApplyTokenResult can take it again while a refresh
        /// already holds it.
        /// </summary>
        private readonly object _oauthLock = new object();
        /// <summary>
        /// MinValue means no known expiry, so the next authenticated request uses any refresh token
        /// that is present.
        /// </summary>
        private DateTime _accessTokenExpiresUtc = DateTime.MinValue;
        private string _refreshToken;
        /// <summary>
        /// Set only while SignIn waits, so CancelSignIn can reach the client from another thread.
        /// </summary>
        private OAuthClient _signInClient;

        // Client id, redirect URI and scope come from the admin settings.
        private static string OAuthClientId => AdminSettings.OAuthClientId;
        private static string OAuthRedirectUri => AdminSettings.OAuthRedirectUri;
        private static string OAuthScope => AdminSettings.OAuthScope;

        /// <summary>
        /// Creates a new client on each call. A blank client id setting throws before any network
        /// work.
        /// </summary>
        private OAuthClient CreateOAuthClient()
        {
            string clientId = OAuthClientId;
            if (string.IsNullOrWhiteSpace(clientId))
            {
                throw new InvalidOperationException(Resources.OAuthClientNotConfigured);
            }
            return new OAuthClient(ApiUrl, clientId, logger);
        }

        // Called before every authenticated request: refreshes an expired access
        // token in advance when a refresh token is available.
        private void EnsureFreshAccessToken()
        {
            // Unlocked fast path: no token, no refresh token, or a token that has not yet expired
            // returns without locking.
            if (string.IsNullOrEmpty(authenticationToken)
                || string.IsNullOrEmpty(_refreshToken)
                || DateTime.UtcNow < _accessTokenExpiresUtc)
            {
                return;
            }

            lock (_oauthLock)
            {
                // Checked again under the lock: if another thread refreshed meanwhile, the expiry
                // has moved and no second refresh runs. A failed refresh is not reported here; the
                // request goes out with whatever token remains, and GetAuthenticatedQueryString
                // throws if the session was cleared.
                if (string.IsNullOrEmpty(authenticationToken) || DateTime.UtcNow < _accessTokenExpiresUtc)
                {
                    return;
                }
                RefreshAccessTokenCore();
            }
        }

        // 401 from an API call: refresh unless another thread already did.
        private bool TryRefreshAccessToken(string rejectedToken)
        {
            lock (_oauthLock)
            {
                // For example, two requests fail with token A: the first refreshes to B, and the
                // second finds B differs from A and retries without another refresh. An empty
                // current token falls through to RefreshAccessTokenCore, which then finds no
                // refresh token and returns false.
                if (!string.IsNullOrEmpty(authenticationToken) && !string.Equals(authenticationToken, rejectedToken, StringComparison.Ordinal))
                {
                    return true; // another thread already refreshed it for us
                }
                return RefreshAccessTokenCore();
            }
        }

        // Runs the refresh, returns whether a usable access token came out.
        // Without a refresh token, or when the server refuses the refresh with a
        // client error, the session is cleared.
        private bool RefreshAccessTokenCore()
        {
            if (string.IsNullOrEmpty(_refreshToken))
            {
                ClearSession();
                return false;
            }

            OAuthTokenResult result;
            try
            {
                // Network or parse errors are logged and leave the session as it is, so a later
                // request can try again.
                result = CreateOAuthClient().RefreshToken(_refreshToken);
            }
            catch (Exception ex)
            {
                logger.WriteDebugLog("OAuth refresh failed: " + ex.Message);
                return false;
            }

            if (!result.Success)
            {
                // A 4xx status other than 429 clears the session. A 429, a 5xx or another failure
                // keeps the tokens for a later attempt.
                if (result.HttpStatus >= 400 && result.HttpStatus < 500 && result.HttpStatus != 429)
                {
                    ClearSession();
                }
                return false;
            }

            ApplyTokenResult(result);
            return true;
        }

        private void ApplyTokenResult(OAuthTokenResult result)
        {
            lock (_oauthLock)
            {
                // With ExpiresIn 3600 the stored expiry is now plus 3540 seconds. ExpiresIn 30 is
                // raised to 120, giving now plus 60 seconds.
                authenticationToken = result.AccessToken;
                // Keep the rotated refresh token when the server sends one.
                if (!string.IsNullOrEmpty(result.RefreshToken)) _refreshToken = result.RefreshToken;
                // At least two minutes of lifetime, one minute taken off as margin.
                _accessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(result.ExpiresIn, 120) - 60);

                // Tokens are written to storage only when the session is meant to persist.
                // Otherwise the stored copies are removed, so nothing is restored at the next
                // Initialize.
                _preferenceStorage.PreserveAuthentication = TokenPersisted;
                if (TokenPersisted)
                {
                    _preferenceStorage.AuthenticationToken = authenticationToken;
                    _preferenceStorage.RefreshToken = _refreshToken;
                    _preferenceStorage.AccessTokenExpiresUtc = _accessTokenExpiresUtc;
                }
                else
                {
                    _preferenceStorage.AuthenticationToken = null;
                    _preferenceStorage.RefreshToken = null;
                    _preferenceStorage.AccessTokenExpiresUtc = null;
                }
            }
        }

        // Interactive sign-in through the browser. Throws OperationCanceledException
        // when the user aborts the sign-in.
        public void SignIn()
        {
            // The client is created outside the lock, so a missing client id throws before any
            // state changes.
            var client = CreateOAuthClient();
            lock (_oauthLock)
            {
                _signInClient = client;
            }

            OAuthTokenResult result;
            try
            {
                // Blocks until the browser flow finishes, is cancelled or runs past five minutes.
                // The finally clears _signInClient on every outcome, so a late CancelSignIn does
                // nothing.
                result = client.SignIn(OAuthRedirectUri, OAuthScope, TimeSpan.FromMinutes(5));
            }
            finally
            {
                lock (_oauthLock)
                {
                    _signInClient = null;
                }
            }

            if (result.Cancelled)
            {
                throw new OperationCanceledException(result.Message);
            }
            if (!result.Success)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.OAuthSignInFailed, result.Message));
            }

            // Tokens are applied before the claims are read, because ResolveUserName queries the
            // server and needs the new token.
            ApplyTokenResult(result);

            var claims = OAuthClient.ReadJwtClaims(result.AccessToken);
            // cs_user_id is preferred and sub is the fallback; GetClaim treats a blank claim as
            // missing.
            userPrivateId = GetClaim(claims, "cs_user_id") ?? GetClaim(claims, "sub");
            UserId = ResolveUserName(userPrivateId);

            _preferenceStorage.UserEmail = UserId;
            _preferenceStorage.UserPrivateId = userPrivateId;
        }

        // Abort an in-flight interactive sign-in.
        public void CancelSignIn()
        {
            OAuthClient client;
            lock (_oauthLock)
            {
                client = _signInClient;
            }
            client?.CancelSignIn();
        }

        /// <summary>
        /// Formats any claim value invariantly; null, missing or whitespace values give null.
        /// </summary>
        private static string GetClaim(Dictionary<string, object> claims, string name)
        {
            object value;
            if (claims != null && claims.TryGetValue(name, out value) && value != null)
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            return null;
        }

        // The JWT carries the id; the user name needs one data call. Falls back
        // to the stored value, then to the raw identifier.
        private string ResolveUserName(string privateId)
        {
            // If a stored "User1" meets a looked-up "user1", "User1" is kept, while a different
            // looked-up name replaces it. A non-numeric id or a failed lookup returns the stored
            // name, or the raw id when nothing is stored.
            string sessionUserName = _preferenceStorage.UserEmail;

            string lookedUpName = null;
            // Only plain-digit ids are looked up, so the id can go into the query unquoted.
            if (long.TryParse(privateId, NumberStyles.None, CultureInfo.InvariantCulture, out long id))
            {
                try
                {
                    lookedUpName = GetUserNameById(id);
                }
                catch (Exception ex)
                {
                    logger.WriteDebugLog("User name lookup failed: " + ex.Message);
                }
            }

            if (!string.IsNullOrEmpty(lookedUpName))
            {
                return string.Equals(lookedUpName, sessionUserName, StringComparison.OrdinalIgnoreCase) ? sessionUserName : lookedUpName;
            }
            return string.IsNullOrEmpty(sessionUserName) ? privateId : sessionUserName;
        }

        /// <summary>
        /// Reads the first username child, compared case-insensitively, of the User elements under
        /// the root. No match or an empty response gives null, and a non-XML response throws, which
        /// ResolveUserName catches and logs.
        /// </summary>
        private string GetUserNameById(long id)
        {
            var response = ExecuteSelectQuery($"Select username from User where Id={id.ToString(CultureInfo.InvariantCulture)}");
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var parser = new XmlParser(response);
            foreach (XmlElement userElement in parser.Root.SelectNodes("User"))
            {
                foreach (XmlNode child in userElement.ChildNodes)
                {
                    if (string.Equals(child.Name, "username", StringComparison.OrdinalIgnoreCase))
                    {
                        return child.InnerText;
                    }
                }
            }
            return null;
        }
        #endregion

        #region Field descriptors + snapshot queries
        /// <summary>
        /// True whenever a token is held, even an expired one; EnsureFreshAccessToken deals with
        /// expiry.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(authenticationToken);

        // Object list from DescribeAll; fields are taken from the given cached
        // descriptors where possible, otherwise fetched per object.
        public IEnumerable<ObjectDescriptor> GetObjectDescriptors(ObjectDescriptor[] objectDescriptors)
        {
            // Lazy iterator: DescribeAll and any Describe calls run only as the caller enumerates.
            // Cached descriptors are matched by ApiName, with the last entry winning for a
            // repeated name, and only objects whose fields were cached or fetched are yielded.
            var descriptors = new List<ObjectDescriptor>();
            ExecuteWithReAuthentication(() => descriptors.AddRange(ExecuteDescribeAllInner()));

            var dictCache = new Dictionary<string, ObjectDescriptor>();
            if (objectDescriptors != null)
            {
                foreach (var d in objectDescriptors)
                {
                    dictCache[d.ApiName] = d;
                }
            }

            for (int i = 0; i < descriptors.Count; i++)
            {
                var d = descriptors[i];
                if (d.Fields == null)
                {
                    if (dictCache.ContainsKey(d.ApiName))
                    {
                        d.Fields = dictCache[d.ApiName].Fields;
                    }
                    if (d.Fields == null)
                    {
                        // ToArray inside the wrapper makes the lazy describe run there, so a 401
                        // refreshes the token and retries this one object.
                        ExecuteWithReAuthentication(() => d.Fields = ExecuteDescribeObjectFields(d.ApiName).ToArray());
                    }
                }
                if (d.Fields != null)
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// Empty unless the scope is OwnedBySelfOnly; ConcatenateWhere then drops the empty part.
        /// </summary>
        private string GetOwnedWhere(SnapshotScope snapshotScope)
        {
            return snapshotScope == SnapshotScope.OwnedBySelfOnly ? GetOwnedBySelfSqlWhere() : "";
        }

        private RestApiClient.SelectHelper CreateSelectHelperContact(MapObjectData objectData)
        {
            return new RestApiClient.SelectHelper(objectData, FolderType.Contacts, AccountIdFieldName);
        }

        /// <summary>
        /// Looks the contact up by id, then by key fields. The match then goes through
        /// ProcessContactSnapshot, so its company name is filled the same way as in a full
        /// snapshot.
        /// </summary>
        public ContactData LookupContact(string id, MapObjectData objectData, ContactData contactData, SnapshotScope snapshotScope)
        {
            SelectHelper selectHelper = CreateSelectHelperContact(objectData);
            var matchedContact = LookupMatch(id,selectHelper,contactData, snapshotScope);
            if (matchedContact == null)
            {
                return null;
            }
            var snapshot = ProcessContactSnapshot(AsEnumerable(matchedContact));
            return snapshot.First();
        }

        /// <summary>
        /// Lazy iterator over contacts changed since the stored anchor. The anchor is saved only
        /// once the caller has enumerated to the end; stopping early keeps the old anchor, so the
        /// next run fetches those contacts again.
        /// </summary>
        public IEnumerable<ContactData> GetContactSnapshot(MapObjectData objectData, SnapshotScope snapshotScope)
        {
            string where = GetOwnedWhere(snapshotScope);
            DateTime? contactAnchor = null;
            bool anchorUpdated = false;
            if (AllowIncrementalSync)
            {
                contactAnchor = ClassFactory.Instance.DbRemoteId.GetLastAnchor(FolderType.Contacts);
                // The anchor is moved back one second and converted to local time, so
                // SerializeDate writes an offset. An anchor of 10:00:00 UTC in a -05:00 zone gives
                // the criterion "> '… 04:59:59-05'".
                if (contactAnchor != null)
                {
                    where = ConcatenateWhere(where, FieldModificationDate + ">" + ToSqlCriteria(contactAnchor.Value.ToLocalTime().AddSeconds(-1)));
                }
            }
            // Taken before the query, so the new anchor never goes past the moment the read began,
            // and changes made during the read stay inside the next window.
            var timeBeforeSnapshot = DateTime.UtcNow;
            var snapshot = GetSnapshot<ContactData>(CreateSelectHelperContact(objectData), where);
            // the company name is looked up from the account referenced by the contact
            foreach (var c in ProcessContactSnapshot(snapshot))
            {
                yield return c;

                if (AllowIncrementalSync)
                {
                    // The latest modification time seen so far becomes the candidate anchor.
                    DateTime lastModificationUtc = c.LastModificationTimeUtc.ToUniversalTime();
                    if(contactAnchor == null || contactAnchor.Value < lastModificationUtc)
                    {
                        anchorUpdated = true;
                        contactAnchor = lastModificationUtc;
                    }
                }
            }

            if(anchorUpdated && contactAnchor != null)
            {
                if(contactAnchor.Value > timeBeforeSnapshot)
                {
                    // Don't go beyond the time the snapshot started
                    contactAnchor = timeBeforeSnapshot;
                }
                ClassFactory.Instance.DbRemoteId.SetLastAnchor(FolderType.Contacts, contactAnchor);
            }
        }

        /// <summary>
        /// Fills CompanyName for contacts that have a company id but no name. Names come from
        /// dictCompanyNames, from one query per company when AccountBatchSize is at most 1, or from
        /// ResolveContactsHelper batches. Deferred contacts are held back until their batch is
        /// sent, so output order can differ from input order.
        /// </summary>
        private IEnumerable<ContactData> ProcessContactSnapshot(IEnumerable<ContactData> snapshot)
        {
            var contactSettings = ClassFactory.Instance.UserSettingsLoader.Settings.Contacts;
            var dictCompanyNames = new Dictionary<string, string>();
            // Lookups need the account id field plus a company object and a company name field in
            // the contact settings; without them, contacts pass through unchanged.
            bool doLookups = !String.IsNullOrEmpty(AccountIdFieldName) &&
                    !String.IsNullOrEmpty(contactSettings.MapCompanyObjectId) &&
                    !String.IsNullOrEmpty(contactSettings.MapCompanyField);
            var collectCompanies = AccountBatchSize <= 1 ? null :
                new ResolveContactsHelper(this, contactSettings, dictCompanyNames, AccountBatchSize);
            foreach (var c in snapshot)
            {
                bool delayed = false;
                if (doLookups && !String.IsNullOrEmpty(c.CompanyId) && String.IsNullOrEmpty(c.CompanyName))
                {
                    if (dictCompanyNames.ContainsKey(c.CompanyId))
                    {
                        // company name from the cache
                        c.CompanyName = dictCompanyNames[c.CompanyId];
                    }
                    else if (collectCompanies == null)
                    {
                        // A company with no value caches null, and ContainsKey above still finds
                        // it, so each company id is queried at most once.
                        c.CompanyName = GetFieldValue(contactSettings.MapCompanyObjectId, c.CompanyId, contactSettings.MapCompanyField, null)?.Trim();
                        dictCompanyNames[c.CompanyId] = c.CompanyName;
                    }
                    else
                    {
                        collectCompanies.Add(c);
                        delayed = true;
                    }
                }
                if (delayed)
                {
                    // With batch size 3: contacts of companies 1 and 2 are held, a contact without
                    // a company goes out at once, and when company 3 fills the batch all three
                    // held contacts come out together here.
                    foreach(var resolvedContact in collectCompanies.Dispatch(false))
                    {
                        yield return resolvedContact;
                    }
                }
                else
                {
                    yield return c;
                }
            }
            // Contacts still held when the input ends go out after one last query.
            if (collectCompanies != null)
            {
                foreach (var resolvedContact in collectCompanies.Dispatch(true))
                {
                    yield return resolvedContact;
                }
            }
        }

        /// <summary>
        /// Runs one query per id: a record that still exists with IsDeleted true returns its own
        /// id, while other ids give nothing. Repeated ids collapse in the set.
        /// </summary>
        public string[] GetDeletedIds(MapObjectData objectData, IEnumerable<string> recordIds)
        {
            var result = new HashSet<string>();
            foreach (var recordId in recordIds)
            {
                var deletedId = GetFieldValue(objectData.MapObjectId, recordId, FieldObjectId, IsDeletedFilter);
                if (!string.IsNullOrEmpty(deletedId))
                {
                    result.Add(deletedId);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Ids 7 and 9 build "Select &lt;field&gt;,&lt;id field&gt; from &lt;table&gt; where &lt;id
        /// field&gt;=7 or &lt;id field&gt;=9". Only records with both an id and a non-empty value
        /// are returned, so a missing key means no value.
        /// </summary>
        private Dictionary<string, string> GetFieldValues(string tableName, string fieldName, IEnumerable<string> recordIds)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Select ");
            sb.Append(fieldName);
            sb.Append(",");
            sb.Append(FieldObjectId);
            sb.Append(" from ");
            sb.Append(tableName);
            sb.Append(" where ");
            int count = 0;
            foreach (var recordId in recordIds)
            {
                if (count > 0)
                {
                    sb.Append(" or ");
                }
                count += 1;
                sb.Append(GetMatchById(FieldObjectId, recordId));
            }

            var output = new Dictionary<string, string>(count);
            // Don't run an empty select
            if (count > 0)
            {
                var parser = new XmlParser(ExecuteSelectQuery(sb.ToString()));
                foreach (XmlElement recordNode in parser.Root.SelectNodes(tableName))
                {
                    var id = recordNode.SelectSingleNode(FieldObjectId)?.InnerText;
                    if (!string.IsNullOrEmpty(id))
                    {
                        var recordFieldValue = recordNode.SelectSingleNode(fieldName)?.InnerText;
                        if (!string.IsNullOrEmpty(recordFieldValue))
                        {
                            output[id] = recordFieldValue;
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// The extra criterion comes first, joined by AND. Returns the text of the first
        /// table/field element, or null when there is none.
        /// </summary>
        private string GetFieldValue(string tableName, string recordId, string fieldName, string additionalWhere)
        {
            var selectQuery = $"Select {fieldName} from {tableName} where {ConcatenateWhere(additionalWhere, GetMatchById(FieldObjectId, recordId))}";
            var parser = new XmlParser(ExecuteSelectQuery(selectQuery));
            return parser.Root.SelectSingleNode(tableName + "/" + fieldName)?.InnerText;
        }

        private static string ToSqlCriteria(ulong value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        // Scopes queries to records owned by the signed-in user.
        private string GetOwnedBySelfSqlWhere()
        {
            // A user id of 42 gives "<owner field>=42". A blank owner field setting or a blank
            // user id gives no owner filter at all.
            if (string.IsNullOrWhiteSpace(FieldOwnerId) || string.IsNullOrWhiteSpace(userPrivateId))
            {
                return "";
            }
            return GetMatchById(FieldOwnerId, userPrivateId);
        }

        /// <summary>
        /// Numeric values are written bare and anything else as a quoted literal: "42" gives
        /// &lt;field&gt;=42 and "a'b" gives &lt;field&gt;='a''b'. ulong.TryParse with its default
        /// style also accepts surrounding spaces.
        /// </summary>
        private static string GetMatchById(string fieldName, string rawValue)
        {
            if (ulong.TryParse(rawValue, out var idValue))
            {
                return $"{fieldName}={ToSqlCriteria(idValue)}";
            }
            else
            {
                return $"{fieldName}={ToSqlCriteria(rawValue)}";
            }
        }

        /// <summary>
        /// Missing minutes become ":00" and a whitespace separator becomes "+": " 5" gives "+5:00",
        /// "-05" gives "-05:00", and "+05:30" is rebuilt unchanged.
        /// </summary>
        private static string FixTrailTimezone(Match match)
        {
            string sign = match.Groups["tz_s"].Value;
            if (string.IsNullOrWhiteSpace(sign))
            {
                sign = "+";
            }
            string minutes = match.Groups["tz_m"].Value;
            if (string.IsNullOrEmpty(minutes))
            {
                minutes = ":00";
            }
            return sign + match.Groups["tz"].Value + minutes;
        }

        /// <summary>
        /// Lazy: builds one new T per element named after the object, directly under the root.
        /// Success and ErrorMessage fill the IUpdateResponse members; every other child is matched
        /// case-insensitively through SelectHelper and converted by property type.
        /// </summary>
        private static IEnumerable<T> ParseDataResponse<T>(string serverResponse, SelectHelper selectHelper) where T : class, new()
        {
            ClassFactory.Instance.Logger.WriteDebugLog($"Parsing api response of {serverResponse.Length:#,##0} chars/{typeof(T).FullName}/{serverResponse.Substring(0, Math.Min(100, serverResponse.Length))}");
            var parser = new XmlParser(serverResponse);
            
            foreach (XmlElement recordNode in parser.Root.SelectNodes(selectHelper.ObjectData.MapObjectId))
            {
                var data = new T();
                IUpdateResponse updateResponse = data as IUpdateResponse;

                foreach (XmlElement fieldNode in recordNode.ChildNodes)
                {
                    bool parsed = false;
                    switch (fieldNode.Name)
                    {
                        case "Success":
                            if (updateResponse != null)
                            {
                                updateResponse.Success = string.Equals(fieldNode.InnerText, "TRUE", StringComparison.OrdinalIgnoreCase);
                                parsed = true;
                            }
                            break;
                        case "ErrorMessage":
                            if (updateResponse != null)
                            {
                                updateResponse.ErrorMessage = fieldNode.InnerText;
                                parsed = true;
                            }
                            break;
                    }

                    if (!parsed)
                    {

                        foreach (var property in selectHelper.GetProperties(fieldNode.Name))
                        {
                            var strValue = fieldNode.InnerText;
                            try
                            {
                                // A blank value is stored only into string properties; other types
                                // keep their defaults.
                                if (string.IsNullOrWhiteSpace(strValue))
                                {
                                    if (property.PropertyType == typeof(string))
                                    {
                                        property.SetValue(data, strValue);
                                    }
                                    continue;
                                }

                                object value;
                                try
                                {
                                    if (property.PropertyType == typeof(string))
                                    {
                                        value = strValue;
                                    }
                                    else if (property.PropertyType == typeof(DateTime))
                                    {
                                        // The offset is normalized by FixTrailTimezone, and
                                        // AssumeUniversal makes a value without an offset count as
                                        // UTC.
                                        value = DateTime.ParseExact(fixTrailTimezone.Replace(strValue,FixTrailTimezone),
                                            "yyyy-MM-dd HH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                                    }
                                    else
                                    {
                                        // Other types use invariant ChangeType, so "12.5" parses
                                        // as a double in any locale and non-numeric text throws.
                                        value = Convert.ChangeType(strValue, property.PropertyType, CultureInfo.InvariantCulture);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A value that fails to convert is logged and skipped. The
                                    // record is still yielded with its other properties set.
                                    ClassFactory.Instance.Logger.Log("Unable to parse \"" + strValue + "\" as type \"" + property.PropertyType.FullName + "\": " + ex.GetType().FullName + " " + ex.Message, ex);
                                    value = null;
                                }

                                if (value != null)
                                {
                                    property.SetValue(data, value);
                                }
                            }
                            catch (Exception ex)
                            {
                                ClassFactory.Instance.Logger.WriteDebugLog("Unable to set value of property \"" + property.Name + "\" as type \"" + property.PropertyType.FullName + "\" to \"" + strValue + "\" : " + ex.GetType().FullName + " " + ex.Message);
                            }

                        }
                    }
                }
                yield return data;
            }
        }


        // Escapes the query so every character, '&' and '#' too, survives the query string.
        private string ExecuteSelectQuery(string selectQuery)
        {
            string serverResponse = null;
            // "Select Name from Account where Name='A&B'" is sent as
            // selectQuery=Select%20Name%20from%20Account%20where%20Name%3D%27A%26B%27.
            string uriEncodedSelect = Uri.EscapeDataString(selectQuery);
            // The one-argument wrapper repeats the query once after a refresh on 401 and rethrows
            // other errors.
            ExecuteWithReAuthentication(
                () => { serverResponse = GetServerResponse("Query", "selectQuery=" + uriEncodedSelect); });

            return serverResponse;
        }

        /// <summary>
        /// Lazy generator that pages with OFFSET until a page adds no records. If the first
        /// response has 500 records, "… OFFSET 500" returns 120 and "… OFFSET 620" returns none,
        /// the loop ends after three queries. Yields nothing when the helper has no columns or no
        /// object name.
        /// </summary>
        private IEnumerable<T> GetSnapshot<T>(SelectHelper selectHelper, string where) where T : class, new()
        {
            var columnsCommaSeparated = string.Join(",", selectHelper.AllRemoteFields);
            var remoteObjectName = selectHelper.ObjectData.MapObjectId;
            if (!(string.IsNullOrEmpty(columnsCommaSeparated) || string.IsNullOrEmpty(remoteObjectName)))
            {
                // A missing filter becomes "<id field>>0", so every select carries a where clause.
                if (string.IsNullOrEmpty(where))
                {
                    where = FieldObjectId + ">0";
                }
                var whereClause = string.IsNullOrEmpty(where) ? "" : " where " + where;

                var selectStatement = $"Select {columnsCommaSeparated} from {remoteObjectName}{whereClause}";
                

                int totalRecords = 0;
                int queryAttempts = 0;
                int recordsBeforeAttempt;
                do
                {
                    queryAttempts += 1;
                    recordsBeforeAttempt = totalRecords;
                    var query = selectStatement;
                    if (totalRecords > 0)
                    {
                        // further pages via OFFSET
                        if (!EnableOffsetFunctionality) break;
                        query += " OFFSET " + totalRecords.ToString(CultureInfo.InvariantCulture);
                    }

                    // Each further page is requested only after the caller has consumed the
                    // previous one, since records are yielded as they are parsed.
                    string serverResponse = ExecuteSelectQuery(query);
                    if (!string.IsNullOrEmpty(serverResponse))
                    {
                        foreach (T item in ParseDataResponse<T>(serverResponse, selectHelper))
                        {
                            yield return item;
                            totalRecords += 1;
                        }
                    }

                } while (totalRecords > recordsBeforeAttempt);

                ClassFactory.Instance.Logger.WriteDebugLog($"Parsed {totalRecords:#,##0} records in {queryAttempts:#,##0} attempts/{typeof(T).FullName}");

                yield break;
            }
        }

        /// <summary>
        /// Single quotes are doubled: it's becomes 'it''s'.
        /// </summary>
        private static string ToSqlCriteria(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Uses SerializeDate, so a local time carries an hours-only offset inside the quotes.
        /// </summary>
        private static string ToSqlCriteria(DateTime value)
        {

            var formattedDate = SerializeDate(value,false);

            return ToSqlCriteria(formattedDate);
        }

        private static string ConcatenateWhere(string where1, string where2, string where3)
        {
            return ConcatenateWhere(ConcatenateWhere(where1, where2), where3);
        }

        /// <summary>
        /// Blank parts are dropped: ("", "A=1") gives "A=1" and ("A=1", "B=2") gives "A=1 AND B=2".
        /// Parts are joined without parentheses.
        /// </summary>
        private static string ConcatenateWhere(string where1, string where2)
        {
            if (!string.IsNullOrWhiteSpace(where1))
            {
                if (!string.IsNullOrWhiteSpace(where2))
                {
                    return where1 + " AND " + where2;
                }
                return where1;
            }
            return where2;
        }

        /// <summary>
        /// Builds an AND of equality criteria over all full-match key fields, using the object's
        /// current values. A key without a property or a value gives null, so no key lookup runs.
        /// Values that are neither string nor DateTime are unboxed as ulong; a value boxed as
        /// another type throws, and the catch logs it and returns null.
        /// </summary>
        private string GetKeyWhere(SelectHelper helper, object data)
        {
            try
            {
                string keyWhere = null;
                foreach (var item in helper.ObjectData.KeyFields.Where(fm => fm.IsFullMatch))
                {
                    string fieldName = item.FieldInTelraLin;
                    var property = helper.GetProperties(fieldName).FirstOrDefault();
                    if (property == null) return null;

                    var value = property.GetValue(data);
                    if (value == null) return null;

                    string valueCriteria;
                    if (property.PropertyType == typeof(string))
                    {
                        valueCriteria = ToSqlCriteria((string)value);
                    }
                    else if (property.PropertyType == typeof(DateTime))
                    {
                        valueCriteria = ToSqlCriteria((DateTime)value);
                    }
                    else // Assume it is a numeric reference
                    {
                        valueCriteria = ToSqlCriteria((ulong)value);
                    }
                    keyWhere = ConcatenateWhere(keyWhere, ProcessReservedWord(fieldName) + "=" + valueCriteria);
                }

                return keyWhere;
            }
            catch (Exception ex)
            {
                logger.Log(ex);
                return null;
            }
        }

        private static SelectHelper CreateSelectHelperEvents(MapObjectData objectData)
        {
            return new RestApiClient.SelectHelper(objectData, FolderType.Calendar, null);
        }

        public EventData LookupEvent(string id, MapObjectData objectData, EventData eventData, SnapshotScope snapshotScope)
        {
            SelectHelper selectHelper = CreateSelectHelperEvents(objectData);
            return LookupMatch(id, selectHelper, eventData, GetEventsSnapshotScope(snapshotScope));

        }

        internal static SnapshotScope GetEventsSnapshotScope(SnapshotScope suggestedSnapshotScope)
        {
            // Events are always scoped to the signed-in user.
            return SnapshotScope.OwnedBySelfOnly;
        }

        /// <summary>
        /// Tries the id first, then the key fields, both within the owner scope, and takes only the
        /// first match of each. Returns null when neither finds a record.
        /// </summary>
        private T LookupMatch<T>(string id, SelectHelper selectHelper, T data, SnapshotScope snapshotScope) where T : class, new()
        {
            T match = null;
            if (!string.IsNullOrEmpty(id))
            {
                match = GetSnapshot<T>(selectHelper,
                        ConcatenateWhere(GetOwnedWhere(snapshotScope), GetMatchById(FieldObjectId, id)))
                        .FirstOrDefault();
            }

            if (match == null && data != null)
            {
                string keyWhere = GetKeyWhere(selectHelper, data);
                if (!string.IsNullOrEmpty(keyWhere))
                {
                    match = GetSnapshot<T>(selectHelper, ConcatenateWhere(GetOwnedWhere(snapshotScope), keyWhere))
                            .FirstOrDefault();
                }
            }

            return match;
        }

        /// <summary>
        /// Selects events that overlap the window, starting before the max and ending after the
        /// min. The client-side filter repeats this with strict comparisons, so an event ending
        /// exactly at dateTimeMin is excluded. Without mappings for both StartDate and EndDate, no
        /// query runs and the result is empty.
        /// </summary>
        public IEnumerable<EventData> GetEvents(MapObjectData objectData, SnapshotScope snapshotScope, DateTime dateTimeMin, DateTime dateTimeMax)
        {
            SelectHelper selectHelper = CreateSelectHelperEvents(objectData);
            var fieldStartDate = ProcessReservedWord(selectHelper.ApiFieldByLocalField("StartDate"));
            var fieldEndDate = ProcessReservedWord(selectHelper.ApiFieldByLocalField("EndDate"));
            if (!string.IsNullOrEmpty(fieldStartDate) && !string.IsNullOrEmpty(fieldEndDate))
            {
                string whereDate = ConcatenateWhere(fieldStartDate + "<" + ToSqlCriteria(dateTimeMax), GetOwnedWhere(GetEventsSnapshotScope(snapshotScope)), fieldEndDate + ">" + ToSqlCriteria(dateTimeMin));
                return GetSnapshot<EventData>(selectHelper, whereDate)
                    .Where(d => d.EndDate > dateTimeMin && d.StartDate < dateTimeMax);
            }
            return new EventData[] { }; // empty
        }

        private static IEnumerable<T> AsEnumerable<T>()
        {
            yield break;
        }

        private static string ProcessReservedWord(string fieldName)
        {
            // Returns the name unchanged, null included, so an unmapped date field in GetEvents
            // still reaches its emptiness check as null.
            return fieldName;
        }

        // Id of the first record whose given field equals the value.
        public string GetObjectId(string apiTableName, string apiFieldName, string apiFieldValue)
        {
            // The helper has no field mappings, so only the id and modification date columns are
            // selected. The value is quoted, and the first record's Id is returned, or null when
            // nothing matches.
            SelectHelper selectHelper = new RestApiClient.SelectHelper(new MapObjectData { MapObjectId = apiTableName }, FolderType.Undefined, null);
            return GetSnapshot<ApiDataEntity>(selectHelper, apiFieldName + "=" + ToSqlCriteria(apiFieldValue)).Select(v => v.Id).FirstOrDefault();
        }

        // Object and field names are validated before they reach a query.
        private static void ValidateApiName(string name, string parameterName)
        {
            if (string.IsNullOrEmpty(name) || !SafeApiName.IsMatch(name))
            {
                throw new ArgumentException("Invalid API name: " + name, parameterName);
            }
        }

        /// <summary>
        /// Clearing first means a retry after a 401 starts from an empty list.
        /// </summary>
        public IList<FieldDescriptor> GetObjectFields(string objectName)
        {
            ValidateApiName(objectName, "objectName");
            var fields = new List<FieldDescriptor>();
            ExecuteWithReAuthentication(() =>
            {
                fields.Clear();
                fields.AddRange(ExecuteDescribeObjectFields(objectName));
            });
            return fields;
        }

        /// <summary>
        /// Fields Id and Name with maxRecords 50 and offset 100 on Contact give "Select Id,Name
        /// from Contact where &lt;id field&gt;&gt;0 limit 50 offset 100". Object and field names go
        /// through ValidateApiName, while the where text is used as given. A zero or negative limit
        /// or offset adds nothing.
        /// </summary>
        public IList<IDictionary<string, string>> QueryRecords(string objectName, string[] fields, string where, int maxRecords, int offset = 0)
        {
            ValidateApiName(objectName, "objectName");
            if (fields == null || fields.Length == 0)
            {
                throw new ArgumentException("At least one field is required.", "fields");
            }
            foreach (var field in fields)
            {
                ValidateApiName(field, "fields");
            }

            var query = "Select " + string.Join(",", fields) + " from " + objectName +
                        " where " + (string.IsNullOrWhiteSpace(where) ? FieldObjectId + ">0" : where);
            if (maxRecords > 0)
            {
                query += " limit " + maxRecords.ToString(CultureInfo.InvariantCulture);
            }
            if (offset > 0)
            {
                query += " offset " + offset.ToString(CultureInfo.InvariantCulture);
            }
            return ParseRecords(ExecuteSelectQuery(query), objectName);
        }

        // Inserts one record through DataAction and returns its new id.
        // Multi-lookup fields are passed as "<field>,true---" entries.
        public string InsertRecord(string objectName, IDictionary<string, string> fieldValues, IEnumerable<string> multiLookupFields = null)
        {
            // Builds a one-row body in the dictionary's order and posts it as an insert matched on
            // the id field. Null values are sent as empty elements, and each field name is
            // validated as it is written.
            ValidateApiName(objectName, "objectName");
            if (fieldValues == null || fieldValues.Count == 0)
            {
                throw new ArgumentException("No field values.", "fieldValues");
            }

            var body = new StringBuilder();
            using (var writer = XmlWriter.Create(new StringWriter(body), new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Data");
                writer.WriteStartElement(objectName);
                foreach (var pair in fieldValues)
                {
                    ValidateApiName(pair.Key, "fieldValues");
                    writer.WriteElementString(pair.Key, ProtectHtmlNamedEntities(pair.Value ?? ""));
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            var query = "action=insert&matchingFieldName=" + FieldObjectId;
            // Only lookup fields that also have a value are listed. Tags and Owners give
            // "Tags,true---Owners,true---", which is then escaped into the query string.
            var multiRelationshipParts = (multiLookupFields ?? Enumerable.Empty<string>())
                .Where(f => fieldValues.ContainsKey(f))
                .Select(f => { ValidateApiName(f, "multiLookupFields"); return f + ",true---"; })
                .ToList();
            if (multiRelationshipParts.Count > 0)
            {
                query += "&multiRelationshipsFieldsDataString=" + Uri.EscapeDataString(string.Concat(multiRelationshipParts));
            }

            string url = GetAuthenticatedQueryString("DataAction/" + objectName, query);
            // A rejected document comes back as 400 with the server's reason in the body.
            string response = null;
            try
            {
                ExecuteWithReAuthentication(() => { response = GetServerResponseRaw(url, body.ToString()); });
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 passes through ExecuteWithReAuthentication as a WebException. The reason
                // comes from an ErrorMessage element in the body, or else from a status
                // description other than the generic "Bad Request".
                string responseBody = null;
                try
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        responseBody = reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    // No readable body: fall back on the HTTP status line below.
                }

                string serverMessage = null;
                try
                {
                    ParseRecords(responseBody, objectName).FirstOrDefault()?.TryGetValue("ErrorMessage", out serverMessage);
                }
                catch (Exception)
                {
                    // Non-XML rejection body: the status line below carries it.
                }
                string statusText = (ex.Response as HttpWebResponse)?.StatusDescription;
                if (string.IsNullOrWhiteSpace(serverMessage) && !string.IsNullOrWhiteSpace(statusText)
                    && !string.Equals(statusText, "Bad Request", StringComparison.OrdinalIgnoreCase))
                {
                    serverMessage = statusText;
                }

                logger.Log("DataAction insert " + objectName + " rejected: " + (serverMessage ?? "(no reason given)"), ex);
                logger.WriteDebugLog("REJECTED DataAction insert " + objectName + ": " + serverMessage + "\r\n" + url, body.ToString());
                // Both logs keep the request body. The thrown message is the server's reason when
                // one was found, otherwise a generic text with the exception message.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(serverMessage)
                    ? "TelraLin rejected the " + objectName + " record (" + ex.Message + ")."
                    : serverMessage, ex);
            }

            var record = ParseRecords(response, objectName).FirstOrDefault();
            if (record == null)
            {
                throw new InvalidOperationException("The server did not confirm the insert of the " + objectName + " record.");
            }

            string success;
            // A response without a Success element is treated as success; only an explicit
            // non-true value fails.
            if (record.TryGetValue("Success", out success) && !string.Equals(success, "true", StringComparison.OrdinalIgnoreCase))
            {
                string message;
                record.TryGetValue("ErrorMessage", out message);
                throw new InvalidOperationException(string.IsNullOrEmpty(message)
                    ? "The server rejected the " + objectName + " record." : message);
            }

            string id;
            // The aliases are tried in settings order, and the first non-blank one wins.
            if (!record.TryGetValue(FieldObjectId, out id) || string.IsNullOrWhiteSpace(id))
            {
                // The new id may come back under one of the configured aliases.
                foreach (var alias in Settings.Default.SyncFieldNameObjectIdAliases)
                {
                    if (record.TryGetValue(alias, out id) && !string.IsNullOrWhiteSpace(id))
                    {
                        break;
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidOperationException("The server did not return the id of the new " + objectName + " record.");
            }
            return id;
        }

        // Escapes the '&' that starts a named entity reference other than the
        // XML ones, so the server does not read it as an entity.
        internal static string ProtectHtmlNamedEntities(string value)
        {
            // Strings without '&' are returned unchanged, null and empty included.
            if (string.IsNullOrEmpty(value) || value.IndexOf('&') < 0)
            {
                return value;
            }
            // Example: "&nbsp;" becomes "&amp;nbsp;", while "&amp;" and "&lt;" stay; the result is
            // then escaped again by the XML writer.
            return HtmlNamedEntity.Replace(value, "&amp;");
        }

        public string CurrentUserId => userPrivateId;

        // Attaches a file to a record; the body is a JSON string holding the
        // byte values as an array.
        public void UploadRecordFile(string objectName, string fieldName, string recordId, string fileName, byte[] data)
        {
            ValidateApiName(objectName, "objectName");
            ValidateApiName(fieldName, "fieldName");
            long numericId;
            if (!long.TryParse(recordId, NumberStyles.None, CultureInfo.InvariantCulture, out numericId))
            {
                throw new ArgumentException("The record id must be numeric: " + recordId, "recordId");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Same body shape as UploadFile: bytes 1, 2 and 255 become "[1,2,255]" in quotes.
            // NumberStyles.None above rejects record ids such as "+5" or " 5".
            var body = new StringBuilder(data.Length * 4 + 4);
            body.Append('"').Append('[');
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) body.Append(',');
                body.Append(data[i].ToString(CultureInfo.InvariantCulture));
            }
            body.Append(']').Append('"');
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body.ToString());

            // A null file name is sent as "file"; object and field names have passed
            // ValidateApiName and go in as they are.
            string queryString = "fileName=" + Uri.EscapeDataString(fileName ?? "file") +
                                 "&objectName=" + objectName +
                                 "&fieldName=" + fieldName +
                                 "&recGUID=" + numericId.ToString(CultureInfo.InvariantCulture);

            ExecuteWithReAuthentication(() =>
            {
                // The URL is built inside the action, so a retry after a 401 rebuilds it with a
                // fresh token check. The five-minute timeouts allow for large files. The response
                // body is read and ignored, and an HTTP error throws from ReadResponse.
                Uri uri = new Uri(ApiUrl, GetAuthenticatedQueryString("UploadFile", queryString));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                request.Timeout = 300000;
                request.ReadWriteTimeout = 300000;
                ApplyAuthorization(request);
                request.ContentLength = bodyBytes.Length;
                logger.WriteDebugLog($"POST UploadFile {objectName}.{fieldName} record {numericId}: {data.Length} bytes");
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }
                ReadResponse(request);
            });
        }

        // Turns a Query response document into one field-value dictionary per
        // object element.
        private static IList<IDictionary<string, string>> ParseRecords(string serverResponse, string objectName)
        {
            // Empty input gives an empty list without parsing. Field names are case-insensitive, a
            // repeated child element overwrites the earlier value, and text and comment nodes are
            // ignored.
            var records = new List<IDictionary<string, string>>();
            if (string.IsNullOrEmpty(serverResponse))
            {
                return records;
            }

            var parser = new XmlParser(serverResponse);
            foreach (XmlElement objectNode in parser.Root.SelectNodes(objectName))
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlNode child in objectNode.ChildNodes)
                {
                    if (child is XmlElement)
                    {
                        row[child.Name] = child.InnerText;
                    }
                }
                records.Add(row);
            }
            return records;
        }

        /// <summary>
        /// Returns deleted contacts in the owner scope within the recent-deletions window; no
        /// incremental anchor is applied.
        /// </summary>
        public IEnumerable<ContactData> GetDeletedContacts(MapObjectData objectData, SnapshotScope snapshotScope)
        {
            // With ApiDaysDeletedQuery 30 the filter is "IsDeleted=true and
            // ModificationDate>Last30Days". The column name there is the literal ModificationDate,
            // not FieldModificationDate.
            string where = ConcatenateWhere(GetOwnedWhere(snapshotScope), DeletedWhere);
            return GetSnapshot<ContactData>(CreateSelectHelperContact(objectData), where);
        }

        // Records deleted within the last ApiDaysDeletedQuery days.
        private string DeletedWhere => string.Format(CultureInfo.InvariantCulture,
            "{0}=true and ModificationDate>Last{1}Days", IsDeletedFieldName, ApiDaysDeletedQuery);

        /// <summary>
        /// Events are always owner-scoped through GetEventsSnapshotScope, whatever scope is passed.
        /// </summary>
        public IEnumerable<EventData> GetDeletedEvents(MapObjectData objectData, SnapshotScope snapshotScope)
        {
            string where = ConcatenateWhere(GetOwnedWhere(GetEventsSnapshotScope(snapshotScope)), DeletedWhere);
            return GetSnapshot<EventData>(CreateSelectHelperEvents(objectData), where);
        }
        #endregion

        #region Settings

        /// <summary>
        /// Number of days DeletedWhere puts into its LastNDays criterion.
        /// </summary>
        public int ApiDaysDeletedQuery { get; set; } = Settings.Default.ApiDaysDeletedQuery;
        /// <summary>
        /// When false, UploadFile does nothing and DownloadFile returns null; UploadRecordFile does
        /// not check it.
        /// </summary>
        public bool FileInteractionsEnabled { get; set; } = true;
        /// <summary>
        /// When false, GetContactSnapshot neither filters by the stored anchor nor updates it.
        /// </summary>
        public bool AllowIncrementalSync { get; set; } = true;
        /// <summary>
        /// Decides whether ApplyTokenResult writes tokens to preference storage; Initialize loads
        /// it from the stored preference.
        /// </summary>
        public bool TokenPersisted { get; set; }
        /// <summary>
        /// A value of 1 or less makes ProcessContactSnapshot look up company names with one query
        /// per company.
        /// </summary>
        public int AccountBatchSize { get; set; } = Settings.Default.RestApiFieldLookupBatchSize;

        #endregion

        // Defers contacts whose company name is missing so that the companies of
        // several contacts are looked up in one query of up to AccountBatchSize ids.
        private class ResolveContactsHelper
        {
            private readonly RestApiClient _client;
            /// <summary>
            /// Company ids of the held contacts. Dispatch flushes once this reaches the batch size,
            /// and several contacts of one company count once.
            /// </summary>
            private readonly HashSet<string> deferredCompanyIds = new HashSet<string>();
            private readonly HashSet<ContactData> deferredContacts = new HashSet<ContactData>();
            private readonly int _batchSize;
            private readonly SyncParameters _contactSettings;
            /// <summary>
            /// Shared with ProcessContactSnapshot, so names resolved in one batch serve later
            /// contacts of the same company.
            /// </summary>
            private readonly Dictionary<string, string> _companyNames;

            public ResolveContactsHelper(RestApiClient client, SyncParameters contactSettings,
                Dictionary<string, string> companyNames, int batchSize)
            {
                _client = client;
                _batchSize = batchSize;
                _contactSettings = contactSettings;
                _companyNames = companyNames;
            }

            public void Add(ContactData data)
            {
                deferredCompanyIds.Add(data.CompanyId);
                deferredContacts.Add(data);
            }

            public bool Contains(ContactData data)
            {
                return deferredContacts.Contains(data);
            }

            public IEnumerable<ContactData> Dispatch(bool final)
            {
                // final forces a query even for a partial batch. With no held ids, GetFieldValues
                // runs no query and nothing is yielded.
                if (final || deferredCompanyIds.Count >= _batchSize)
                {
                    var values = _client.GetFieldValues(_contactSettings.MapCompanyObjectId,
                        _contactSettings.MapCompanyField, deferredCompanyIds);

                    var contacts = deferredContacts.ToArray();  // build array before clearing the hashset
                    deferredContacts.Clear();
                    deferredCompanyIds.Clear();
                    foreach (var c in contacts)
                    {
                        // Companies missing from the result get an empty name, which is cached so
                        // they are not queried again.
                        string companyName = values.ContainsKey(c.CompanyId) ? values[c.CompanyId] : "";
                        // deliver present and missing results, remember them for other contacts
                        _companyNames[c.CompanyId] = companyName;
                        c.CompanyName = companyName;
                        yield return c;
                    }
                }
            }
        }

    }

}
