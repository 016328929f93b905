/*
 * Stand-in for the OBNOTIA office server, for trying and testing the driver app on this machine
 * only; it is not the real server. State lives in memory, seeded from seed.json, and the routes the
 * app calls are served at the root and under /practice (office practice), each from its own copy.
 * Start: mono OfficeServer.exe PORT [seed.json], then set OBNOTIA_ORIGIN=http://127.0.0.1:PORT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Obnotia.Stubs {
public sealed class Office : IDisposable {
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, Realm> realms = new Dictionary<string, Realm>();
    public Office(int port, string seedFile) {
        var seed = File.ReadAllText(seedFile);
        realms[""] = new Realm(seed); realms["/practice"] = new Realm(seed);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }
    static void Main(string[] args) {
        int port = int.Parse(args[0]);
        using (new Office(port, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"))) {
            Console.WriteLine("office stand-in on http://127.0.0.1:" + port + "/ and /practice/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
    void Loop() {
        while (listener.IsListening) {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch (Exception) { return; }
            try { Handle(c); } catch (Exception) { c.Response.StatusCode = 500; c.Response.Close(); }
        }
    }
    void Handle(HttpListenerContext c) {
        string path = c.Request.Url.AbsolutePath, prefix = path.StartsWith("/practice/") ? "/practice" : "";
        string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var cookie = c.Request.Cookies["obnotia-device"];
        var realm = realms[prefix];
        int status = 200; object reply; string token = null;
        lock (realm) {
            try { reply = realm.Serve(c.Request.HttpMethod, path.Substring(prefix.Length), body, cookie == null ? null : cookie.Value, c.Request.Headers["X-OBNOTIA-Pending"], out token); }
            catch (Refusal r) { status = r.Status; reply = new { error = r.Message }; }
        }
        if (token != null) c.Response.AppendHeader("Set-Cookie", "obnotia-device=" + token + "; Path=/; HttpOnly");
        var data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
        c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length); c.Response.Close();
    }
    public void Dispose() { listener.Close(); }
}
sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) { Status = status; } }
sealed class Realm {
    readonly List<Dictionary<string, object>> drivers, stops, products;
    readonly Dictionary<string, int> tokens = new Dictionary<string, int>();
    int serial;
    internal Realm(string seed) {
        var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(seed);
        Func<string, List<Dictionary<string, object>>> list = name => ((object[])data[name]).Cast<Dictionary<string, object>>().ToList();
        drivers = list("drivers"); stops = list("stops"); products = list("products");
        // Rounds are dated from today in Korea (UTC+9): daysAgo days back, at the given hour.
        var today = DateTime.SpecifyKind(DateTime.UtcNow.AddHours(9).Date, DateTimeKind.Unspecified);
        foreach (var s in stops) {
            var day = today.AddDays(-Convert.ToInt32(s["daysAgo"]));
            s["day"] = day.ToString("yyyy-MM-dd");
            s["round"] = new DateTimeOffset(day, TimeSpan.FromHours(9)).ToUnixTimeSeconds() + Convert.ToInt64(s["hour"]) * 3600;
            foreach (var pair in new Dictionary<string, object> { ["visitState"] = "open", ["visitVersion"] = 1, ["editVersion"] = 0, ["units"] = 0, ["filed"] = false })
                if (!s.ContainsKey(pair.Key)) s[pair.Key] = pair.Value;
        }
    }
    static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
    static object Field(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) ? v : null; }
    internal object Serve(string method, string path, string body, string cookie, string pending, out string token) {
        token = null;
        var json = string.IsNullOrEmpty(body) ? null : new JavaScriptSerializer().DeserializeObject(body);
        var request = json as Dictionary<string, object>;
        if (method == "POST" && path == "/api/android/login") return Login(request, out token);
        var m = Regex.Match(path, @"^/api/field/(\d+)(/[a-z-]+)?$");
        if (!m.Success) throw new Refusal(404, "없는 주소입니다.");
        int id = int.Parse(m.Groups[1].Value), owner;
        if (cookie == null || !tokens.TryGetValue(cookie, out owner) || owner != id) throw new Refusal(401, "다시 로그인하세요.");
        var driver = drivers.First(d => Convert.ToInt32(d["id"]) == id);
        var mine = stops.Where(s => Convert.ToInt32(s["driver"]) == id).ToList();
        switch (method + " " + m.Groups[2].Value) {
            case "GET ": return Board(driver, mine, pending);
            case "POST /receipts": return Receipt(Stop(mine, request), request);
            case "POST /edit": return Edit(Stop(mine, request), request);
            case "POST /visit-state": return VisitState(Stop(mine, request), request);
            case "POST /signature": return Signature(driver, request);
            case "POST /seen":
                var seen = new HashSet<long>(((object[])json).Select(Convert.ToInt64));
                foreach (var s in mine.Where(s => seen.Contains(Convert.ToInt64(s["id"])))) s["seenAt"] = Now;
                return new { };
            case "POST /logout": tokens.Remove(cookie); return new { };
        }
        throw new Refusal(404, "없는 주소입니다.");
    }
    object Login(Dictionary<string, object> request, out string token) {
        token = null;
        string login = ((Field(request, "login") as string) ?? "").Trim().ToLowerInvariant(), next = Field(request, "newPassword") as string;
        var driver = drivers.FirstOrDefault(d => (string)d["login"] == login);
        if (driver == null || (string)driver["password"] != (Field(request, "password") as string)) throw new Refusal(401, "로그인 정보를 확인해 주세요.");
        if (next == null && true.Equals(Field(driver, "mustChange"))) throw new Refusal(409, "비밀번호 변경이 필요합니다.");
        if (next != null) {
            if (next.Length < 4) throw new Refusal(409, "새 비밀번호는 4자 이상이어야 합니다.");
            driver["password"] = next; driver["mustChange"] = false;
        }
        token = Guid.NewGuid().ToString("N");
        tokens[token] = Convert.ToInt32(driver["id"]);
        return new { driver = tokens[token] };
    }
    object Board(Dictionary<string, object> driver, List<Dictionary<string, object>> mine, string pending) {
        var held = new HashSet<long>(mine.Select(s => Convert.ToInt64(s["id"])));
        var asked = (pending ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => long.Parse(p.Split(':')[0]));
        return new { drivers = new[] { new { name = driver["name"] } }, stops = mine, products, driverSignatureId = Field(driver, "driverSignatureId"), purgedStops = asked.Where(s => !held.Contains(s)).Distinct().ToArray() };
    }
    static Dictionary<string, object> Stop(List<Dictionary<string, object>> mine, Dictionary<string, object> request) {
        var stop = mine.FirstOrDefault(s => Convert.ToInt64(s["id"]) == Convert.ToInt64(Field(request, "stopId") ?? 0));
        if (stop == null) throw new Refusal(409, "배정되지 않은 수거처입니다.");
        return stop;
    }
    // Lines as the app sends them ({site, qty, product}) become collected rows with the product's name.
    object[] Collected(Dictionary<string, object> stop, Dictionary<string, object> request) {
        var lines = ((object[])Field(request, "lines") ?? new object[0]).Cast<Dictionary<string, object>>().ToArray();
        foreach (var l in lines) {
            int site = Convert.ToInt32(l["site"]), qty = Convert.ToInt32(l["qty"]);
            if (site < 1 || site > Convert.ToInt32(stop["sites"]) || qty < 1 || qty > 9999 || !products.Any(p => (string)p["id"] == (string)l["product"])) throw new Refusal(409, "수거함과 수량을 확인하세요.");
        }
        return lines.Select(l => (object)new Dictionary<string, object> { ["id"] = l["product"], ["name"] = products.First(p => (string)p["id"] == (string)l["product"])["name"], ["site"] = l["site"], ["qty"] = l["qty"] }).ToArray();
    }
    static int Units(object[] collected) { return collected.Sum(c => Convert.ToInt32(((Dictionary<string, object>)c)["qty"])); }
    object Receipt(Dictionary<string, object> stop, Dictionary<string, object> request) {
        if ((string)stop["visitState"] != "open" || Field(stop, "closedAt") != null || true.Equals(stop["filed"]) || Field(stop, "receipt") != null)
            throw new Refusal(409, "배정 상태를 사무실에 확인하세요.");
        string name = Field(request, "handoverName") as string, signature = Field(request, "signature") as string;
        var reuse = Field(request, "reuse") as Dictionary<string, object>;
        var old = Field(stop, "previousHandover") as Dictionary<string, object>;
        if (string.IsNullOrWhiteSpace(name)) throw new Refusal(409, "인계자 이름이 없습니다.");
        if (reuse != null ? old == null || !true.Equals(Field(old, "autoReuse")) || (string)Field(old, "token") != (string)Field(reuse, "token") || (string)old["name"] != name
                : signature == null || !signature.StartsWith("data:image/png;base64,")) throw new Refusal(409, "인계자 서명을 확인하세요.");
        var collected = Collected(stop, request);
        stop["collected"] = collected; stop["units"] = Units(collected); stop["received"] = Now;
        stop["receipt"] = "R-" + stop["id"] + "-" + (++serial);
        stop["handover"] = new Dictionary<string, object> { ["name"] = name, ["signature"] = signature, ["reuse"] = reuse == null ? null : reuse["token"] };
        return new { id = Field(request, "id") };
    }
    object Edit(Dictionary<string, object> stop, Dictionary<string, object> request) {
        if (Field(stop, "receipt") == null || (string)Field(request, "receipt") != (string)stop["receipt"] || Convert.ToInt64(Field(request, "version") ?? -1) != Convert.ToInt64(stop["editVersion"]) || (Field(stop, "editStatus") as string) == "pending")
            throw new Refusal(409, "수거 내역이 바뀌었습니다. 새로고침하세요.");
        var collected = Collected(stop, request);
        if (Field(stop, "measured") == null) {
            stop["collected"] = collected; stop["units"] = Units(collected); stop["editVersion"] = Convert.ToInt64(stop["editVersion"]) + 1;
            return new { status = "approved" };
        }
        // A measured stop keeps its lines: the office reviews the before/after rows per bin and product.
        Func<object[], Dictionary<Tuple<int, string>, int>> counts = rows => rows.Cast<Dictionary<string, object>>().ToDictionary(r => Tuple.Create(Convert.ToInt32(r["site"]), (string)r["id"]), r => Convert.ToInt32(r["qty"]));
        var before = counts((object[])Field(stop, "collected") ?? new object[0]); var after = counts(collected);
        stop["requestedChanges"] = before.Keys.Union(after.Keys).OrderBy(k => k.Item1).Select(k => new Dictionary<string, object> { ["site"] = k.Item1, ["name"] = products.First(p => (string)p["id"] == k.Item2)["name"],
            ["before"] = before.ContainsKey(k) ? before[k] : 0, ["after"] = after.ContainsKey(k) ? after[k] : 0 }).Where(r => (int)r["before"] != (int)r["after"]).ToArray();
        stop["editStatus"] = "pending";
        return new { status = "pending" };
    }
    static object VisitState(Dictionary<string, object> stop, Dictionary<string, object> request) {
        var next = Field(request, "state") as string;
        if (Convert.ToInt64(Field(request, "version") ?? -1) != Convert.ToInt64(stop["visitVersion"]) || !new[] { "open", "held", "cancelled" }.Contains(next))
            throw new Refusal(409, "다른 곳에서 바뀐 배정입니다. 새로고침하세요.");
        stop["visitState"] = next; stop["visitVersion"] = Convert.ToInt64(stop["visitVersion"]) + 1;
        return new { };
    }
    object Signature(Dictionary<string, object> driver, Dictionary<string, object> request) {
        var signature = Field(request, "signature") as string;
        if ((Field(request, "previous") as string) != (Field(driver, "driverSignatureId") as string)) throw new Refusal(409, "이미 등록된 기사 서명이 있습니다.");
        if (signature == null || !signature.StartsWith("data:image/png;base64,")) throw new Refusal(409, "서명을 확인하세요.");
        driver["signature"] = signature; driver["driverSignatureId"] = "S-" + driver["id"] + "-" + (++serial);
        return new { id = driver["driverSignatureId"] };
    }
}
}
