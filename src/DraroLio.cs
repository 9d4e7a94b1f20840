/*
 * Talks to a spell-checking web service for an add-in. Settings supplies the server address, a
 * hashed device identifier, an encrypted login token, a local word list and per-user registry
 * options, and ApiClient reads these when it is built and on each request. Every call goes through
 * Send, which adds bearer, device, client and language headers, posts JSON, copies usage counters
 * from response headers, and turns both network failures and HTTP error replies into ApiException.
 * Batch calls split input into chunks and append per-text results in input order. Com wraps
 * late-bound reflection calls on COM objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DraroLio
{
    /// <summary>
    /// One problem the server reported in a text. Requests ask for utf16 offsets, so Start and End
    /// index .NET string characters. Kind, Message and Lang keep their defaults unless the reply
    /// carries those keys, so an entry without kind counts as spelling.
    /// </summary>
    public class SpellError
    {
        public int Start;
        public int End;
        public string Word;
        public List<string> Suggestions = new List<string>();
        public string Kind = "spelling";
        public string Message = string.Empty;
        public string Lang = "uz";
        public bool IsSpelling { get { return Kind == "spelling"; } }
    }

    /// <summary>
    /// Raised by Send for every failed call. Status holds the HTTP status code, or 0 when no
    /// response arrived. Detail holds the reply's detail field when it was a JSON object, otherwise
    /// null.
    /// </summary>
    public class ApiException : Exception
    {
        public int Status;
        public Dictionary<string, object> Detail;
        public ApiException(int status, string message, Dictionary<string, object> detail) : base(message) { Status = status; Detail = detail; }
        /// <summary>
        /// 402 is HTTP Payment Required; this property singles it out as the quota reply.
        /// </summary>
        public bool IsQuota { get { return Status == 402; } }
        // 0 = server ulanmagan (nat, internet yoʻq, DNS).
        public bool IsNetwork { get { return Status == 0; } }
    }

    /// <summary>
    /// Per-user configuration kept in the HKCU key below and in files under Dir. Most accessors
    /// swallow their registry and file errors and fall back to a default instead of throwing.
    /// </summary>
    public static class Settings
    {
        public const string RegKey = @"Software\DraroLio";
        public static string OverrideServerUrl;
        /// <summary>
        /// Resolution order is OverrideServerUrl when not null (even an empty one), then a
        /// non-empty registry ServerUrl with trailing slashes trimmed, then the built-in default.
        /// The trimming matters because Send appends paths that start with '/'.
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                if (OverrideServerUrl != null) return OverrideServerUrl;
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                    {
                        var v = k == null ? null : k.GetValue("ServerUrl") as string;
                        if (!string.IsNullOrEmpty(v)) return v.TrimEnd('/');
                    }
                }
                catch { }
                return "https://spellcheck.example";
            }
        }

        /// <summary>
        /// Cache, so the identifier is computed at most once per process in the normal case.
        /// </summary>
        static string deviceId;
        /// <summary>
        /// Picks a raw machine value: the Windows MachineGuid, else a GUID stored in device.id
        /// (written on first use), else machine name plus user name if that file fails. It prefixes
        /// a fixed salt and hashes with SHA-256. Of the 64 hex digits it keeps the first 40, giving
        /// "win-" plus 40 lowercase hex characters.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                if (deviceId != null) return deviceId;
                string raw = null;
                try
                {
                    // The explicit 64-bit view makes a 32-bit process read the real key rather
                    // than the redirected WOW6432Node copy.
                    using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        raw = c == null ? null : c.GetValue("MachineGuid") as string;
                }
                catch { }
                if (string.IsNullOrEmpty(raw))
                {
                    var p = Path.Combine(Dir, "device.id");
                    try
                    {
                        if (File.Exists(p)) raw = File.ReadAllText(p).Trim();
                        if (string.IsNullOrEmpty(raw)) { raw = Guid.NewGuid().ToString(); File.WriteAllText(p, raw); }
                    }
                    catch { raw = Environment.MachineName + Environment.UserName; }
                }
                using (var sha = SHA256.Create())
                {
                    var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("spellcheck.example-word:" + raw));
                    deviceId = "win-" + BitConverter.ToString(h).Replace("-", "").ToLowerInvariant().Substring(0, 40);
                }
                return deviceId;
            }
        }

        public static string Dir
        {
            // The folder is created on every access, so callers can write under it without
            // checking. CreateDirectory does nothing when the folder already exists.
            get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraroLio"); Directory.CreateDirectory(d); return d; }
        }

        static string TokenPath { get { return Path.Combine(Dir, "token.dat"); } }
        /// <summary>
        /// Protected with DPAPI in CurrentUser scope, so only the same Windows user can decrypt
        /// token.dat. A missing, corrupt or foreign file reads as null. Setting null or empty
        /// deletes the file instead of writing one.
        /// </summary>
        public static string Token
        {
            get
            {
                try
                {
                    if (!File.Exists(TokenPath)) return null;
                    byte[] b = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser);
                    return System.Text.Encoding.UTF8.GetString(b);
                }
                catch { return null; }
            }
            set
            {
                try
                {
                    if (string.IsNullOrEmpty(value)) { if (File.Exists(TokenPath)) File.Delete(TokenPath); return; }
                    byte[] b = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(TokenPath, b);
                }
                catch { }
            }
        }

        static string DictPath { get { return Path.Combine(Dir, "dictionary.txt"); } }
        /// <summary>
        /// Rebuilt from dictionary.txt on every get, which costs a file read per access. Lines are
        /// trimmed and blanks skipped. Ordinal case-insensitive comparison makes "Salom" and
        /// "salom" one entry.
        /// </summary>
        public static HashSet<string> Dictionary
        {
            get
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try { if (File.Exists(DictPath)) foreach (var l in File.ReadAllLines(DictPath, System.Text.Encoding.UTF8)) { if (l.Trim().Length > 0) set.Add(l.Trim()); } }
                catch { }
                return set;
            }
        }
        // Lugʻat versiyasi — yangi soʻz qoʻshilganda oshadi.
        public static int DictionaryVersion = 0;

        /// <summary>
        /// Appends without a duplicate check; the case-insensitive set collapses repeats when read.
        /// The version is bumped whether or not the write succeeded, so holders of a cached set can
        /// tell that a reload is due.
        /// </summary>
        public static void AddToDictionary(string word)
        {
            try { File.AppendAllText(DictPath, word.Trim() + Environment.NewLine, System.Text.Encoding.UTF8); }
            catch { }
            DictionaryVersion++;
        }

        /// <summary>
        /// A missing key or any error gives null. A missing value under an existing key gives an
        /// empty string, because Convert.ToString maps a null object to String.Empty.
        /// </summary>
        static string ReadValue(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                    return k == null ? null : Convert.ToString(k.GetValue(name));
            }
            catch { return null; }
        }
        /// <summary>
        /// CreateSubKey creates the key on first write. Errors are ignored, so a failed save leaves
        /// the old value in place.
        /// </summary>
        static void WriteValue(string name, object value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                    k.SetValue(name, value);
            }
            catch { }
        }
        /// <summary>Interfeys tili — server profili bilan yuboriladi (uz/ru/en). HKCU.</summary>
        public static string UiLang { get { string v = (ReadValue("UiLang") ?? "").Trim().ToLowerInvariant(); return v == "ru" || v == "en" ? v : "uz"; } set { WriteValue("UiLang", value); } }
        /// <summary>
        /// Stored as the strings "1" and "0"; any other value, including an absent one, reads as
        /// false.
        /// </summary>
        public static bool AutoCheck
        {
            get { return ReadValue("AutoCheck") == "1"; }
            set { WriteValue("AutoCheck", value ? "1" : "0"); }
        }
    }

    /// <summary>
    /// One server session. BaseUrl and Token are copied from Settings at construction, so later
    /// Settings changes need a new instance. The nullable usage fields stay null until a successful
    /// reply carries the matching headers, then hold the latest values. Login and Logout change
    /// Token on this instance only and do not write Settings.Token.
    /// </summary>
    public class ApiClient
    {
        public string BaseUrl;
        public string Token;
        public int? WordsUsed, WordsLimit, DaysLeft;
        public string Plan;
        public int? DeepUsed, DeepLimit;

        /// <summary>
        /// The length limit is raised so that large batch replies deserialise instead of throwing
        /// at the serializer's default limit.
        /// </summary>
        readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public ApiClient()
        {
            BaseUrl = Settings.ServerUrl; Token = Settings.Token;
            // Adds TLS 1.2 to the process-wide protocol set without removing others. It therefore
            // affects every HttpWebRequest in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The single request path. It returns the parsed JSON object, or an empty dictionary when
        /// the body is empty or not a JSON object. timeoutMs bounds getting a response, while
        /// stream reads get at least 30 s: 15000 gives a ReadWriteTimeout of 30000, and 120000
        /// keeps 120000.
        /// </summary>
        Dictionary<string, object> Send(string method, string path, object body, int timeoutMs = 20000)
        {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method = method;
            req.Timeout = timeoutMs; req.ReadWriteTimeout = Math.Max(30000, timeoutMs);
            req.UserAgent = "DraroLio-" + ClientName + "/" + Updater.InstalledVersion;
            req.Accept = "application/json";
            // Anonymous calls such as login go out without the Authorization header.
            if (!string.IsNullOrEmpty(Token)) req.Headers["Authorization"] = "Bearer " + Token;
            req.Headers["X-Device-Id"] = Settings.DeviceId;
            req.Headers["X-Xato-Client"] = ClientName;
            req.Headers["X-Xato-Lang"] = Settings.UiLang;   // server xabar/profili shu tilda
            try
            {
                if (body != null)
                {
                    // ContentLength must be set before the request stream is opened.
                    var payload = System.Text.Encoding.UTF8.GetBytes(json.Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = payload.Length;
                    using (var rs = req.GetRequestStream()) { rs.Write(payload, 0, payload.Length); }
                }
                // A POST without a body still says so; Mono sends no length otherwise (411).
                else if (method == "POST") req.ContentLength = 0;
                // GetResponse throws WebException for error statuses, so this branch only sees
                // successful replies.
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Usage counters are refreshed only from successful replies.
                    ReadUsage(resp);
                    return Parse(resp);
                }
            }
            catch (WebException ex)
            {
                // A null Response means no HTTP reply came back at all (DNS, connection, TLS or
                // timeout), which is reported as status 0.
                var resp = ex.Response as HttpWebResponse;
                if (resp == null)
                {
                    // Tarmoq/DNS/SSL xatosi — server javob bermadi.
                    // Sababini Log'ga yozamiz.
                    Log.Write("tarmoq xatosi " + path + ": " + ex.Status + " " + ex.Message);
                    // The integer division shows whole seconds: 20000 ms gives 20 and 120000 gives
                    // 120.
                    throw new ApiException(0, ex.Status == WebExceptionStatus.Timeout
                        ? L.F("Server javob bermadi ({0} soniya). Internet tezligini tekshirib, qayta urinib koʻring.", timeoutMs / 1000)
                        : L.F("Server bilan bogʻlanib boʻlmadi ({0}). Internetni tekshiring yoki brauzerda shu manzil ochilishini koʻring.", BaseUrl), null);
                }
                using (resp)
                {
                    // Error bodies are parsed like success bodies. detail may be a plain string or
                    // an object with a message field.
                    var dict = Parse(resp);
                    object det; dict.TryGetValue("detail", out det);
                    var d = det as Dictionary<string, object>;
                    string msg = det as string;
                    if (msg == null && d != null && d.ContainsKey("message")) msg = Convert.ToString(d["message"]);
                    // Server boshqacharoq formatda (HTML/boʻsh) qaytsa — foydalanuvchiga tushunarli xabar.
                    if (msg == null) msg = L.F("Server xatosi ({0}). Birozdan soʻng qayta urinib koʻring.", (int)resp.StatusCode);
                    // Detail keeps the object form of detail, and stays null when detail was a
                    // string or was missing.
                    throw new ApiException((int)resp.StatusCode, msg, d);
                }
            }
        }

        /// <summary>
        /// Each used/limit pair is set only when both headers parse, so the two never come from
        /// different replies. Headers that are absent leave earlier values unchanged.
        /// </summary>
        void ReadUsage(HttpWebResponse resp)
        {
            int a, b;
            if (int.TryParse(resp.Headers["X-Words-Used"], out a) && int.TryParse(resp.Headers["X-Words-Limit"], out b)) { WordsUsed = a; WordsLimit = b; }
            int d; if (int.TryParse(resp.Headers["X-Days-Left"], out d)) DaysLeft = d;
            if (!string.IsNullOrEmpty(resp.Headers["X-Plan"])) Plan = resp.Headers["X-Plan"];
            if (int.TryParse(resp.Headers["X-Deep-Used"], out a) && int.TryParse(resp.Headers["X-Deep-Limit"], out b)) { DeepUsed = a; DeepLimit = b; }
        }

        /// <summary>
        /// Malformed JSON or a non-object top level gives an empty dictionary. Callers that index
        /// required keys then throw KeyNotFoundException.
        /// </summary>
        Dictionary<string, object> Parse(HttpWebResponse resp)
        {
            using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                var text = sr.ReadToEnd();
                try { return json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
                catch { return new Dictionary<string, object>(); }
            }
        }

        const int MaxChunkChars = 200000, MaxChunkItems = 2000;

        /// <summary>
        /// Lazily yields consecutive groups in input order, so concatenating per-chunk results
        /// keeps one result per input text. Each chunk's request runs only when the caller's loop
        /// reaches it.
        /// </summary>
        static IEnumerable<List<string>> Chunks(IList<string> texts)
        {
            var cur = new List<string>();
            int size = 0;
            foreach (var t in texts)
            {
                // Entries are sent whole, as their results replace them: a chunk always holds at
                // least one entry, so an entry over MaxChunkChars (200000) goes out alone.
                // A chunk closes before the entry that would push it over 200000 chars or 2000
                // items; with three 80000-char texts the chunks are [80000, 80000] and [80000].
                if (cur.Count > 0 && (size + t.Length > MaxChunkChars || cur.Count >= MaxChunkItems))
                { yield return cur; cur = new List<string>(); size = 0; }
                cur.Add(t);
                size += t.Length;
            }
            // Sends the trailing partial chunk. Empty input yields nothing, so batch calls make no
            // request and return an empty list.
            if (cur.Count > 0) yield return cur;
        }

        /// <summary>
        /// Returns one inner list per input text, in input order, and sums word_count over all
        /// chunks into words. With 2500 short texts this sends two requests, of 2000 and 500 texts.
        /// ignore may be null. Grammar checking is always requested.
        /// </summary>
        public List<List<SpellError>> CheckBatch(IList<string> texts, IEnumerable<string> ignore, out int words, int timeoutMs = 20000)
        {
            var result = new List<List<SpellError>>(); words = 0;
            // Copied once and resent with every chunk.
            var ign = new List<string>(ignore ?? new string[0]);
            foreach (var part in Chunks(texts))
            {
                var data = Send("POST", "/v1/check-batch", new Dictionary<string, object> { { "texts", part }, { "ignore", ign }, { "offsets", "utf16" }, { "grammar", true } }, timeoutMs);
                words += Convert.ToInt32(data["word_count"]);
                ReadResults(data, result);
            }
            return result;
        }

        /// <summary>
        /// Expects results to be an array holding one array per text. Each error needs start, end,
        /// word and suggestions; kind, message and lang are optional.
        /// </summary>
        static void ReadResults(Dictionary<string, object> data, List<List<SpellError>> result)
        {
            foreach (var textErrors in (System.Collections.IEnumerable)data["results"])
            {
                var list = new List<SpellError>();
                // The typed loop variable casts each element, which matches JavaScriptSerializer's
                // Dictionary for JSON objects; a non-object entry throws InvalidCastException.
                foreach (Dictionary<string, object> e in (System.Collections.IEnumerable)textErrors)
                {
                    var err = new SpellError { Start = Convert.ToInt32(e["start"]), End = Convert.ToInt32(e["end"]), Word = Convert.ToString(e["word"]) };
                    foreach (var s in (System.Collections.IEnumerable)e["suggestions"]) err.Suggestions.Add(Convert.ToString(s));
                    if (e.ContainsKey("kind")) err.Kind = Convert.ToString(e["kind"]);
                    if (e.ContainsKey("message")) err.Message = Convert.ToString(e["message"]);
                    if (e.ContainsKey("lang")) err.Lang = Convert.ToString(e["lang"]);
                    list.Add(err);
                }
                result.Add(list);
            }
        }

        /// <summary>
        /// Sends all texts in one request with a 120 s timeout and no chunking, ignore list or
        /// grammar flag. words is not counted here, but DeepUsed and DeepLimit update from the
        /// reply headers.
        /// </summary>
        public List<List<SpellError>> DeepCheck(IList<string> texts)
        {
            var result = new List<List<SpellError>>();
            var body = new Dictionary<string, object> { { "texts", texts }, { "offsets", "utf16" } };
            var data = Send("POST", "/v1/deep-check", body, 120000);
            ReadResults(data, result);
            return result;
        }

        /// <summary>The newest add-in build the server offers: {version, url}, or an empty answer.</summary>
        public Dictionary<string, object> LatestUpdate()
        {
            // Both query values are URL-escaped.
            return Send("GET", "/v1/update?client=" + Uri.EscapeDataString(ClientName) + "&version=" + Uri.EscapeDataString(Updater.InstalledVersion), null, 15000);
        }

        /// <summary>
        /// Returns null instead of throwing on server or network errors, so callers cannot tell the
        /// two apart.
        /// </summary>
        public Dictionary<string, object> Features()
        {
            try { return Send("GET", "/v1/features", null, 15000); }
            catch (ApiException) { return null; }
        }

        /// <summary>
        /// Uses the default 20 s timeout. Reply texts are appended in order, one output per input
        /// expected.
        /// </summary>
        public List<string> TransliterateBatch(IList<string> texts, string target)
        {
            var result = new List<string>();
            foreach (var part in Chunks(texts))
            {
                var data = Send("POST", "/v1/transliterate-batch", new Dictionary<string, object> { { "texts", part }, { "target", target } });
                foreach (var t in (System.Collections.IEnumerable)data["texts"]) result.Add(Convert.ToString(t));
            }
            return result;
        }

        /// <summary>
        /// Uses smaller groups than Chunks: a group closes before a text that would push it over
        /// 6000 chars or 60 texts, and each group gets 120 s. Texts of 4000, 3000 and 500 chars go
        /// as [4000] and then [3000, 500].
        /// </summary>
        public List<string> Translate(IList<string> texts, string target)
        {
            var result = new List<string>();
            var part = new List<string>(); int size = 0;
            // The lambda captures part and size and resets them after sending. The final call
            // below sends the remainder, and empty input makes no request.
            Action flush = () =>
            {
                if (part.Count == 0) return;
                var data = Send("POST", "/v1/translate", new Dictionary<string, object> { { "texts", part }, { "target", target } }, 120000);
                foreach (var t in (System.Collections.IEnumerable)data["texts"]) result.Add(Convert.ToString(t));
                part = new List<string>(); size = 0;
            };
            foreach (var t in texts)
            {
                if (part.Count > 0 && (size + t.Length > 6000 || part.Count >= 60)) flush();
                part.Add(t); size += t.Length;
            }
            flush();
            return result;
        }

        /// <summary>
        /// Takes Token from the reply. It returns the user object, or null when user is not a JSON
        /// object.
        /// </summary>
        public Dictionary<string, object> Login(string email, string password)
        {
            var data = Send("POST", "/v1/auth/login", new Dictionary<string, object> { { "email", email }, { "password", password } });
            Token = Convert.ToString(data["token"]);
            return data["user"] as Dictionary<string, object>;
        }

        public Dictionary<string, object> Me()
        {
            return Send("GET", "/v1/auth/me", null);
        }

        /// <summary>Jamoaviy lugʻat: soʻzni serverga taklif sifatida yuboradi (fon rejimida).</summary>
        public static void SuggestWordInBackground(string word)
        {
            // Each call starts a new thread with a fresh ApiClient, so it uses the current
            // Settings. Failures are only logged.
            var t = new System.Threading.Thread(() => {
                try { new ApiClient().Send("POST", "/v1/dictionary/suggest", new Dictionary<string, object> { { "word", word } }); }
                catch (Exception ex) { Log.Write("jamoaviy lug'at: " + ex.Message); }
            });
            // A background thread does not keep the process alive at exit.
            t.IsBackground = true; t.Start();
        }

        public string HandoffCode()
        {
            // A POST without a body, so Send sets ContentLength to 0.
            return Convert.ToString(Send("POST", "/v1/auth/handoff", null)["code"]);
        }

        public void Logout()
        {
            // Server or network failure is ignored, and the local token is cleared regardless.
            try { Send("POST", "/v1/auth/logout", null); } catch (ApiException) { }
            Token = null;
        }

        /// <summary>
        /// Static and shared by all instances. It feeds the User-Agent, the X-Xato-Client header
        /// and the update query.
        /// </summary>
        public static string ClientName = "word";
    }

    /// <summary>
    /// Late-bound member access through reflection's InvokeMember, which reaches COM objects via
    /// their dispatch interface. Passing args to Get reads indexed properties.
    /// </summary>
    static class Com
    {
        /// <summary>
        /// Passed for optional COM arguments that are left out.
        /// </summary>
        public static readonly object Missing = Type.Missing;
        public static object Get(object o, string name, params object[] args)
        { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args); }
        public static void Set(object o, string name, object value)
        { o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { value }); }
        public static object Call(object o, string name, params object[] args)
        { return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args); }
        /// <summary>
        /// Str returns an empty string when the property is null, because of Convert.ToString.
        /// </summary>
        public static int Int(object o, string name) { return Convert.ToInt32(Get(o, name)); }
        public static string Str(object o, string name) { return Convert.ToString(Get(o, name)); }
        /// <summary>
        /// Decrements the runtime callable wrapper's count. Null and non-COM objects are skipped,
        /// and errors are swallowed.
        /// </summary>
        public static void Release(object o) { try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); } catch { } }
    }
}
