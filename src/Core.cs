/*
 * Holds the driver app's non-UI core: models for the server's board of stops, per-stop drafts of
 * collected quantities, the HTTP client, an offline send queue and encrypted local storage. A
 * Draft is built from a Visit with For, edited with Set, and turned by Request into either a first
 * receipt with a handover signature or a correction payload. Those payloads travel as Pending
 * items in State.queue until Api.Send posts them. Api.Read fetches the board while reporting
 * unacknowledged queue items, so stops the server has purged can drop out of the queue. State is
 * written to disk through Vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Obnotia.Driver {
static class AppFault {
    /// <summary>
    /// Builds a short fault code from the innermost exception, for example stage "sync" with no
    /// exception gives "sync / Unknown / 00000000"; the HResult is printed as eight hex digits.
    /// </summary>
    internal static string Code(string stage, Exception ex) {
        var inner = ex == null ? null : ex.GetBaseException();
        return stage + " / " + (inner == null ? "Unknown" : inner.GetType().Name) + " / " + (inner == null ? 0 : inner.HResult).ToString("X8");
    }
    /// <summary>
    /// Overwrites a single last-error file with a timestamp, the assembly version and the code. Any
    /// failure while writing is swallowed, so the caller still gets the code back.
    /// </summary>
    internal static string Record(string stage, Exception ex) {
        var code = Code(stage, ex);
        try {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBNOTIA", "WindowsDriver");
            Directory.CreateDirectory(folder);
            var version = typeof(AppFault).Assembly.GetName().Version;
            File.WriteAllText(Path.Combine(folder, "last-error.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + (version == null ? null : version.ToString()) + "  " + code);
        } catch { }
        return code;
    }
}
static class Json {
    /// <summary>
    /// A new serializer is made for every call, with the length limit raised to 32 MiB so large
    /// boards and queues still parse.
    /// </summary>
    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer{MaxJsonLength = 32*1024*1024}; }
    internal static T Parse<T>(string text) { return Serializer().Deserialize<T>(text); }
    internal static string Write(object value) { return Serializer().Serialize(value); }
}
class Product { public string id, name; }
class Collected : Product { public int site, qty; }
class Info { public string name, phone, token, day, id, status; public bool autoReuse; }
class ChangeRow { public int site, before, after; public string name; }
class Visit {
    public long id, round, visitVersion, editVersion;
    public int position, sites, units, dailyRound;
    public long? measured, closedAt, received, addedAt, seenAt;
    public string kind, day, region, district, vehicle, name, address, entry, binNumbers, visitState = "open", receipt, editStatus;
    public bool filed;
    public Info visitContact, previousHandover, hold, correction;
    public Collected[] collected;
    public ChangeRow[] requestedChanges;
    /// <summary>
    /// A visit counts as done once it has a receipt, which makes later edits go out as corrections
    /// instead of first receipts.
    /// </summary>
    internal bool Done { get { return !string.IsNullOrEmpty(receipt); } }
    /// <summary>
    /// Locked blocks any new submission: the visit is closed, filed, or has an edit or correction
    /// still pending.
    /// </summary>
    internal bool Locked { get { return closedAt.HasValue || filed || editStatus == "pending" || (correction != null && correction.status == "pending"); } }
    internal bool SelfPickup { get { return kind == "제조사"; } }
    internal string WorkName { get { return SelfPickup ? "자가회수" : "소형가전"; } }
    /// <summary>
    /// History keeps the stops that were tried: done, or no longer open (held or cancelled).
    /// </summary>
    internal bool Attempted { get { return Done || visitState != "open"; } }
    /// <summary>
    /// Bins the counting page marks done; kept on the device only while the page is open.
    /// </summary>
    internal readonly HashSet<int> doneSites = new HashSet<int>();
    /// <summary>
    /// The daily-round segment appears only when dailyRound is positive; day and vehicle are always
    /// included.
    /// </summary>
    internal string Trip { get { return day + (dailyRound > 0 ? "  ·  " + dailyRound + "회차" : "") + "  ·  " + vehicle; } }
}
class Board { public Info[] drivers; public Visit[] stops; public long[] purgedStops; public Product[] products; public string driverSignatureId; }
class Line { public int site, qty; public string product; }
class Draft {
    public string ink, backup, receipt;
    public bool reuse, zero, awaitingDriver;
    public int lastSite;
    public long version;
    public List<Line> lines = new List<Line>();
    public string handoverName = "";
    /// <summary>
    /// The trimmed name the saved signature was made for; backup keeps the previous handover's
    /// name, which UsePrevious goes back to.
    /// </summary>
    public string approvedHandoverName;
    internal void ClearSignature() { ink = null; approvedHandoverName = null; }
    internal void UsePrevious() { reuse = true; handoverName = backup; ClearSignature(); }
    internal int Count(int site, string id) { var x = lines.Find(l => l.site == site && l.product == id); return x == null ? 0 : x.qty; }
    /// <summary>
    /// Quantities outside 0..9999 are ignored silently. Zero removes the line. Any existing line
    /// for the same site and product is removed first, so lines stay unique per key, which the
    /// dictionary in Changes depends on. Adding a positive quantity also clears the zero
    /// confirmation.
    /// </summary>
    internal void Set(int site, string id, int qty) { if (qty < 0 || qty > 9999) return; lines.RemoveAll(l => l.site == site && l.product == id); if (qty > 0) { lines.Add(new Line{site = site, product = id, qty = qty}); zero = false; } }
    /// <summary>
    /// Signature reuse is offered only when the previous handover allows automatic reuse and the
    /// visit has no receipt yet. The handover name is prefilled whenever reuse is allowed. Receipt
    /// and editVersion are copied so Request can detect that the visit changed underneath the
    /// draft.
    /// </summary>
    internal static Draft For(Visit v) { return new Draft{ receipt = v.receipt, version = v.editVersion, reuse = v.previousHandover != null
        && v.previousHandover.autoReuse && !v.Done,
        handoverName = v.previousHandover != null && v.previousHandover.autoReuse ? v.previousHandover.name : "", backup = v.previousHandover == null ? null : v.previousHandover.name,
        lines = (v.collected ?? new Collected[0]).Select(l => new Line{site=l.site,product=l.id,qty=l.qty}).ToList(), zero = v.Done && v.units == 0 }; }
    /// <summary>
    /// Merges the saved and drafted quantities by (site, product), ordered by site. Only differing
    /// rows are kept. For example, saved {(1,A):3} and draft {(1,A):5,(2,B):1} give rows 1/A 3→5
    /// and 2/B 0→1. The name falls back to the product id when the product is not on the board.
    /// </summary>
    internal ChangeRow[] Changes(Board board, Visit v) {
        var before = (v.collected ?? new Collected[0]).ToDictionary(l => Tuple.Create(l.site, l.id), l => l.qty);
        var after = lines.ToDictionary(l => Tuple.Create(l.site, l.product), l => l.qty);
        return before.Keys.Union(after.Keys).OrderBy(k => k.Item1).Select(k => new ChangeRow{site=k.Item1,name=(board.products.FirstOrDefault(p=>p.id==k.Item2)??new Product()).name??k.Item2,before=before.ContainsKey(k)?before[k]:0,after=after.ContainsKey(k)?after[k]:0}).Where(c=>c.before!=c.after).ToArray();
    }
    /// <summary>
    /// Checks run in a fixed order and each throws a Notice. If the driver signature is needed, it
    /// is checked first. Next comes staleness against the visit's receipt and editVersion, then the
    /// vehicle, then content: at least one line or a zero confirmation, at most 500 lines, sites
    /// within 1..sites, quantities 1..9999, and known products.
    /// </summary>
    internal string Request(Board board, Visit v) {
        if (awaitingDriver && !v.Done && string.IsNullOrEmpty(board.driverSignatureId)) throw new Notice("기사 서명을 등록한 뒤 보내 주세요.");
        if (v.Locked || v.visitState != "open" || v.receipt != receipt || v.editVersion != version) throw new Notice("배정이 변경됐습니다. 목록을 새로고침하세요.");
        if (string.IsNullOrWhiteSpace(v.vehicle)) throw new Notice("사무실에 차량 등록을 요청하세요.");
        if (lines.Count == 0 && !zero) throw new Notice("품목을 선택하거나 수거 0대를 확인하세요.");
        if (lines.Count > 500 || lines.Any(l => l.site < 1 || l.site > v.sites || l.qty < 1 || l.qty > 9999 || !board.products.Any(p => p.id == l.product))) throw new Notice("수거함과 수량을 확인하세요.");
        // The operation GUID is the payload id that Api.Send later expects the server to echo back
        // for receipts.
        var operation = Guid.NewGuid().ToString();
        if (v.Done && Changes(board,v).Length==0) throw new Notice("수량이 바뀐 품목이 없어요.");
        // A done visit sends only the changed lines' context: receipt, version and whether it was
        // measured. Handover checks apply only to first visits below.
        if (v.Done) return Json.Write(new { id = operation, stopId = v.id, receipt, version, measured = v.measured.HasValue, lines });
        var old = v.previousHandover;
        if (string.IsNullOrWhiteSpace(handoverName)) throw new Notice("인계자 이름을 입력하세요.");
        // Reuse needs the previous handover to still allow it, to carry a token, and to match the
        // typed name exactly (untrimmed), so a renamed handover forces a fresh signature.
        if (reuse && (old == null || !old.autoReuse || string.IsNullOrEmpty(old.token) || old.name!=handoverName)) throw new Notice("이전 서명 정보를 다시 확인하세요.");
        if (!reuse && string.IsNullOrEmpty(ink)) throw new Notice("인계자 서명을 받아 주세요.");
        // planSize counts the board's stops in the same round as this visit. after carries the id
        // of any hold on the visit. Exactly one of signature and reuse is non-null.
        return Json.Write(new { id = operation, stopId = v.id, planSize = board.stops.Count(s=>s.round==v.round), lines, handoverName = handoverName.Trim(), driverSignatureId = board.driverSignatureId, after = v.hold == null ? null : v.hold.id, signature = reuse ? null : ink,
            reuse = reuse ? new { token = old.token, automatic = true } : null });
    }
}
class Reply { public int driver; public bool mustChange; public string id, status, error; }
class Notice : Exception { internal Notice(string message) : base(message) { } }
class Declined : Notice { public int Code; public Declined(int code, string message) : base(message) { Code = code; } }
class Login { public int driver; public string token; public long expires; public bool practice; }
class Api : IDisposable {
    private readonly HttpClient client;
    private readonly CookieContainer jar = new CookieContainer();
    private readonly string origin;
    public Login User;
    internal string Path { get { return "/api/field/" + User.driver; } }
    /// <summary>
    /// A saved login is accepted only if it has a driver, the same practice mode, and an expiry
    /// tick later than now. Its token is then restored as the device cookie, scoped to the driver's
    /// API path.
    /// </summary>
    internal Api(bool practice, Login previous = null) {
        // The OBNOTIA_ORIGIN environment setting points the app at another office server.
        origin = (Environment.GetEnvironmentVariable("OBNOTIA_ORIGIN") ?? "https://collect.example").TrimEnd('/') + (practice ? "/practice" : "");
        // Redirects are not followed, so a 3xx response counts as not successful in Call and
        // becomes a Declined.
        client = new HttpClient(new HttpClientHandler{CookieContainer = jar, AllowAutoRedirect = false}){Timeout = TimeSpan.FromSeconds(12)};
        User = previous ?? new Login { practice = practice };
        if (previous != null) {
            if (previous.driver <= 0 || previous.practice != practice || previous.expires <= DateTime.UtcNow.Ticks) { client.Dispose(); throw new Notice("다시 로그인하세요."); }
            var uri = new Uri(origin + Path);
            jar.Add(uri, new Cookie("obnotia-device", previous.token, uri.AbsolutePath) { Secure = uri.Scheme == "https", HttpOnly = true });
        }
    }
    /// <summary>
    /// GET when data is null, otherwise POST JSON. Server errors, 408 and 429 surface as
    /// HttpRequestException, the same type as a network failure. Other non-success codes become
    /// Declined, carrying the server's error text for 400 and 409 when the body parses.
    /// </summary>
    internal async System.Threading.Tasks.Task<T> Call<T>(string path, string data = null, string pending = null) where T : class, new() {
        using (var req = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, origin + path)) {
            if (!string.IsNullOrEmpty(pending)) req.Headers.Add("X-OBNOTIA-Pending", pending);
            if (data != null) req.Content = new StringContent(data, Encoding.UTF8, "application/json");
            using (var res = await client.SendAsync(req)) {
                int code = (int)res.StatusCode;
                if (code >= 500 || code == 408 || code == 429) throw new HttpRequestException();
                string body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) {
                    string msg = null;
                    if (code == 400 || code == 409) { try { msg = Json.Parse<Reply>(body).error; } catch { } }
                    throw new Declined(code, msg ?? (code == 401 ? "로그인 정보를 확인해 주세요." : "사무실에서 배정 상태를 확인해 주세요."));
                }
                // An empty success body yields a default instance; a body that parses to null is
                // treated like a transport failure.
                if (string.IsNullOrWhiteSpace(body)) return new T();
                var value = Json.Parse<T>(body);
                if (value == null) throw new HttpRequestException();
                // The login reply's device cookie is copied onto the driver-specific path so the
                // jar sends it on later /api/field/{driver} calls and SignIn can read it back from
                // there.
                if (path == "/api/android/login" && value is Reply reply) {
                    IEnumerable<string> cookies;
                    if (reply.driver > 0 && res.Headers.TryGetValues("Set-Cookie", out cookies)) { var uri = new Uri(origin + "/api/field/"+reply.driver); foreach (var c in cookies.Where(v => v.StartsWith("obnotia-device=", StringComparison.OrdinalIgnoreCase))) jar.SetCookies(uri, c); }
                }
                return value;
            }
        }
    }
    /// <summary>
    /// Returns false when the server demands a password change, leaving User untouched. Otherwise
    /// it stores the driver and cookie token with a 29-day expiry, which the constructor checks on
    /// the next start.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> SignIn(string login, string password, string next) {
        var reply = await Call<Reply>("/api/android/login", Json.Write(new { login, password, newPassword = next }));
        if (reply.mustChange) return false;
        User.driver = reply.driver;
        Cookie cookie = jar.GetCookies(new Uri(origin + Path))["obnotia-device"];
        if (User.driver <= 0 || cookie == null) throw new Notice("로그인을 완료하지 못했습니다.");
        User.token = cookie.Value; User.expires = DateTime.UtcNow.AddDays(29).Ticks;
        return true;
    }
    /// <summary>
    /// Signs in unless Change already did; a required password change is refused as a 409. The
    /// login to keep for the next start is returned when remember is set, otherwise null.
    /// </summary>
    internal async System.Threading.Tasks.Task<Login> Open(string login, string password, bool remember) {
        if (User.driver <= 0 && !await SignIn(login, password, null)) throw new Declined(409, "비밀번호 변경이 필요합니다.");
        return remember ? User : null;
    }
    internal async System.Threading.Tasks.Task Change(string login, string password, string next) {
        if (!await SignIn(login, password, next)) throw new Declined(409, "비밀번호 변경이 필요합니다.");
    }
    /// <summary>
    /// Unacknowledged queue items are reported 150 at a time as "stop:round" in a header. Each page
    /// fetches a full board, and the last board is the one returned. Purged ids are collected only
    /// for stops on that page. With an empty queue the loop still makes one request.
    /// </summary>
    internal async System.Threading.Tasks.Task<Board> Read(State saved = null) {
        var purged = new HashSet<long>();
        Pending[] check = (saved == null ? null : saved.queue.Where(q => !q.acknowledged).ToArray()) ?? new Pending[0];
        int offset = 0; Board value;
        do {
            var page = check.Skip(offset).Take(150).ToArray(); var pending = string.Join(",", page.Select(q => q.stop + ":" + q.round));
            value = await Call<Board>(Path, null, pending);
            if (value.drivers == null || value.drivers.Length != 1 || value.products == null || value.stops == null) throw new HttpRequestException();
            if (value.purgedStops != null) purged.UnionWith(page.Select(q=>q.stop).Intersect(value.purgedStops));
            offset += page.Length;
        } while (offset < check.Length);
        // saved is non-null here, because purged can only fill when queue items were checked. The
        // purged list is set just for RemovePurged and then cleared so it never reaches callers.
        if (purged.Count > 0) { value.purgedStops = purged.ToArray(); saved.RemovePurged(value, check); }
        value.purgedStops = null; return value;
    }
    internal async System.Threading.Tasks.Task Send(Pending item) {
        var reply = await Call<Reply>(Path + (item.edit ? "/edit" : "/receipts"), item.body);
        // Edits must come back pending or approved. Receipts must echo the payload id, compared
        // case-insensitively. Anything else is treated as a transport failure.
        if (item.edit ? (reply.status != "pending" && reply.status != "approved") : !string.Equals(reply.id, Json.Parse<Reply>(item.body).id, StringComparison.OrdinalIgnoreCase)) throw new HttpRequestException();
    }
    public void Dispose() { client.Dispose(); }
}
class Pending { public long stop, round; public string title, body, error; public bool edit, acknowledged;
    /// <summary>
    /// Sums quantities only when every line is present and within 1..9999. A summed total is
    /// widened to long. Parse errors of the listed kinds, or invalid lines, give the fallback label
    /// instead.
    /// </summary>
    internal string QuantityLabel() { try { var counts = Json.Parse<Counts>(body); var l = counts == null ? null : counts.lines; if (l != null && l.All(v => v != null && v.qty > 0 && v.qty <= 9999)) return l.Sum(v => (long)v.qty) + "대"; } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException) { } return "수량 확인 필요"; }
    class Counts { public Line[] lines; }
}
class State {
    public Board board;
    public Dictionary<string, Draft> drafts = new Dictionary<string, Draft>();
    public List<Pending> queue = new List<Pending>();
    public string updated;
    public List<string> order = new List<string>();
    /// <summary>
    /// Ids still present in the latest stops are kept. A removed queue item also drops the draft
    /// stored under that stop id's string form.
    /// </summary>
    internal void RemovePurged(Board latest, Pending[] checkedItems) {
        if (latest.purgedStops == null || latest.purgedStops.Length == 0) return;
        var purged = new HashSet<long>(latest.purgedStops); purged.ExceptWith(latest.stops.Select(v => v.id));
        foreach (var item in checkedItems) if (item.stop > 0 && purged.Contains(item.stop) && queue.Remove(item)) drafts.Remove(item.stop.ToString());
    }
}
class Vault {
        private readonly string root; internal Vault(string location = null) { root = location ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBNOTIA", "WindowsDriver"); Directory.CreateDirectory(root); }
        internal static string Key(Login l) { return (l.practice ? "practice-" : "work-") + l.driver; }
        private string FileName(string id) { return Path.Combine(root, id + ".dat"); }
        /// <summary>
        /// Decryption uses the file id as entropy under the current Windows user, so a file copied
        /// under another id or user fails to unprotect.
        /// </summary>
        internal T Read<T>(string id) where T:class { string file = FileName(id); if(!File.Exists(file))return null; byte[] clear=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file), Encoding.UTF8.GetBytes(id), System.Security.Cryptography.DataProtectionScope.CurrentUser); var value=Json.Parse<T>(Encoding.UTF8.GetString(clear)); if(value==null)throw new InvalidDataException(); return value; }
        /// <summary>
        /// A null value deletes the file. Otherwise the encrypted bytes are flushed to a .new file
        /// on disk, which then replaces or becomes the target, so a crash mid-write leaves the
        /// previous file intact.
        /// </summary>
        internal void Save(string id, object value) { string file = FileName(id); if(value == null){File.Delete(file);return;} byte[] clear = Encoding.UTF8.GetBytes(Json.Write(value)); byte[] data = System.Security.Cryptography.ProtectedData.Protect(clear, Encoding.UTF8.GetBytes(id), System.Security.Cryptography.DataProtectionScope.CurrentUser); string temp=file+".new"; using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(data,0,data.Length);stream.Flush(true);}if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file); }
}
static class Catalog {
    internal static readonly Dictionary<string, string[]> Items = Load();
    private static Dictionary<string, string[]> Load() {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("appliances.tsv");
        // Reads the embedded tab-separated resource, one product per line, keyed by its first
        // column. Column two is the display name and column three the group. A repeated id throws
        // during load.
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Trim().Split('\n').Select(x => x.Trim().Split('\t')).ToDictionary(t => t[0]);
    }
    internal static string Group(string id) { string[] t; return Items.TryGetValue(id, out t) ? t[2] : "기타"; }
    internal static Board Demo() {
        var board = new Board { drivers = new[] { new Info { name = "연습" } }, products = Items.Values.Select(t => new Product { id = t[0], name = t[1] }).ToArray() };
        // Five practice stops dated today; only the first has two sites.
        board.stops = Enumerable.Range(1, 5).Select(i => new Visit { id = i, round = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), position = i, sites = i == 1 ? 2 : 1, name = new[] { "푸른마을 1단지", "햇살아파트", "한빛마을 3단지", "강변아파트", "늘봄마을" }[i - 1], region = i < 4 ? "청주시" : "여주시", day = DateTime.Now.ToString("yyyy-MM-dd"), vehicle = "연습 차량", address = "가상 수거처" }).ToArray();
        return board;
    }
}
}
