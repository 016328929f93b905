/*
 * Unit tests of driver-side logic that needs no server: the embedded product catalog, which visits
 * count as attempted, the demo stops, the Desktop shortcut offer remembered in a data folder, and
 * the order in which a draft's request builder refuses incomplete input.
 */
using System;
using System.IO;
using System.Linq;
using Obnotia.Driver;
using Xunit;

namespace Obnotia.Driver.Tests {
public class CoreTests {
    [Fact]
    public void CatalogLoadsTheEmbeddedProductList() {
        Assert.True(Catalog.Items.Count >= 8);
        // Every catalog row has exactly four columns, and the third column (index 2) holds the
        // product group checked below.
        Assert.All(Catalog.Items.Values, row => Assert.Equal(4, row.Length));
        Assert.Equal(new[] { "일반(라)", "일반(다)", "일반(나)", "일반(가)", "특정(가)", "특정(나)", "태양광패널", "기타" }.OrderBy(g => g),
            Catalog.Items.Values.Select(row => row[2]).Distinct().OrderBy(g => g));
        // An id missing from the catalog falls into the catch-all group "기타", which also appears
        // in the list of eight groups above.
        Assert.Equal("기타", Catalog.Group("unknown"));
    }

    [Fact]
    public void HistoryKeepsAttemptedStopsAndPracticeStopsFallInTheVisitList() {
        // A fresh visit has no receipt and the default visit state, so it is not attempted; either
        // a receipt or a state such as held makes it attempted.
        Assert.False(new Visit().Attempted);
        Assert.True(new Visit { receipt = "R-1" }.Attempted);
        Assert.True(new Visit { visitState = "held" }.Attempted);
        // The visit list keeps rounds from seven days before the start of today (UTC+9).
        var todayStart = new DateTimeOffset(DateTime.SpecifyKind(DateTime.UtcNow.AddHours(9).Date, DateTimeKind.Unspecified), TimeSpan.FromHours(9)).ToUnixTimeSeconds();
        var stops = Catalog.Demo().stops;
        Assert.Equal(5, stops.Length);
        Assert.All(stops, v => Assert.True(v.round >= todayStart - 7 * 86400 && v.round >= todayStart));
    }

    [Fact]
    public void DeclinedShortcutOfferIsRecordedBeforeAnyInstall() {
        var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A fresh folder under the temp path stands in for the app's data folder, so no earlier
        // run's choice affects the first ShouldOffer.
        var shortcut = new DesktopShortcut("OBNOTIA-Driver.exe", data, Path.GetTempPath(), new Version(1, 0, 0));
        Assert.True(shortcut.ShouldOffer);
        shortcut.Dismiss();
        // A second instance over the same data folder reads the recorded decline, so the offer is
        // not repeated after a restart.
        Assert.False(new DesktopShortcut("OBNOTIA-Driver.exe", data, Path.GetTempPath(), new Version(1, 0, 0)).ShouldOffer);
        // Directory.Delete throws if the folder is missing, so this also relies on Dismiss having
        // created it.
        Directory.Delete(data, true);
    }

    [Fact]
    public void RequestRefusesWhatTheVisitPageMustNotSend() {
        var board = new Board { products = new[] { new Product { id = "fan", name = "선풍기" } }, stops = new Visit[0], driverSignatureId = "S-1" };
        var v = new Visit { id = 7, sites = 1, vehicle = "12가3456" };
        // Each call builds the request for the same board and visit and returns the Notice text,
        // so every step below fixes one gap and exposes the next check.
        Func<Draft, string> refusal = d => Assert.Throws<Notice>(() => d.Request(board, v)).Message;
        var t = Draft.For(v);
        Assert.Equal("품목을 선택하거나 수거 0대를 확인하세요.", refusal(t));
        t.zero = true;
        Assert.Equal("인계자 이름을 입력하세요.", refusal(t));
        t.handoverName = "최인계";
        Assert.Equal("인계자 서명을 받아 주세요.", refusal(t));
        t.ink = "data:image/png;base64,AA==";
        // With zero units confirmed, a handover name and the ink set, the request is accepted and
        // its JSON carries the ink as the signature field.
        Assert.Contains("\"signature\":\"data:image/png;base64,AA==\"", t.Request(board, v));
        t.Set(1, "fan", 2); t.Set(2, "fan", 1);
        // The visit has one site, so a line for site 2 is refused.
        Assert.Equal("수거함과 수량을 확인하세요.", refusal(t));
        v.receipt = "R-7";
        Assert.Equal("배정이 변경됐습니다. 목록을 새로고침하세요.", refusal(t));
        // The board drops the driver signature while the draft still waits for it, so this refusal
        // comes only after the other checks pass.
        board.driverSignatureId = null; v.receipt = null; t.awaitingDriver = true;
        Assert.Equal("기사 서명을 등록한 뒤 보내 주세요.", refusal(t));
    }
}
}
