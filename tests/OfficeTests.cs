using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obnotia.Driver;
using Obnotia.Stubs;
using Xunit;

namespace Obnotia.Driver.Tests {
// Runs the app's Api against the stand-in office server, started fresh for each test.
public class OfficeTests : IDisposable {
    readonly Office office;
    public OfficeTests() {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        office = new Office(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"));
        // The origin is set process-wide, so every Api created in the test talks to this test's
        // server.
        Environment.SetEnvironmentVariable("OBNOTIA_ORIGIN", "http://127.0.0.1:" + port);
    }
    public void Dispose() { office.Dispose(); }

    static async Task<Api> SignedIn(string login = "kim01", string password = "1234") {
        // With false as the third argument, Open returns null (as the first test asserts), but the
        // Api stays signed in for the calls that follow.
        var api = new Api(false); await api.Open(login, password, false); return api;
    }

    [Fact]
    public async Task SignInRefusesWrongPasswordAndKeepsASessionForTheNextStart() {
        var wrong = await Assert.ThrowsAsync<Declined>(() => new Api(false).Open("kim01", "0000", true));
        Assert.Equal(401, wrong.Code);
        Assert.Equal("로그인 정보를 확인해 주세요.", wrong.Message);
        Assert.Null(await new Api(false).Open("kim01", "1234", false));
        var session = await new Api(false).Open("kim01", "1234", true);
        var vault = new Vault(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        vault.Save("session", session);
        // An Api built from the stored login reads the board without signing in again; kim01 holds
        // six stops in the seed.
        var board = await new Api(false, vault.Read<Login>("session")).Read();
        Assert.Equal("김수거", board.drivers.Single().name);
        Assert.Equal(6, board.stops.Length);
        await Assert.ThrowsAsync<Notice>(() => Task.FromResult(new Api(true, session)));
        var practice = new Api(true);
        await practice.Open("kim01", "1234", false);
        Assert.Equal(6, (await practice.Read()).stops.Length);
    }

    [Fact]
    public async Task PasswordChangeIsAskedForThenSignsInWithTheNewPasswordOnly() {
        // lee02 is seeded as needing a password change, so signing in without a new password gives
        // 409.
        var asked = await Assert.ThrowsAsync<Declined>(() => new Api(false).Open("lee02", "abcd", false));
        Assert.Equal(409, asked.Code);
        Assert.Contains("비밀번호 변경이 필요", asked.Message);
        var api = new Api(false);
        await api.Change("lee02", "abcd", "wxyz");
        Assert.Equal(2, (await api.Open("lee02", "abcd", true)).driver);
        // A fresh Api with the old password is refused with 401, while the new one on the next
        // line is accepted.
        Assert.Equal(401, (await Assert.ThrowsAsync<Declined>(() => new Api(false).Open("lee02", "abcd", false))).Code);
        Assert.NotNull(await new Api(false).Open("lee02", "wxyz", true));
    }

    [Fact]
    public async Task HoldAndReopenNeedTheCurrentVisitVersion() {
        var api = await SignedIn();
        var v = (await api.Read()).stops.Single(s => s.id == 103);
        // The accepted change raises the stop's visitVersion by one, so resending with the version
        // read earlier gets a 409.
        await api.Call<Reply>(api.Path + "/visit-state", Json.Write(new { stopId = v.id, version = v.visitVersion, state = "held" }));
        var stale = await Assert.ThrowsAsync<Declined>(() => api.Call<Reply>(api.Path + "/visit-state", Json.Write(new { stopId = v.id, version = v.visitVersion, state = "open" })));
        Assert.Equal(409, stale.Code);
        v = (await api.Read()).stops.Single(s => s.id == 103);
        Assert.Equal("held", v.visitState);
        Assert.True(v.Attempted);
    }

    [Fact]
    public async Task ReadDropsQueuedItemsWhoseStopIsGone() {
        var api = await SignedIn();
        var state = new State();
        state.queue.Add(new Pending { stop = 102, round = 1 });
        state.queue.Add(new Pending { stop = 999, round = 1 });
        state.drafts["999"] = new Draft();
        var board = await api.Read(state);
        Assert.Equal(new long[] { 102 }, state.queue.Select(q => q.stop));
        Assert.Empty(state.drafts);
        // The queue item and draft for 999 are removed, and the returned board no longer carries
        // the purged list.
        Assert.Null(board.purgedStops);
    }

    [Fact]
    public async Task FirstPickupAndCorrectionsAreAcknowledgedAndStaleOnesRefused() {
        var api = await SignedIn();
        var board = await api.Read();
        var v = board.stops.Single(s => s.id == 102);
        var t = Draft.For(v);
        t.Set(1, "fan", 2); t.handoverName = " 최인계 "; t.ink = "data:image/png;base64,iVBORw0KGgo=";
        var first = new Pending { body = t.Request(board, v), stop = v.id, round = v.round };
        await api.Send(first);
        board = await api.Read();
        v = board.stops.Single(s => s.id == 102);
        Assert.Equal(2, v.units);
        Assert.True(v.Done);
        // Resending the same pickup is refused because the stop already has a receipt.
        Assert.Equal(409, (await Assert.ThrowsAsync<Declined>(() => api.Send(first))).Code);

        var fix = Draft.For(v);
        fix.Set(1, "fan", 3);
        // Stop 102 has no measurement, so this edit is applied at once: units become 3 and
        // editVersion goes from 0 to 1.
        var edit = new Pending { body = fix.Request(board, v), stop = v.id, round = v.round, edit = true };
        await api.Send(edit);
        // This uses the board read before the edit. Stop 104 is measured, so its edit only records
        // the requested changes and waits in pending state.
        var measured = board.stops.Single(s => s.id == 104);
        var review = Draft.For(measured);
        review.Set(1, "monitor", 1);
        await api.Send(new Pending { body = review.Request(board, measured), stop = 104, edit = true });
        board = await api.Read();
        Assert.Equal(3, board.stops.Single(s => s.id == 102).units);
        Assert.Equal(1, board.stops.Single(s => s.id == 102).editVersion);
        measured = board.stops.Single(s => s.id == 104);
        Assert.Equal("pending", measured.editStatus);
        // The measured stop keeps its earlier units; only requestedChanges shows the single
        // changed row, with 1 after.
        Assert.Equal(3, measured.units);
        Assert.Equal(1, measured.requestedChanges.Single().after);
        // The edit body still carries version 0, which no longer matches editVersion 1, so it gets
        // a 409.
        var stale = await Assert.ThrowsAsync<Declined>(() => api.Send(edit));
        Assert.Equal(409, stale.Code);
    }

    [Fact]
    public async Task ReusedHandoverSendsTheTokenAndARenamedOneIsRefused() {
        var api = await SignedIn();
        var board = await api.Read();
        var v = board.stops.Single(s => s.id == 101);
        var renamed = Draft.For(v);
        renamed.Set(2, "tablet", 1); renamed.handoverName = "박관리";
        // Stop 101 offers its previous handover for reuse, and the draft itself refuses a
        // different name before anything is sent.
        Assert.Equal("이전 서명 정보를 다시 확인하세요.", Assert.Throws<Notice>(() => renamed.Request(board, v)).Message);
        var t = Draft.For(v);
        Assert.True(t.reuse);
        t.Set(2, "tablet", 1);
        var body = t.Request(board, v);
        Assert.Contains("reuse-101", body);
        await api.Send(new Pending { body = body, stop = v.id, round = v.round });
        Assert.Equal(1, (await api.Read()).stops.Single(s => s.id == 101).units);
    }
}
}
