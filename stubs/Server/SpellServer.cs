// Stand-in for the add-in's spell-check server: the endpoints that ApiClient and the Updater
// call, on HttpListener bound to 127.0.0.1. Spelling and transliteration are real; sign-in,
// translation and the deep check are plain stand-ins (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DraroLio.Stubs.Server
{
    public class SpellServer : IDisposable
    {
        class Account { public string Email, Password, Plan; public int DaysLeft; }
        class Usage { public string Day; public int Words, Deep; }

        public int GuestLimit = 1000, UserLimit = 5000, DeepLimit = 2000;
        /// <summary>The newest add-in build on offer (null: none), and its file.</summary>
        public string UpdateVersion, UpdateFile;
        public string Url { get; private set; }
        public readonly List<string> Suggested = new List<string>();

        static Speller speller;
        static readonly object spellerGate = new object();
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        readonly Dictionary<string, Usage> usage = new Dictionary<string, Usage>();
        readonly Dictionary<string, string[]> glossary = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        readonly object gate = new object();

        static string Here(string file) { return Path.Combine(Path.GetDirectoryName(typeof(SpellServer).Assembly.Location), file); }

        static IEnumerable<string[]> Lines(string file, char sep)
        {
            foreach (var l in File.ReadAllLines(Here(file), Encoding.UTF8))
                if (l.Trim().Length > 0 && !l.StartsWith("#")) yield return l.Split(sep).Select(x => x.Trim()).ToArray();
        }

        /// <summary>Port 0 picks a free port.</summary>
        public SpellServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            foreach (var f in Lines("accounts.txt", ' ').Select(a => a.Where(x => x.Length > 0).ToArray()))
                accounts[f[0]] = new Account { Email = f[0], Password = f[1], Plan = f[2], DaysLeft = f.Length > 3 ? int.Parse(f[3]) : 0 };
            foreach (var f in Lines("glossary.txt", '\t')) glossary[f[0]] = new[] { f[1], f[2] };
            lock (spellerGate) if (speller == null) speller = new Speller("/usr/share/hunspell/uz_UZ.dic");
            listener.Prefixes.Add(Url + "/");
        }

        public SpellServer Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        class Fail : Exception
        {
            public int Status; public object Detail;
            public Fail(int status, object detail) { Status = status; Detail = detail; }
        }

        void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            int status = 200;
            object answer;
            try
            {
                Dictionary<string, object> body = null;
                if (ctx.Request.HasEntityBody)
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    {
                        string t = r.ReadToEnd();
                        body = t.Trim().Length == 0 ? null : json.Deserialize<Dictionary<string, object>>(t);
                    }
                body = body ?? new Dictionary<string, object>();
                if (ctx.Request.Url.AbsolutePath.StartsWith("/files/")) { ServeFile(ctx); return; }
                answer = Route(ctx, body);
            }
            catch (Fail f) { status = f.Status; answer = new Dictionary<string, object> { { "detail", f.Detail } }; }
            catch (Exception ex) { status = 400; answer = new Dictionary<string, object> { { "detail", ex.Message } }; }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(answer));
                res.StatusCode = status;
                res.ContentType = "application/json; charset=utf-8";
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data, 0, data.Length);
                res.Close();
            }
            catch { }
        }

        void ServeFile(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            if (UpdateFile == null || Path.GetFileName(UpdateFile) != Path.GetFileName(ctx.Request.Url.AbsolutePath))
            { res.StatusCode = 404; res.Close(); return; }
            byte[] data = File.ReadAllBytes(UpdateFile);
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
            res.Close();
        }

        Account Caller(HttpListenerContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            Account a;
            lock (gate)
                return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth.Substring(7), out a) ? a : null;
        }

        Usage Today(string who)
        {
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            Usage u;
            if (!usage.TryGetValue(who, out u) || u.Day != day) usage[who] = u = new Usage { Day = day };
            return u;
        }

        /// <summary>Usage headers, sent on every answer.</summary>
        void Headers(HttpListenerContext ctx, Account a)
        {
            var h = ctx.Response.Headers;
            string who = a != null ? a.Email : "guest:" + ctx.Request.Headers["X-Device-Id"];
            lock (gate)
            {
                Usage u = Today(who);
                h["X-Plan"] = a != null ? a.Plan : "guest";
                if (a == null || a.Plan != "expired")
                {
                    h["X-Words-Used"] = u.Words.ToString();
                    h["X-Words-Limit"] = (a == null ? GuestLimit : UserLimit).ToString();
                }
                if (a != null && a.Plan == "trial") h["X-Days-Left"] = a.DaysLeft.ToString();
            }
        }

        static Account Need(Account a, string message)
        {
            if (a == null) throw new Fail(401, message);
            return a;
        }

        static List<string> Strings(object o)
        {
            return o == null ? new List<string>() : ((IEnumerable)o).Cast<object>().Select(Convert.ToString).ToList();
        }

        object Route(HttpListenerContext ctx, Dictionary<string, object> body)
        {
            Account a = Caller(ctx);
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string method = ctx.Request.HttpMethod;
            object v;
            var texts = Strings(body.TryGetValue("texts", out v) ? v : null);
            object result;
            switch (method + " " + path)
            {
                case "POST /v1/check-batch":
                    result = CheckBatch(ctx, a, texts, Strings(body.TryGetValue("ignore", out v) ? v : null),
                        body.TryGetValue("grammar", out v) && Convert.ToBoolean(v));
                    break;
                case "POST /v1/deep-check":
                    Need(a, "Chuqur tekshirish uchun hisobingizga kiring.");
                    result = DeepCheck(ctx, a, texts);
                    break;
                case "GET /v1/features":
                    result = new Dictionary<string, object> { { "deep_check", true } };
                    break;
                case "POST /v1/transliterate-batch":
                    string target = Convert.ToString(body.TryGetValue("target", out v) ? v : "latin");
                    result = new Dictionary<string, object> { { "texts", texts.Select(t => Uzbek.Transliterate(t, target)).ToList() } };
                    break;
                case "POST /v1/translate":
                    Need(a, "Tarjima uchun hisobingizga kiring.");
                    string lang = Convert.ToString(body.TryGetValue("target", out v) ? v : "en");
                    result = new Dictionary<string, object> { { "texts", texts.Select(t => Translate(t, lang)).ToList() } };
                    break;
                case "POST /v1/auth/login":
                    result = Login(Convert.ToString(body.TryGetValue("email", out v) ? v : ""), Convert.ToString(body.TryGetValue("password", out v) ? v : ""));
                    a = accounts[Convert.ToString(body["email"])];
                    break;
                case "GET /v1/auth/me":
                    Need(a, "Hisobga kirilmagan.");
                    int today;
                    lock (gate) today = Today(a.Email).Words;
                    result = new Dictionary<string, object> { { "email", a.Email }, { "plan", a.Plan }, { "words_today", today }, { "premium_until", null } };
                    break;
                case "POST /v1/auth/logout":
                    lock (gate) foreach (var k in tokens.Where(p => p.Value == a).Select(p => p.Key).ToList()) tokens.Remove(k);
                    result = new Dictionary<string, object>();
                    a = null;
                    break;
                case "POST /v1/auth/handoff":
                    Need(a, "Hisobga kirilmagan.");
                    result = new Dictionary<string, object> { { "code", Guid.NewGuid().ToString("N").Substring(0, 12) } };
                    break;
                case "POST /v1/dictionary/suggest":
                    string word = Convert.ToString(body.TryGetValue("word", out v) ? v : "");
                    lock (gate) Suggested.Add(word);
                    Console.WriteLine("lugʻatga taklif: " + word);
                    result = new Dictionary<string, object>();
                    break;
                case "GET /v1/update":
                    result = UpdateVersion == null || UpdateFile == null ? new Dictionary<string, object>()
                        : new Dictionary<string, object> { { "version", UpdateVersion }, { "url", Url + "/files/" + Path.GetFileName(UpdateFile) } };
                    break;
                default:
                    throw new Fail(404, "Topilmadi.");
            }
            Headers(ctx, a);
            return result;
        }

        Dictionary<string, object> Login(string email, string password)
        {
            Account a;
            if (!accounts.TryGetValue(email, out a) || a.Password != password)
                throw new Fail(401, "Email yoki parol notoʻgʻri.");
            string token = Guid.NewGuid().ToString("N");
            lock (gate) { tokens.Remove(token); tokens[token] = a; }
            return new Dictionary<string, object> { { "token", token }, { "user", new Dictionary<string, object> { { "email", a.Email }, { "plan", a.Plan } } } };
        }

        /// <summary>Counts the words against today's limit, or refuses with 402.</summary>
        void Charge(HttpListenerContext ctx, Account a, int words)
        {
            if (a != null && a.Plan == "expired")
                throw new Fail(402, new Dictionary<string, object> { { "code", "expired" }, { "message", "Bepul sinov muddati tugadi. Imlo tekshirish uchun Premium obunani tanlang." }, { "registered", true } });
            string who = a != null ? a.Email : "guest:" + ctx.Request.Headers["X-Device-Id"];
            int limit = a == null ? GuestLimit : UserLimit;
            lock (gate)
            {
                Usage u = Today(who);
                if (u.Words + words > limit)
                {
                    Headers(ctx, a);
                    throw new Fail(402, new Dictionary<string, object> { { "code", "limit" }, { "message", "Bugungi soʻz limiti tugadi (" + limit + " ta soʻz)." }, { "registered", a != null } });
                }
                u.Words += words;
            }
        }

        static Dictionary<string, object> Error(int start, int end, string word, IEnumerable<string> suggestions, string kind, string message)
        {
            return new Dictionary<string, object> { { "start", start }, { "end", end }, { "word", word }, { "suggestions", suggestions.ToList() }, { "kind", kind }, { "message", message } };
        }

        static readonly Regex Spaces = new Regex(@"(?<=[\p{L}\p{N}]) {2,}(?=[\p{L}\p{N}])");
        static readonly Regex SpaceBeforeMark = new Regex(@"(?<=[\p{L}\p{N}]) +([,.;:!?])");

        object CheckBatch(HttpListenerContext ctx, Account a, List<string> texts, List<string> ignore, bool grammar)
        {
            var skip = new HashSet<string>(ignore, StringComparer.OrdinalIgnoreCase);
            var tokens = texts.Select(Uzbek.Words).ToList();
            int count = tokens.Sum(t => t.Count);
            Charge(ctx, a, count);
            var results = new List<object>();
            for (int i = 0; i < texts.Count; i++)
            {
                var list = new List<Dictionary<string, object>>();
                foreach (var t in tokens[i])
                {
                    if (skip.Contains(t.Word)) continue;
                    var sugg = speller.Check(t.Word);
                    if (sugg != null) list.Add(Error(t.Start, t.End, t.Word, sugg, "spelling", ""));
                }
                if (grammar)
                {
                    foreach (Match m in Spaces.Matches(texts[i]))
                        list.Add(Error(m.Index, m.Index + m.Length, m.Value, new[] { " " }, "punctuation", "Soʻzlar orasida bitta boʻsh joy boʻladi."));
                    foreach (Match m in SpaceBeforeMark.Matches(texts[i]))
                        list.Add(Error(m.Index, m.Index + m.Length, m.Value, new[] { m.Groups[1].Value }, "punctuation", "Tinish belgisidan oldin boʻsh joy qoʻyilmaydi."));
                }
                results.Add(list.OrderBy(e => (int)e["start"]).ToList());
            }
            return new Dictionary<string, object> { { "word_count", count }, { "results", results } };
        }

        static readonly HashSet<string> Conjunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "lekin", "ammo", "biroq", "chunki", "лекин", "аммо", "бироқ", "чунки" };

        object DeepCheck(HttpListenerContext ctx, Account a, List<string> texts)
        {
            int words = texts.Sum(t => Uzbek.Words(t).Count);
            lock (gate)
            {
                Usage u = Today(a.Email);
                if (u.Deep + words > DeepLimit)
                    throw new Fail(402, new Dictionary<string, object> { { "code", "deep_limit" }, { "message", "Bugungi chuqur tekshirish limiti tugadi." }, { "registered", true } });
                u.Deep += words;
                ctx.Response.Headers["X-Deep-Used"] = u.Deep.ToString();
                ctx.Response.Headers["X-Deep-Limit"] = DeepLimit.ToString();
            }
            var results = new List<object>();
            foreach (string text in texts)
            {
                var list = new List<Dictionary<string, object>>();
                var t = Uzbek.Words(text);
                for (int k = 1; k < t.Count; k++)
                {
                    string between = text.Substring(t[k - 1].End, t[k].Start - t[k - 1].End);
                    if (between.Trim().Length > 0) continue;
                    if (string.Equals(t[k - 1].Word, t[k].Word, StringComparison.OrdinalIgnoreCase))
                        list.Add(Error(t[k - 1].Start, t[k].End, text.Substring(t[k - 1].Start, t[k].End - t[k - 1].Start),
                            new[] { t[k - 1].Word }, "grammar", "Soʻz ikki marta yozilgan."));
                    else if (Conjunctions.Contains(t[k].Word))
                        list.Add(Error(t[k - 1].Start, t[k - 1].End, t[k - 1].Word, new[] { t[k - 1].Word + "," },
                            "punctuation", "«" + t[k].Word + "» oldidan vergul qoʻyiladi."));
                }
                results.Add(list);
            }
            return new Dictionary<string, object> { { "results", results } };
        }

        /// <summary>uz-latn / uz-cyrl transliterate; ru / en swap the glossary's words and keep the rest.</summary>
        string Translate(string text, string target)
        {
            if (target == "uz-latn") return Uzbek.ToLatin(text);
            if (target == "uz-cyrl") return Uzbek.ToCyrillic(text);
            int col = target == "ru" ? 0 : 1;
            var sb = new StringBuilder();
            int at = 0;
            foreach (var t in Uzbek.Words(text))
            {
                sb.Append(text, at, t.Start - at);
                string key = Uzbek.IsCyrillic(t.Word) ? Uzbek.ToLatin(t.Word) : t.Word;
                string[] pair;
                string w = glossary.TryGetValue(key.Replace('\'', 'ʻ').Replace('‘', 'ʻ').Replace('’', 'ʻ').Replace('`', 'ʻ'), out pair) ? pair[col] : t.Word;
                if (w != t.Word && char.IsUpper(t.Word[0])) w = char.ToUpper(w[0]) + w.Substring(1);
                sb.Append(w);
                at = t.End;
            }
            sb.Append(text, at, text.Length - at);
            return sb.ToString();
        }
    }
}
