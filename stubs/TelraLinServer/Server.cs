// Stand-in for the TelraLin API server (DescribeAll, Describe/{Object}, Query, DataAction/{Object},
// UploadFile, DownloadFile) and its OAuth sign-in, on an HttpListener at 127.0.0.1. The data comes
// from the shipped seed (or a data file) and every change is written back to the data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraLin.Stubs.TelraLinServer
{
    public sealed class Server : IDisposable
    {
        private readonly object _gate = new object();
        private readonly string _dataFile;
        private readonly DataStore _store;
        private readonly OAuth _oauth;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private volatile HttpListener _listener;
        private Thread _loop;

        /// <param name="port">Port on 127.0.0.1; 0 picks a free one.</param>
        /// <param name="dataFile">Where the data is kept; created from the seed when missing. Null keeps it in memory.</param>
        /// <param name="seedFile">Seed to start from; null is the seed.json shipped with the server.</param>
        public Server(int port, string dataFile, string seedFile = null)
        {
            Port = port > 0 ? port : FreePort();
            _dataFile = dataFile;
            _oauth = new OAuth(BaseUrl);
            if (dataFile != null && File.Exists(dataFile))
            {
                _store = DataStore.Load(File.ReadAllText(dataFile, Encoding.UTF8), false);
            }
            else
            {
                _store = DataStore.Load(ReadSeed(seedFile), true);
                if (dataFile != null) { _store.Save(dataFile); }
            }
        }

        public int Port { get; }

        /// <summary>The add-in's ApiUrl: http://127.0.0.1:&lt;port&gt;/api/.</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/api/";

        /// <summary>Most records one Query answers when the statement has no limit.</summary>
        public int PageSize { get; set; } = 200;

        /// <summary>Where one line per request is written; null writes nothing.</summary>
        public TextWriter Log { get; set; }

        public void Start()
        {
            if (_listener != null) { return; }
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            HttpListener listener = _listener;
            _loop = new Thread(() => Listen(listener)) { IsBackground = true, Name = "TelraLinServer" };
            _loop.Start();
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null) { return; }
            try { listener.Close(); } catch (ObjectDisposedException) { }
            _loop?.Join(5000);
            _loop = null;
        }

        public void Dispose() => Stop();

        // ---------------------------------------------------------------- for tests

        /// <summary>Copies of the records of <paramref name="objectName"/>, deleted ones only when asked.</summary>
        public IList<IDictionary<string, string>> GetRecords(string objectName, bool includeDeleted = false)
        {
            lock (_gate)
            {
                ObjectDef obj = _store.Object(objectName) ?? throw new ArgumentException("Unknown object " + objectName, nameof(objectName));
                return obj.Records.Where(r => includeDeleted || !DataStore.IsDeleted(obj, r))
                    .Select(r => (IDictionary<string, string>)new Dictionary<string, string>(r, StringComparer.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>Sets fields of a record (IsDeleted "true" deletes it) and touches its ModificationDate,
        /// as an edit by a TelraLin user does.</summary>
        public void ChangeRecord(string objectName, string id, IDictionary<string, string> values)
        {
            lock (_gate)
            {
                ObjectDef obj = _store.Object(objectName) ?? throw new ArgumentException("Unknown object " + objectName, nameof(objectName));
                var record = obj.Records.Single(r => r[DataStore.IdField] == id);
                foreach (var pair in values) { record[pair.Key] = pair.Value; }
                DataActions.Touch(obj, record);
                if (_dataFile != null) { _store.Save(_dataFile); }
            }
        }

        /// <summary>The bytes stored on a File field of a record, or null.</summary>
        public byte[] GetFile(string objectName, string fieldName, string recordId)
        {
            lock (_gate)
            {
                ObjectDef obj = _store.Object(objectName);
                FieldDef field = obj?.Field(fieldName);
                long id;
                if (field == null || !long.TryParse(recordId, NumberStyles.None, CultureInfo.InvariantCulture, out id)) { return null; }
                return _store.FindFile(obj, field, id)?.Content?.ToArray();
            }
        }

        /// <summary>Every access token issued so far is refused from now on (401), as if it had expired.</summary>
        public void ExpireAccessTokens()
        {
            lock (_gate) { _oauth.ExpireAccessTokens(); }
        }

        /// <summary>Every refresh token issued so far is refused from now on (invalid_grant).</summary>
        public void RevokeRefreshTokens()
        {
            lock (_gate) { _oauth.RevokeRefreshTokens(); }
        }

        // ---------------------------------------------------------------- serving

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string ReadSeed(string seedFile)
        {
            if (seedFile != null) { return File.ReadAllText(seedFile, Encoding.UTF8); }
            string beside = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location) ?? ".", "seed.json");
            if (File.Exists(beside)) { return File.ReadAllText(beside, Encoding.UTF8); }
            using (Stream s = typeof(Server).Assembly.GetManifestResourceStream("TelraLinServer.seed.json"))
            using (var reader = new StreamReader(s ?? throw new FileNotFoundException("seed.json not found"), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private void Listen(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException) when (ReferenceEquals(_listener, listener))
                {
                    continue;
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private sealed class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body = new byte[0];
            public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

            public Reply Text(int status, string contentType, string text)
            {
                Status = status;
                ContentType = contentType;
                Body = Encoding.UTF8.GetBytes(text ?? "");
                return this;
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Reply reply;
            try
            {
                reply = Route(request);
            }
            catch (Exception ex)
            {
                reply = new Reply().Text(500, "text/plain; charset=utf-8", "Server error: " + ex);
            }

            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                foreach (var header in reply.Headers) { response.AddHeader(header.Key, header.Value); }
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
            }

            TextWriter log = Log;
            if (log != null)
            {
                string url = request.RawUrl ?? "";
                lock (log) { log.WriteLine("{0} {1} -> {2}", request.HttpMethod, url.Length > 300 ? url.Substring(0, 300) + "..." : url, reply.Status); log.Flush(); }
            }
        }

        private Reply Route(HttpListenerRequest request)
        {
            string path = HttpUtil.PathOf(request.RawUrl);
            var query = HttpUtil.ParseForm(HttpUtil.QueryOf(request.RawUrl));
            if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                return new Reply().Text(404, "text/plain; charset=utf-8", "Not found: " + path);
            }
            string[] segments = path.Substring("/api/".Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string route = segments.Length > 0 ? segments[0].ToLowerInvariant() : "";
            string method = request.HttpMethod.ToUpperInvariant();

            if (route == "oauth" && segments.Length == 2)
            {
                string endpoint = segments[1].ToLowerInvariant();
                if (endpoint == "authorize" && method == "GET") { return Authorize(query); }
                if (endpoint == "token" && method == "POST") { return Token(ReadBody(request)); }
                return new Reply().Text(endpoint == "authorize" || endpoint == "token" ? 405 : 404, "text/plain; charset=utf-8", "Not here: " + path);
            }

            long userId;
            string authError;
            bool insufficientScope;
            lock (_gate) { userId = _oauth.Authenticate(request.Headers["Authorization"], out authError, out insufficientScope); }
            if (userId == 0)
            {
                var denied = new Reply().Text(insufficientScope ? 403 : 401, "application/json; charset=utf-8",
                    _json.Serialize(new Dictionary<string, object> { { "error", insufficientScope ? "insufficient_scope" : "invalid_token" }, { "error_description", authError } }));
                denied.Headers.Add(new KeyValuePair<string, string>("WWW-Authenticate",
                    "Bearer error=\"" + (insufficientScope ? "insufficient_scope" : "invalid_token") + "\", error_description=\"" + authError + "\""));
                return denied;
            }

            switch (route)
            {
                case "describeall" when segments.Length == 1 && method == "GET":
                    return DescribeAll();
                case "describe" when segments.Length == 2 && method == "GET":
                    return Describe(segments[1]);
                case "query" when segments.Length == 1 && method == "GET":
                    return Query(query);
                case "dataaction" when segments.Length == 2 && method == "POST":
                    return DataAction(segments[1], query, ReadBody(request), userId);
                case "uploadfile" when segments.Length == 1 && method == "POST":
                    return UploadFile(query, ReadBody(request));
                case "downloadfile" when segments.Length == 1 && method == "GET":
                    return DownloadFile(query);
                case "describeall":
                case "describe":
                case "query":
                case "dataaction":
                case "uploadfile":
                case "downloadfile":
                    return new Reply().Text(method == "GET" || method == "POST" ? 404 : 405, "text/plain; charset=utf-8", "Not here: " + method + " " + path);
                default:
                    return new Reply().Text(404, "text/plain; charset=utf-8", "Not found: " + path);
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Param(IDictionary<string, string> query, string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : null;
        }

        // ---------------------------------------------------------------- OAuth

        private Reply Authorize(IDictionary<string, string> query)
        {
            string error;
            string location;
            lock (_gate) { location = _oauth.Authorize(query, _store, out error); }
            if (location == null)
            {
                return new Reply().Text(400, "text/plain; charset=utf-8", error);
            }
            var reply = new Reply().Text(302, "text/plain; charset=utf-8", "Redirecting to " + location);
            reply.Headers.Add(new KeyValuePair<string, string>("Location", location));
            return reply;
        }

        private Reply Token(string body)
        {
            string json;
            int status;
            lock (_gate) { status = _oauth.Token(HttpUtil.ParseForm(body), out json); }
            var reply = new Reply().Text(status, "application/json; charset=utf-8", json);
            reply.Headers.Add(new KeyValuePair<string, string>("Cache-Control", "no-store"));
            reply.Headers.Add(new KeyValuePair<string, string>("Pragma", "no-cache"));
            return reply;
        }

        // ---------------------------------------------------------------- metadata

        private Reply DescribeAll()
        {
            List<Dictionary<string, object>> objects;
            lock (_gate)
            {
                objects = _store.Objects.Select(o => new Dictionary<string, object> { { "APIName", o.Name }, { "Label", o.Label } }).ToList();
            }
            return new Reply().Text(200, "application/json; charset=utf-8", _json.Serialize(objects));
        }

        private Reply Describe(string objectName)
        {
            Dictionary<string, object> answer = null;
            lock (_gate)
            {
                ObjectDef obj = _store.Object(objectName);
                if (obj != null)
                {
                    answer = new Dictionary<string, object>
                    {
                        { "APIName", obj.Name },
                        { "Label", obj.Label },
                        { "Fields", obj.Fields.Select(DataStore.FieldJson).ToList() },
                    };
                }
            }
            return answer == null
                ? new Reply().Text(404, "application/json; charset=utf-8", _json.Serialize(new Dictionary<string, object> { { "error", "Unknown object '" + objectName + "'." } }))
                : new Reply().Text(200, "application/json; charset=utf-8", _json.Serialize(answer));
        }

        // ---------------------------------------------------------------- data

        private Reply Query(IDictionary<string, string> query)
        {
            string statement = Param(query, "selectQuery");
            if (string.IsNullOrWhiteSpace(statement))
            {
                return XmlError("selectQuery is missing.");
            }
            try
            {
                string xml;
                lock (_gate) { xml = QueryEngine.Execute(_store, statement, PageSize); }
                return new Reply().Text(200, "application/xml; charset=utf-8", xml);
            }
            catch (RequestException ex)
            {
                return XmlError(ex.Message);
            }
        }

        private static Reply XmlError(string message) =>
            new Reply().Text(400, "application/xml; charset=utf-8", Xml.Error(message));

        private Reply DataAction(string objectName, IDictionary<string, string> query, string body, long userId)
        {
            try
            {
                string xml;
                lock (_gate)
                {
                    bool changed;
                    xml = DataActions.Apply(_store, objectName, query, body, userId, out changed);
                    if (changed) { Save(); }
                }
                return new Reply().Text(200, "application/xml; charset=utf-8", xml);
            }
            catch (RequestException ex)
            {
                // The rejected document: 400 with the reason where InsertRecord reads it.
                return new Reply().Text(400, "application/xml; charset=utf-8", Xml.Row(objectName, new[]
                {
                    new KeyValuePair<string, string>("Success", "false"),
                    new KeyValuePair<string, string>("ErrorMessage", ex.Message),
                }));
            }
        }

        private void Save()
        {
            if (_dataFile != null) { _store.Save(_dataFile); }
        }

        /// <summary>
        /// POST UploadFile?fileName=&amp;objectName=&amp;fieldName=&amp;recGUID=; the body is a JSON string
        /// holding the byte values as an array, e.g. "[1,2,255]" with the quotes.
        /// </summary>
        private Reply UploadFile(IDictionary<string, string> query, string body)
        {
            byte[] content = ParseByteArray(body);
            if (content == null)
            {
                return JsonError(400, "The body is not a JSON array of byte values.");
            }
            string fileName = Param(query, "fileName");
            lock (_gate)
            {
                string error = FindFileTarget(query, "recGUID", out ObjectDef obj, out FieldDef field, out Dictionary<string, string> record);
                if (error != null) { return JsonError(error.StartsWith("No ", StringComparison.Ordinal) ? 404 : 400, error); }
                if (string.IsNullOrWhiteSpace(fileName)) { fileName = "file"; }

                long id = DataStore.RecordId(record);
                _store.Files.RemoveAll(f => f.RecordId == id && string.Equals(f.Field, field.Name, StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(f.Object, obj.Name, StringComparison.OrdinalIgnoreCase));
                _store.Files.Add(new StoredFile { Object = obj.Name, Field = field.Name, RecordId = id, FileName = fileName, Content = content });
                record[field.Name] = fileName;
                DataActions.Touch(obj, record);
                Save();
                return new Reply().Text(200, "application/json; charset=utf-8", _json.Serialize(new Dictionary<string, object>
                {
                    { "Success", true }, { "Id", id.ToString(CultureInfo.InvariantCulture) }, { "FileName", fileName }, { "Length", content.Length },
                }));
            }
        }

        /// <summary>GET DownloadFile?objectName=&amp;fieldname=&amp;recordId=: the stored bytes.</summary>
        private Reply DownloadFile(IDictionary<string, string> query)
        {
            lock (_gate)
            {
                string error = FindFileTarget(query, "recordId", out ObjectDef obj, out FieldDef field, out Dictionary<string, string> record);
                if (error != null) { return JsonError(error.StartsWith("No ", StringComparison.Ordinal) ? 404 : 400, error); }
                StoredFile file = _store.FindFile(obj, field, DataStore.RecordId(record));
                if (file == null) { return JsonError(404, "No file in " + obj.Name + "." + field.Name + " of record " + DataStore.RecordId(record) + "."); }
                var reply = new Reply { Status = 200, ContentType = "application/octet-stream", Body = file.Content ?? new byte[0] };
                reply.Headers.Add(new KeyValuePair<string, string>("Content-Disposition",
                    "attachment; filename=\"" + (file.FileName ?? "file").Replace("\"", "") + "\""));
                return reply;
            }
        }

        private string FindFileTarget(IDictionary<string, string> query, string idParam,
            out ObjectDef obj, out FieldDef field, out Dictionary<string, string> record)
        {
            field = null;
            record = null;
            string objectName = Param(query, "objectName");
            string fieldName = Param(query, "fieldName");
            string recordId = Param(query, idParam);
            obj = _store.Object(objectName ?? "");
            if (obj == null) { return "Unknown object '" + objectName + "'."; }
            field = obj.Field(fieldName ?? "");
            if (field == null) { return "Unknown field '" + fieldName + "' on object " + obj.Name + "."; }
            if (!field.IsFile) { return obj.Name + "." + field.Name + " is not a File field."; }
            long id;
            if (!long.TryParse(recordId, NumberStyles.None, CultureInfo.InvariantCulture, out id))
            {
                return "'" + recordId + "' is not a record id.";
            }
            record = _store.FindById(obj, id);
            if (record == null || DataStore.IsDeleted(obj, record)) { return "No " + obj.Name + " record with Id " + id + "."; }
            return null;
        }

        private Reply JsonError(int status, string message) =>
            new Reply().Text(status, "application/json; charset=utf-8",
                _json.Serialize(new Dictionary<string, object> { { "Success", false }, { "ErrorMessage", message } }));

        /// <summary>"\"[1,2,255]\"" (a JSON string holding the array) or a bare JSON array; null if neither.</summary>
        private static byte[] ParseByteArray(string body)
        {
            string s = (body ?? "").Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') { s = s.Substring(1, s.Length - 2).Trim(); }
            if (s.Length < 2 || s[0] != '[' || s[s.Length - 1] != ']') { return null; }
            var bytes = new List<byte>(s.Length / 3);
            int value = -1;
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9')
                {
                    value = (value < 0 ? 0 : value * 10) + (c - '0');
                    if (value > 255) { return null; }
                }
                else if (c == ',')
                {
                    if (value < 0) { return null; }
                    bytes.Add((byte)value);
                    value = -1;
                }
                else if (!char.IsWhiteSpace(c))
                {
                    return null;
                }
            }
            if (value >= 0) { bytes.Add((byte)value); }
            else if (bytes.Count > 0) { return null; }
            return bytes.ToArray();
        }
    }
}
