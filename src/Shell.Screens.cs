/*
 * Builds the driver-facing screens of the main window: a new-version banner, the bottom tab bar,
 * the visit list and its past-pickup history, the per-visit status button, a day picker, the
 * profile page, the queue of unsent entries, and the path from opening a visit to sending a count
 * correction. Screens read from `board` (stops from the server) and `state` (local drafts and the
 * send queue), and they keep per-mode scroll and search positions in `listPosition` and
 * `historyPosition`. The `history` flag and `chosen` decide which list `Home` builds. A correction
 * passes through `ReviewEdit`, then `SignGate`, then `Keep`, then `SendVisit`, so the draft is
 * saved before it is sent.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
namespace Obnotia.Driver
{
    internal partial class Shell : Window
    {
        private void RenderRelease()
        {
            // `stamp` ties a "later" dismissal to one version on one day. A new version or a new
            // day makes the banner appear again. When `onProfile` is set, the banner ignores the
            // dismissal and offers no "later" button.
            if (releaseSlot == null) return;
            var version = availableRelease;
            var stamp = version + "@" + Today;
            releaseSlot.Content = null;
            if (version == null || (!onProfile && laterRelease == stamp)) return;
            var row = Row();
            if (!onProfile) Add(row, Flat("나중에", delegate
            {
                laterRelease = stamp;
                // A failed save is ignored. The dismissal still holds in memory through
                // `laterRelease` until the app restarts.
                try { vault.Save("update-later", stamp); } catch (Exception) { }
                // Re-rendering hides the banner right away, because `laterRelease` now equals
                // `stamp`.
                RenderRelease();
            }, Soft));
            Add(row, Btn("설치 주소 복사", delegate
            {
                try { System.Windows.Clipboard.SetText("https://app.example/manage/install.html#windows-update"); Tell("주소를 복사했어요. 브라우저 주소창에 붙여넣고 Windows용을 받아 주세요."); }
                catch (Exception) { Tell("브라우저에서 app.example을 열어 Windows용 앱을 받아 주세요."); }
            }, true));
            releaseSlot.Content = Box(Pair(Text("새 버전이 있어요  ·  " + version, 16, Ink, true), row), Light, 7);
        }
        private void ResetNavigation()
        {
            // Clears the scroll offset and search text of both modes, returns to the visit list,
            // and moves the history date back to today.
            listPosition = new ListPosition();
            historyPosition = new ListPosition();
            history = false;
            chosen = DateTime.Parse(Today);
        }
        private Border TabBar(MainTab selected)
        {
            var bar = new UniformGrid { Rows = 1 };
            Add(bar, Nav("Truck", "방문 목록", () => { history = false; Home(); }, selected == MainTab.Visits));
            Add(bar, Nav("Calendar", "내 수거 이력", ShowHistory, selected == MainTab.History));
            var unsent = Unsent.Count();
            // The queue tab appears only while at least one entry has not been acknowledged, and
            // its label carries that count.
            if (unsent > 0) Add(bar, Nav("Clock", "보낼 내역 " + unsent + "건", QueuePage, selected == MainTab.Queue, true));
            Add(bar, Nav("Account", "내 정보", Profile, selected == MainTab.Profile));
            return new Border { Background = System.Windows.Media.Brushes.White, BorderBrush = Color(LineColor), BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        }
        internal void Home(string msg = "")
        {
            // `page` is the saved position of the mode open at build time. Rows later restores the
            // scroll offset from it.
            var page = history ? historyPosition : listPosition;
            var outer = Stack();
            outer.Margin = new Thickness(14, 7, 14, 4);
            var visits = Stack();
            var search = Input(page.query);
            var searchBox = SearchField(search, "수거처명 또는 주소 검색", delegate { search.Text = ""; });
            if (history)
            {
                var dateButton = Btn(Inline(Glyph("Calendar", Green), Text(chosen.ToString("yyyy년 M월 d일"), 18, Ink, true)), delegate { SelectDay(delegate { Home(); }); });
                AutomationProperties.SetName(dateButton, "달력 열기");
                var pager = Inline(Flat("‹ 전날", delegate { chosen = chosen.AddDays(-1); Home(); }, Green),
                    dateButton,
                    Flat("다음 날 ›", delegate { chosen = chosen.AddDays(1); Home(); }, Green),
                    Btn("오늘", delegate { chosen = DateTime.Parse(Today); Home(); }));
                pager.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                Add(outer, pager);
            }
            // Unix seconds of midnight at the start of `Today` at UTC+9. For example, 00:00 at
            // +09:00 is 15:00 UTC of the previous day.
            var todayStart = new DateTimeOffset(DateTime.SpecifyKind(DateTime.Parse(Today), DateTimeKind.Unspecified), TimeSpan.FromHours(9)).ToUnixTimeSeconds();
            // History keeps attempted stops of the chosen day from rounds before today. The visit list keeps rounds
            // from seven days before today onward (7 × 86400 = 604800 seconds), and `Math.Max`
            // keeps that lower bound at 1 or more.
            var active = board.stops.Where(v => history
                ? v.round < todayStart && v.Attempted && v.day == chosen.ToString("yyyy-MM-dd")
                : v.round >= Math.Max(1, todayStart - 7 * 86400))
                .OrderBy(v => v.day).ThenBy(v => v.round).ThenBy(v => v.position).ToList();
            // Only stops still in the "open" visit state count toward the summary totals. Held or
            // cancelled stops stay listed but are not counted.
            var work = active.Where(v => v.visitState == "open").ToList();
            var summary = history
                ? Box(Pair(Text("수거 완료 " + work.Count(v => v.Done) + "곳", 18, Ink, true), Text("총 " + work.Sum(v => v.units) + "대", 20, Green, true)), Pale, 12)
                : Overview(work.Count, work.Count(v => v.Done), work.Count(v => !v.Done && Waiting(v) == null), work.Sum(v => v.units));
            Add(outer, summary);
            Add(outer, searchBox);
            var result = Text("", 16, Green, true);
            result.Margin = new Thickness(6, 6, 6, 2);
            Add(outer, result);
            visits.Margin = new Thickness(14, 0, 14, 12);
            var scroll = Scroll(visits);
            // Each mode keeps its own scroll offset and query. Switching modes therefore returns
            // to where that list was left.
            scroll.ScrollChanged += delegate { (history ? historyPosition : listPosition).offset = scroll.VerticalOffset; };
            search.TextChanged += delegate { (history ? historyPosition : listPosition).query = search.Text; Rows(); };
            void Rows()
            {
                visits.Children.Clear();
                var term = search.Text.Trim();
                // Matching is a plain `Contains` on the trimmed term against name or address. It
                // does not fold letter case.
                var shown = string.IsNullOrEmpty(term) ? active : active.Where(v => v.name.Contains(term) || v.address?.Contains(term) == true).ToList();
                // The visit list also renders the send queue above the rounds. History shows
                // visits only.
                if (history) Visits(visits, shown);
                else { Queue(visits); RoundList(visits, shown); }
                string unit(int n) => n.ToString("#,0");
                // Counts use a thousands separator, so 1234 becomes "1,234". The line stays empty
                // when no search term is set.
                result.Text = string.IsNullOrEmpty(term) ? "" : unit(shown.Count) + "개 수거처 / 전체 " + unit(active.Count) + "개";
                scroll.ScrollToVerticalOffset(page.offset);
            }
            Rows();
            Screen(history ? "내 수거 이력" : "현장 수거", Frame(outer, scroll), null, msg, null, history ? MainTab.History : MainTab.Visits);
            listOpen = true;
            // In demo mode the list is shown but the timer is not started.
            if (!Demo) timer.Start();
        }
        private IEnumerable<Pending> Unsent { get { return state.queue.Where(q => !q.acknowledged); } }
        /// <summary>
        /// Returns the queue entry for the visit whether it has been acknowledged or not. Callers
        /// check `acknowledged` themselves.
        /// </summary>
        private Pending Waiting(Visit v) { return state.queue.FirstOrDefault(q => q.stop == v.id); }
        private Button VisitButton(Visit v)
        {
            // Any visit state other than "open" counts as sent, including held and cancelled.
            var sent = v.visitState != "open";
            var waiting = Waiting(v);
            // A held draft is one marked `awaitingDriver` (see `HoldForSignature`) whose visit is
            // still open, not done and not locked.
            var held = state.drafts.TryGetValue(v.id.ToString(), out var work) && work != null && work.awaitingDriver && !v.Done && !v.Locked && !sent;
            // The label is picked by precedence. First comes queue status: acknowledged, error, or
            // waiting to send. Next come edit review states, then done with its unit count, then
            // held or cancelled. After that, a held draft shows "signature needed" if the board
            // has no driver signature, otherwise "continue sending". A draft with lines, the zero
            // flag, ink, or a typed handover name that is not reused shows "in progress". Anything
            // else shows "start".
            var stateText = waiting != null ? waiting.acknowledged ? "사무실 도착" : waiting.error != null ? "확인 필요" : "보낼 내역"
                : v.editStatus == "pending" ? "검토 중" : v.editStatus == "rejected" ? "수정 반려" : v.Done ? v.units + "대 완료" : sent ? v.visitState == "held" ? "보류" : "취소" : held ? string.IsNullOrEmpty(board.driverSignatureId) ? "기사 서명 필요" : "이어서 보내기" : work != null && (work.lines.Count > 0 || work.zero || work.ink != null || (!work.reuse && !string.IsNullOrWhiteSpace(work.handoverName))) ? "작성 중" : "수거 시작";
            // Red marks non-open, rejected, or errored-queue visits. Amber marks held drafts,
            // unacknowledged queue entries and pending reviews. Green covers the rest.
            var danger = sent || v.editStatus == "rejected" || waiting?.error != null;
            var attention = held || waiting != null && !waiting.acknowledged || v.editStatus == "pending";
            var brush = danger ? Red : attention ? "#995618" : Green;
            var indicator = Box(Text(stateText, 16, brush, true), danger ? "#FCEAE7" : attention ? "#FFF0D5" : Pale, 6);
            indicator.CornerRadius = new CornerRadius(10); indicator.VerticalAlignment = VerticalAlignment.Center;
            // The subtitle omits the bin count for self-pickup visits and falls back to the
            // district when the address is blank. Empty parts are dropped before joining.
            var b = Btn(Pair(Stack(Text(ShortName(v), 19, Ink, true), Text(string.Join("  ·  ", new[] { v.SelfPickup ? "" : "수거함 " + v.sites + "개", string.IsNullOrWhiteSpace(v.address) ? v.district : v.address }.Where(x => !string.IsNullOrWhiteSpace(x))), 15, Soft)),
                Inline(indicator, Glyph("Arrow", Soft, 18))), delegate { Open(v); });
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            b.MinHeight = 80; b.BorderBrush = Color(LineColor); AutomationProperties.SetName(b, v.name + " " + stateText);
            return b;
        }
        private void SelectDay(Action<DateTime> day)
        {
            var picker = new System.Windows.Controls.Calendar { DisplayDate = chosen, SelectedDate = chosen, FirstDayOfWeek = DayOfWeek.Sunday, Language = System.Windows.Markup.XmlLanguage.GetLanguage("ko-KR"), BorderThickness = new Thickness(0) };
            var calendar = new System.Windows.Controls.Viewbox { Child = picker, Stretch = System.Windows.Media.Stretch.Uniform, MaxWidth = 480, MaxHeight = 470 };
            var date = Input(chosen.ToString("yyyy-MM-dd")); date.MaxLength = 10;
            picker.SelectedDatesChanged += delegate
            {
                var d = picker.SelectedDate;
                // The text box follows the day selected on the calendar.
                if (d.HasValue)
                {
                    date.Text = d.Value.ToString("yyyy-MM-dd");
                }
            };
            Action choose = delegate
            {
                DateTime d;
                // After the strict parse, the date must format back to the exact trimmed text. Any
                // input that does not round-trip is rejected with a format hint.
                if (!DateTime.TryParseExact(date.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) || d.ToString("yyyy-MM-dd") != date.Text.Trim()) { Tell("YYYY-MM-DD 형식으로 입력해 주세요."); return; }
                picker.SelectedDate = d;
                chosen = d; day(d);
            };
            date.KeyDown += delegate (object s, KeyEventArgs a) { if (a.Key == Key.Enter) choose(); };
            var body = Frame(new Border(), calendar, Pair(date, Btn("이 날짜 보기", choose, true)));
            body.MaxWidth = 490; body.VerticalAlignment = VerticalAlignment.Center;
            Screen("수거 날짜 선택", body, delegate { Home(); });
        }
        private void Profile()
        {
            Func<string, string, Action, Button> setting = delegate (string glyph, string caption, Action action)
            {
                var row = Flat(Pair(Inline(Glyph(glyph, Green), Text(caption, 18, Ink, true)), Glyph("Arrow", Soft, 19)), action, Green);
                row.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                row.MinHeight = 62;
                AutomationProperties.SetName(row, caption);
                return row;
            };
            // Only a null signature id counts as unregistered here.
            var registered = board.driverSignatureId != null;
            var avatar = new Border { Background = Color(Pale), Width = 58, Height = 58,
                CornerRadius = new CornerRadius(29), Child = Glyph("Account", Green, 31),
                Margin = new Thickness(3, 0, 14, 0) };
            var identity = Inline(avatar, Stack(
                Text(DriverName(), 22, Ink, true),
                Text(registered ? "기사 서명 등록 완료" : "기사 서명 미등록", 16, Soft)));
            var settingsBody = Stack(setting("Sign", registered ? "기사 서명 변경" : "기사 서명 등록", DriverSign),
                new Border { Height = 1, Background = Color(LineColor), Margin = new Thickness(11, 0, 11, 0) },
                setting("Box", "품목 순서 설정", delegate { OrderPage(); }),
                new Border { Height = 1, Background = Color(LineColor), Margin = new Thickness(11, 0, 11, 0) },
                shortcut?.PointsHere == true ? setting("Truck", "바탕 화면 바로가기 위치 보기", FindShortcut) : setting("Truck", "바탕 화면 바로가기 만들기", delegate { CreateShortcut(Profile); }));
            var settings = Box(settingsBody, White, 5);
            var body = Stack(Box(identity, White, 20), settings, Pair(Text("현장 수거  ·  Windows  " + Installed.ToString(3), 14, Soft),
                Flat(Demo ? "연습 끝내기" : "로그아웃", Logout, Red)));
            body.MaxWidth = 720; body.Margin = new Thickness(0, 8, 0, 0);
            Screen("내 정보", Scroll(body), () => Home(), "", null, MainTab.Profile);
        }
        private void QueuePage()
        {
            var unsent = Unsent.ToArray();
            // With nothing left to send, the page is skipped and the visit list opens instead.
            if (unsent.Length == 0) { Home(); return; }
            var head = Stack(Text("기기에 저장된 내역이에요. 다시 입력하지 않아도 돼요.", 17, Ink, true));
            // The auto-send hint shows only if at least one entry has no error.
            if (unsent.Any(q => q.error == null)) Add(head, Text("인터넷에 연결된 상태로 방문 목록을 열어 두면 사무실로 자동으로 보내요.", 16, Soft));
            var panel = Stack(Box(head, Pale, 14));
            foreach (var q in unsent)
            {
                var row = Stack(Text(q.title, 18, Ink, true), Text((q.edit ? "수량 수정" : "수거 완료") + "  ·  " + q.QuantityLabel(), 16));
                Add(row, Text(q.error == null ? "자동 전송 예정" : "확인 필요  ·  " + q.error, 16, q.error == null ? Soft : Red));
                // Only errored entries can be released. Releasing removes the entry from the queue
                // but leaves the draft on the device.
                if (q.error != null) Add(row, Btn("자동 전송 해제", delegate
                {
                    if (!Confirm("자동 전송을 멈출까요? 작성한 내용은 기기에 남아요. 방문 목록에서 해당 수거처를 다시 열어 확인하세요.")) return;
                    state.queue.Remove(q);
                    // If saving fails, the entry is put back so memory still matches what is
                    // stored.
                    if (!Save()) { state.queue.Add(q); return; }
                    Home("배정과 기존 수거 내역을 확인하세요.");
                }));
                Add(panel, Box(row, White, 14));
            }
            Screen(string.Format("보낼 내역 {0}건", unsent.Length), Frame(new Border(), Scroll(panel),
                Btn("지금 사무실로 보내기", delegate { Run(async delegate { foreach (var q in Unsent) q.error = null; await Sync(false); }, false); }, true)),
                delegate { Home(); }, "", null, MainTab.Queue);
        }
        internal void Open(Visit v)
        {
            var waiting = Waiting(v);
            // Acknowledged and still-queued entries block reopening. While an entry is queued, the
            // visit can only be reached through the queue page.
            if (waiting != null && waiting.acknowledged) { Tell("사무실에 도착했어요. 방문 목록을 새로고침해 주세요."); return; }
            if (waiting != null) { QueuePage(); return; }
            // A done visit whose collected lines do not add up to `units` is refused. A null
            // `collected` counts as zero, so a done visit with units and no lines is also refused.
            if (v.Done && (v.collected ?? Array.Empty<Collected>()).Sum(l => l.qty) != v.units) { Tell("수거 내역을 불러오지 못했습니다. 목록을 새로고침하세요."); return; }
            var key = v.id.ToString();
            var d = state.drafts.TryGetValue(key, out var existing) ? existing : Draft.For(v);
            // A reused handover name is kept only while the previous handover still allows
            // auto-reuse under the same name. Otherwise both the flag and the name are cleared.
            if (d.reuse && (v.previousHandover?.autoReuse != true || v.previousHandover.name != d.handoverName))
            {
                d.reuse = false;
                d.handoverName = "";
            }
            // A changed receipt or edit version means the server record moved on since the draft
            // was made. Declining the prompt leaves the visit unopened and the draft untouched.
            if (d.receipt != v.receipt || d.version != v.editVersion)
            {
                if (!Confirm("서버의 수거 내역이 바뀌었습니다. 이전 임시 수량을 지우고 최신 내역을 열까요?")) return;
                state.drafts.Remove(key);
                d = Draft.For(v);
                Save();
            }
            Detail(v, d);
        }
        private bool Keep(Visit v, Draft t)
        {
            // Drafts are keyed by the visit id as a string, matching the lookups in `Open` and
            // `VisitButton`. The result is whether `Save` succeeded.
            state.drafts[v.id.ToString()] = t;
            return Save();
        }
        private bool HoldForSignature(Visit v, Draft t)
        {
            // Refuses while busy, while the visit is queued, locked or done, or when the visit is
            // no longer open.
            if (busy || Waiting(v) != null || v.Locked || v.Done || v.visitState != "open") return false;
            // This flag is what `VisitButton` reads to show a held draft that can be resumed.
            t.awaitingDriver = true;
            return Keep(v, t);
        }
        internal static string MapLink(string raw)
        {
            var address = raw?.Trim();
            // Returns null, so no map button appears, for short, overlong, digit-free, or
            // control-character text, for anything containing "://", and for text with a
            // phone-shaped digit run. That run is 0 plus one or two digits, then three or four
            // digits, then four digits, optionally separated by "-", "." or a space.
            if (string.IsNullOrEmpty(address) || address.Length < 3 || address.Length > 180
                || !address.Any(char.IsDigit) || address.Any(char.IsControl) || address.Contains("://")
                || System.Text.RegularExpressions.Regex.IsMatch(address, @"0\d{1,2}[-. ]?\d{3,4}[-. ]?\d{4}"))
                return null;
            // Builds a Naver Map search link with the address percent-escaped.
            return "https://map.naver.com/p/search/" + Uri.EscapeDataString(address);
        }
        private void CopyText(string text, string label)
        {
            // Only the clipboard's `ExternalException` is caught. Other exceptions propagate.
            try { System.Windows.Clipboard.SetText(text); Tell(label + " 복사했어요."); }
            catch (System.Runtime.InteropServices.ExternalException) { Tell("복사할 수 없어요. 잠시 후 다시 눌러 주세요."); }
        }
        private void PlaceTools(StackPanel header, Visit v)
        {
            var map = MapLink(v.address);
            if (!string.IsNullOrWhiteSpace(v.address))
            {
                Add(header, Text(v.address, 16, Ink));
                var row = Row();
                if (map != null)
                    Add(row, Flat(Inline(Glyph("Pin", Green), Text("네이버 지도", 16, Green, true)), delegate
                    {
                        // `Process.Start` can return null, so the result is disposed through `?.`.
                        // Only the two listed exception types are turned into a message.
                        try { Process.Start(new ProcessStartInfo(map) { UseShellExecute = true })?.Dispose(); }
                        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException) { Tell("지도를 열 수 없어요. 주소를 복사해 지도에서 검색하세요."); }
                    }, Green));
                Add(row, Flat("주소 복사", delegate { CopyText(v.address.Trim(), "주소를"); }, Green));
                Add(header, row);
            }
            // Entry notes and bin numbers each appear only when non-blank.
            if (!string.IsNullOrWhiteSpace(v.entry))
                Add(header, Text(v.entry, 16, Ink));
            if (!string.IsNullOrWhiteSpace(v.binNumbers))
                Add(header, Text("수거함 번호  " + v.binNumbers, 16, Ink));
            var contact = v.visitContact;
            if (!string.IsNullOrWhiteSpace(contact?.phone))
                Add(header, Pair(Text(("담당자  " + contact.name).Trim() + "   " + contact.phone, 16, Green, true),
                    Flat("번호 복사", delegate { CopyText(contact.phone.Trim(), "전화번호를"); }, Green)));
            else if (!string.IsNullOrWhiteSpace(contact?.name))
                Add(header, Text("담당자  " + contact.name, 16, Green, true));
        }
        private void ReviewEdit(Visit v, Draft t)
        {
            var changedRows = t.Changes(board, v);
            // Edits that change no item quantity are stopped before review.
            if (changedRows.Length == 0) { Tell("수량이 바뀐 품목이 없어요."); return; }
            // An empty line list must be confirmed through the zero flag before it can be sent as
            // zero units.
            if (t.lines.Count == 0 && !t.zero) { Tell("이번 방문 수거 0대를 확인하세요."); return; }
            var measured = v.measured.HasValue;
            var changed = t.lines.Sum(l => l.qty);
            // For example, with 12 units on record and lines summing to 10, this reads "총 12대 →
            // 10대". When the sums match, it reads "총 12대 유지".
            var total = changed == v.units ? "총 " + v.units + "대 유지" : "총 " + v.units + "대  →  " + changed + "대";
            var summary = Stack(Text(ShortName(v), 21, Ink, true), Text(total, 21, Green, true),
                Text(measured ? "무게를 등록한 수거처예요. 사무실 승인 후 반영됩니다." : "저장하면 사무실에 바로 반영됩니다.", 17, Soft));
            var actions = RowAligned(Btn("다시 보기", delegate { Detail(v, t); }),
                Btn(measured ? "요청 보내기" : "수정 확정", delegate
                {
                    // Order matters here. The signature gate runs first. `Keep` then saves the
                    // draft, so a failed send leaves it on the device. Only after that does
                    // `SendVisit` run as an edit.
                    if (!SignGate(t)) return;
                    if (busy || Waiting(v) != null || !Keep(v, t)) return;
                    Run(async delegate { if (await SendVisit(v, t, true)) Home(); }, true);
                }, true));
            var body = Frame(summary, Scroll(ChangeRows(changedRows)), actions);
            body.MaxWidth = 760;
            Screen("수정 내용 확인", body, delegate { Detail(v, t); });
        }
        private void ShowHistory()
        {
            history = true;
            Home();
        }
        private void Visits(StackPanel panel, List<Visit> list)
        {
            foreach (var v in list) Add(panel, VisitButton(v));
        }
        private void RoundList(StackPanel panel, List<Visit> list)
        {
            // One fold per round, headed by its trip line. `expanded` keeps the rounds folded
            // open in this mode, so each stays as the driver left it.
            foreach (var round in list.GroupBy(v => v.round))
            {
                var id = round.Key;
                var visits = Stack();
                Visits(visits, round.ToList());
                var fold = (StackPanel)Fold(round.First().Trip + "  ·  " + round.Count() + "곳", visits, listPosition.expanded.Contains(id));
                ((Button)fold.Children[0]).Click += delegate { if (!listPosition.expanded.Remove(id)) listPosition.expanded.Add(id); };
                Add(panel, fold);
            }
        }
        private void Queue(StackPanel panel)
        {
            // While entries are unsent, one row with their count opens the queue page.
            var unsent = Unsent.Count();
            if (unsent == 0) return;
            var row = Btn(Pair(Inline(Glyph("Clock", Red), Text("보낼 내역 " + unsent + "건", 18, Red, true)), Glyph("Arrow", Soft, 18)), QueuePage);
            row.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            row.BorderBrush = Color(LineColor);
            Add(panel, row);
        }
        /// <summary>
        /// A correction needs the driver signature, practice aside; without it the driver is told
        /// and may register it now.
        /// </summary>
        private bool SignGate(Draft t)
        {
            if (Demo || !string.IsNullOrEmpty(board.driverSignatureId)) return true;
            if (Confirm("수량 수정은 기사 서명을 등록한 뒤 보낼 수 있어요. 지금 등록할까요?")) DriverSign();
            else Tell("기사 서명을 등록하고 보내 주세요.");
            return false;
        }
        /// <summary>
        /// Sends the draft through the queue and `Sync`, as `Submit` does; true once the office
        /// took it. A refusal stays on the queue with its error. Practice alone applies the counts
        /// to the visit on the device.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> SendVisit(Visit v, Draft t, bool edit)
        {
            var body = t.Request(board, v);
            if (Demo)
            {
                v.units = t.lines.Sum(l => l.qty);
                v.collected = t.lines.Select(l => new Collected { id = l.product, site = l.site, qty = l.qty }).ToArray();
                state.drafts.Remove(v.id.ToString());
                return true;
            }
            var item = new Pending { body = body, stop = v.id, round = v.round, title = v.WorkName + "  " + v.day + "   " + v.name, edit = edit };
            state.queue.Add(item);
            if (!Keep(v, t)) { state.queue.Remove(item); return false; }
            await Sync(false);
            return !state.queue.Contains(item);
        }
        private static StackPanel ChangeRows(ChangeRow[] changes)
        {
            var panel = Stack();
            // Changes are grouped per bin, with bins in ascending order.
            foreach (var sites in changes.GroupBy(c => c.site).OrderBy(g => g.Key))
            {
                Add(panel, Box(Text(sites.Key + "번 수거함", 16, Green, true), Pale, 6));
                foreach (var change in sites)
                    Add(panel, Pair(Text(change.name), Text(change.before + "대  →  " + change.after + "대", 18, change.after < change.before ? Red : Green, true)));
            }
            return panel;
        }
        private Border WorkBadge(Visit v)
        {
            // Self-pickup visits get the blue badge colours. All others get green.
            return Box(Text(v.WorkName, 15, v.SelfPickup ? "#174F90" : Green, true), v.SelfPickup ? "#E1EDFF" : Pale, 6);
        }
    }
}
