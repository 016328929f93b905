/*
 * Builds the driver's visit screen and its signing tools. Detail rebuilds the whole page from a
 * Visit and its Draft each time something changes, and its buttons lead to Change (visit state),
 * Submit (queue or send the record) and DriverSign (one-time driver signature). HandoverPad and
 * DriverSign both use SignaturePad; Encode turns the strokes into a PNG data URL for the server.
 * The handover pad keeps its strokes in step with the draft's saved ink and approved name, and
 * clears them whenever those no longer match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using Media = System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace Obnotia.Driver
{
partial class Shell : Window
{
    void Detail(Visit v, Draft t, string msg = "")
    {
        // A visit can be edited only while it is open and not locked; needSign is true when a
        // real, unfinished visit exists but no driver signature id is registered yet.
        bool open = v.visitState == "open", edit = open && !v.Locked;
        var needSign = !Demo && !v.Done && string.IsNullOrEmpty(board.driverSignatureId);
        var head = Stack(
            Inline(WorkBadge(v), Text(v.SelfPickup ? "거래처" : "수거처", 16, Ink, true)),
            Text(ShortName(v), 23, Ink, true),
            Text(v.SelfPickup ? v.Trip : v.Trip + "  ·  수거함 " + v.sites + "개", 16, Soft));
        PlaceTools(head, v);
        var left = Stack(Box(head, White, 14));
        var right = Stack();
        var page = new Grid();
        page.ColumnDefinitions.Add(new ColumnDefinition());
        page.ColumnDefinitions.Add(new ColumnDefinition());
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Add(page, left);
        Grid.SetColumn(Add(page, right), 1);
        var scroll = Scroll(page);
        // Keeps the right column between 360 and 470 wide: at 1000 wide, 1000*.5-18 = 482 is
        // capped to 470; at 600 wide, 282 is raised to 360.
        page.SizeChanged += (s, e) =>
        {
            page.MaxWidth = Math.Max(560, page.ActualWidth);
            right.MaxWidth = Math.Min(Math.Max(360, page.ActualWidth * .5 - 18), 470);
        };

        TextBox nameField = null;
        // When the scroll area resizes while the handover name box is not focused, logical focus
        // is cleared in the page's focus scope; nameField is only set further down, when a new
        // name is being taken.
        scroll.SizeChanged += (s, e) =>
        {
            if (nameField != null && !nameField.IsKeyboardFocusWithin)
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(panel.Content as DependencyObject ?? this), null);
        };

        // Hold, cancel and reopen are offered only before completion, while unlocked and before
        // any weight is measured; an open visit gets the hold/cancel fold in the header, and a
        // held or cancelled one shows its state with a reopen button.
        if (!v.Done && !v.Locked && !v.measured.HasValue)
        {
            if (open)
                Add(head, Fold("수거 보류 · 취소", Row(
                    Btn("수거 보류", () => Change(v, "held"), false, Red),
                    Btn("수거 취소", () => Change(v, "cancelled"), false, Red)), false));
            else Add(left, Row(
                Text(v.visitState == "held" ? "수거 보류" : "수거 취소", 17, Red),
                Btn("방문 다시 열기", () => Change(v, "open"))));
        }

        var instruction = Text("", 16, Soft, true);
        instruction.TextAlignment = TextAlignment.Center;
        instruction.Margin = new Thickness(6, 4, 6, 8);

        // Sets the guidance line from the draft; it shows only while editing, and only when zero
        // was confirmed or no lines exist. HandoverPad calls it again through its idle timer.
        void Guide()
        {
            instruction.Text = edit ? (t.zero ? "0대 확인을 선택했습니다" : t.lines.Count == 0 ? "“품목 등록”을 눌러 수거 품목이나 0대를 입력하세요" : "") : "";
            instruction.Visibility = instruction.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        Guide();

        UniformGrid foot;
        if (open)
        {
            // Counts distinct products and total units: lines (A,2), (A,1) and (B,3) give 2
            // products and 6 units.
            int products = t.lines.Select(l => l.product).Distinct().Count(), units = t.lines.Sum(l => l.qty);
            var summary = Text(products + "품목   ·   총 " + units + "대", 19, Green, true);
            var btn = Btn(v.Done ? "품목 수정" : "품목 등록", () => Items(v, t), true);
            btn.MinWidth = 146; btn.MinHeight = 56;
            btn.FontSize = 18;
            var col = Stack(Inline(Glyph("Box", Green), Text("수거 품목", 17, Ink, true)), edit ? Pair(summary, btn) : (UIElement)summary);
            if (t.lines.Count > 0)
            {
                var groups = Stack();
                // Lines are grouped by bin number in ascending order, each group headed by its own
                // unit total.
                foreach (var g in t.lines.GroupBy(l => l.site).OrderBy(g => g.Key))
                {
                    string site = v.SelfPickup ? "회수 품목" : g.Key + "번 수거함";
                    int total = g.Sum(l => l.qty);
                    var h = Pair(Text(site, 16, Green, true), Text(total + "대", 17, Green, true));
                    Add(groups, Box(h, Pale, 5));
                    foreach (var line in g)
                    {
                        // Falls back to the raw product id when the board has no matching product.
                        string name = board.products.FirstOrDefault(b => b.id == line.product)?.name ?? line.product;
                        Add(groups, Pair(Text(name, 17, Ink), Text(line.qty + "대", 17, Ink, true)));
                    }
                }
                Add(col, Fold("품목별 내역", groups, v.Done));
            }
            else if (edit)
            {
                // The zero-units checkbox only appears for an editable visit with no lines;
                // clicking it rebuilds the whole screen so the guidance and buttons follow the new
                // value.
                var zero = new CheckBox { Content = "이번 방문 수거 0대 확인", IsChecked = t.zero, MinHeight = 48, Padding = new Thickness(7, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 2, 6, 2) };
                zero.Click += (s, e) => { t.zero = zero.IsChecked == true; Detail(v, t); };
                Add(col, zero);
            }
            // A finished visit with a pending or rejected edit request shows its status above the
            // items, with the requested quantities folded beneath.
            if (v.Done && (v.editStatus == "pending" || v.editStatus == "rejected"))
            {
                bool rejected = v.editStatus == "rejected";
                var status = Stack(Text(rejected ? "수정 반려  ·  " + v.units + "대 유지" : "사무실 검토 중  ·  현재 " + v.units + "대", 17, rejected ? Red : Ink, true));
                if (v.requestedChanges?.Length > 0)
                    Add(status, Fold("요청한 수량 보기", ChangeRows(v.requestedChanges), false));
                Add(left, Box(status, rejected ? "#FCEAE7" : "#FFF0D5", 9));
            }
            Add(left, Box(col, White, 14));

            if (v.Done)
                Add(left, Text(v.Locked ? "확인 전용 내역입니다." : v.measured.HasValue ? "무게 등록 후에는 사무실에서 수정 요청을 검토합니다." : "수량 수정 시 기존 서명은 유지됩니다.", 16, Soft));
            else if (edit)
            {
                if (needSign)
                    Add(right, Box(Stack(Text("기사 서명을 나중에 등록해도 돼요. 임시 저장한 내역은 자동으로 전송되지 않아요.", 16, Ink, true)), "#FFF0D5", 10));
                else if (t.awaitingDriver)
                    Add(right, Box(Text("기사 서명이 등록됐어요. 내용을 확인하고 수거 완료를 눌러 주세요.", 16, Green, true), Pale, 10));
                // Either shows the previous handover name and signature being reused, with a way
                // to take a new one, or a name box plus a fresh signature pad.
                var sign = Stack(Inline(Glyph("Sign", Green), Text(t.reuse ? "인계자" : "인계자 이름", 17, Ink, true)));
                if (t.reuse) { Add(sign, Text(t.handoverName + "   ·   이전 서명 사용", 17, Green, true)); Add(sign, Btn("새로 받기", () => { t.reuse = false; Detail(v, t); })); }
                else
                {
                    nameField = Input(t.handoverName);
                    // The name is stored trimmed and capped at 30 characters.
                    nameField.MaxLength = 30; nameField.TextChanged += (s, e) => t.handoverName = nameField.Text.Trim();
                    Add(sign, nameField); Add(sign, HandoverPad(v, t, Guide, scroll, nameField));
                    // Offered only when the previous handover is marked for automatic reuse;
                    // UsePrevious restores it and the screen is rebuilt.
                    if (v.previousHandover?.autoReuse ?? false)
                        Add(sign, Flat("등록된 서명으로 돌아가기", () => { t.UsePrevious(); Detail(v, t); }, Green));
                }
                Add(right, Box(sign, White, 14));
            }
        }

        foot = new UniformGrid { Rows = 1, MaxWidth = 780 };
        // Without a driver signature, the footer offers saving for later or registering the
        // signature; with one, it offers sending later (unfinished real visits), reviewing changes
        // (finished visits) or completing. A non-editable visit gets an empty footer.
        if (edit && needSign)
        {
            Add(foot, Btn("저장하고 나중에 보내기", () => Submit(v, t, true)));
            Add(foot, Btn("기사 서명 등록", () => DriverSign(), true));
        }
        else if (edit)
        {
            if (!Demo && !v.Done)
                Add(foot, Btn("나중에 전송", () => Submit(v, t, true)));
            if (v.Done)
            {
                var review = Btn("수정 내용 확인", () => ReviewEdit(v, t), true);
                // Review is enabled only when the draft differs from the saved record; otherwise
                // the guidance line is overridden with a hint.
                review.IsEnabled = t.Changes(board, v).Length > 0;
                if (!review.IsEnabled) { instruction.Text = "수량을 바꾸면 변경 내용을 확인할 수 있어요."; instruction.Visibility = Visibility.Visible; }
                Add(foot, review);
            }
            else Add(foot, Btn("수거 완료", () => ConfirmScope(v, t), true));
        }
        // Sizes every footer button the same after they are all added.
        foreach (var b in foot.Children.OfType<Button>()) { b.MinHeight = 58; b.FontSize = 19; }

        Screen(v.SelfPickup ? "자가회수" : (v.Done ? "수거 현황" : "단지 수거"),
            Frame(new Border(), scroll, Stack(instruction, foot)), () => Home(), msg);
        // Runs after Screen so panel.Content is the page just shown.
        if (nameField != null) DismissNameOnOutsideInput((FrameworkElement)panel.Content, nameField);
    }

    /// <summary>
    /// Tunnelling preview handlers run before the tapped control handles the press, so a touch, pen
    /// or mouse press anywhere outside the name box drops its focus; presses inside the box leave
    /// focus alone.
    /// </summary>
    static void DismissNameOnOutsideInput(FrameworkElement page, TextBox field)
    {
        // Lets the page take focus without joining the Tab order.
        page.Focusable = true;
        KeyboardNavigation.SetIsTabStop(page, false);
        page.PreviewTouchDown += (s, e) => { if (field.IsKeyboardFocusWithin && !field.IsAncestorOf(e.OriginalSource as DependencyObject)) FocusManager.SetFocusedElement(FocusManager.GetFocusScope(field), null); };
        page.PreviewStylusDown += (s, e) => { if (field.IsKeyboardFocusWithin && !field.IsAncestorOf(e.OriginalSource as DependencyObject)) FocusManager.SetFocusedElement(FocusManager.GetFocusScope(field), null); };
        page.PreviewMouseDown += (s, e) => { if (field.IsKeyboardFocusWithin && !field.IsAncestorOf(e.OriginalSource as DependencyObject)) FocusManager.SetFocusedElement(FocusManager.GetFocusScope(field), null); };
    }

    /// <summary>
    /// Asks for confirmation, then sends the new state with the known version; local state,
    /// version, save and sync change only after the call returns without throwing. Demo mode just
    /// sets the state and returns home.
    /// </summary>
    void Change(Visit v, string status)
    {
        var word = status == "open" ? "다시 열기" : status == "held" ? "보류" : "취소";
        if (!Confirm(v.name + " 수거를 " + word + " 처리할까요?")) return;
        Run(async () =>
        {
            if (Demo) { v.visitState = status; Home(""); return; }
            await api.Call<Reply>(api.Path + "/visit-state", Json.Write(new { stopId = v.id, version = v.visitVersion, state = status }));
            v.visitState = status; v.visitVersion++; Save(); await Sync(false);
        });
    }

    /// <summary>
    /// Checks the draft, then asks the driver to confirm the visit, its total and the handover
    /// name before it is sent at once.
    /// </summary>
    void ConfirmScope(Visit v, Draft t)
    {
        try { t.Request(board, v); }
        catch (Notice n) { Tell(n.Message); return; }
        if (Confirm(ShortName(v) + "\n총 " + t.lines.Sum(l => l.qty) + "대  ·  인계자 " + t.handoverName.Trim() + "\n\n수거 완료로 사무실에 보낼까요?")) Submit(v, t, false);
    }

    /// <summary>
    /// wait true queues the record and returns home; false queues and syncs at once. Nothing
    /// happens while busy or while Waiting reports something for this visit.
    /// </summary>
    internal void Submit(Visit v, Draft t, bool wait)
    {
        if (busy || Waiting(v) != null) return;
        // A real, unfinished visit without a driver signature is only held on the device (when
        // waiting) or refused with a message.
        if (!v.Done && !Demo && string.IsNullOrEmpty(board.driverSignatureId))
        {
            if (wait)
            {
                if (HoldForSignature(v, t)) Home("기기에 저장했어요. 나중에 ‘기사 서명 필요’가 표시된 수거처를 열어 보내세요.");
            }
            else Tell("기사 서명을 등록하고 보내 주세요.");
            return;
        }
        string body;
        // Request builds the request body; a Notice from it is shown as a message and nothing is
        // queued.
        try { body = t.Request(board, v); }
        catch (Notice n) { Tell(n.Message); return; }
        // Demo mode writes the totals and lines straight into the visit and drops the draft
        // without queuing anything.
        if (Demo)
        {
            v.receipt = "sample"; v.units = t.lines.Sum(l => l.qty);
            v.collected = t.lines.Select(l => new Collected { id = l.product, site = l.site, qty = l.qty }).ToArray();
            state.drafts.Remove(v.id.ToString()); Home("연습 완료  ·  실제로 전송되지 않았습니다.");
            return;
        }
        var item = new Pending { body = body, stop = v.id, round = v.round, title = v.WorkName + "  " + v.day + "   " + v.name, edit = v.Done };
        state.queue.Add(item);
        // If Keep fails, the queued item is taken back out so the queue does not hold a record
        // that was never kept.
        if (!Keep(v, t)) { state.queue.Remove(item); return; }
        if (wait) { Home("기기에 저장했어요. 방문 목록을 열어 두면 사무실로 자동 전송돼요."); return; }
        Run(() => Sync(false));
    }

    /// <summary>
    /// Decodes the base64 part after the first comma of a data URL; OnLoad caching reads the stream
    /// fully in EndInit so it can be disposed, and Freeze makes the image usable from other
    /// threads.
    /// </summary>
    static BitmapImage Preview(string url)
    {
        using (var stream = new MemoryStream(Convert.FromBase64String(url.Split(',')[1])))
        {
            var image = new BitmapImage(); image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            return image;
        }
    }

    /// <summary>
    /// Renders the strokes onto a transparent 800x360 bitmap and returns a PNG data URL, throwing
    /// Notice for empty, off-pad, faint or oversized signatures.
    /// </summary>
    internal static string Encode(InkCanvas pad)
    {
        // Rejects a pad with no strokes or with ink under 5 units wide.
        if (pad.Strokes.Count == 0 || pad.Strokes.GetBounds().Width < 5) throw new Notice("서명을 먼저 작성하세요.");
        var ink = pad.Strokes;
        using (var image = new Bitmap(800, 360, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(image))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(System.Drawing.Color.Transparent);
                // Only the part of the ink bounds inside the visible pad counts toward fitting.
                var rect = ink.GetBounds(); rect.Intersect(new Rect(0, 0, pad.ActualWidth, pad.ActualHeight));
                if (rect.IsEmpty || rect.Width < 5) throw new Notice("서명 칸 안에 작성하세요.");
                // Fits the ink into 760x320, leaving a 20-pixel margin. A 380x100 box gives min(2,
                // 3.2) = 2 and an 8-pixel pen (scale*4, kept within 4..11). A perfectly flat
                // stroke has zero height, so its ratio is infinite and the width ratio wins.
                double scale = Math.Min(760 / rect.Width, 320 / rect.Height);
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, (float)Math.Max(4, Math.Min(11, scale * 4)))
                    { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    foreach (var st in ink)
                    {
                        // Centres each point on (400,180) around the middle of the fitted box.
                        var points = st.StylusPoints.Select(p => new PointF((float)(400 + (p.X - rect.Left - rect.Width / 2) * scale),
                            (float)(180 + (p.Y - rect.Top - rect.Height / 2) * scale))).ToArray();
                        // A one-point stroke is drawn as a 6-pixel dot, since DrawLines needs at
                        // least two points.
                        if (points.Length == 1) g.FillEllipse(System.Drawing.Brushes.Black, points[0].X - 3, points[0].Y - 3, 6, 6);
                        else if (points.Length > 1) g.DrawLines(pen, points);
                    }
            }
            bool visible = false;
            // Samples every second pixel in both directions for any alpha above 100 to confirm
            // something visible was drawn.
            for (int y = 0; y < image.Height && !visible; y += 2)
                for (int x = 0; x < image.Width; x += 2) if (image.GetPixel(x, y).A > 100) { visible = true; break; }
            if (!visible) throw new Notice("서명이 흐립니다. 다시 작성하세요.");
            using (var stream = new MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // Rejects PNGs above 200000 bytes.
                if (stream.Length > 200000) throw new Notice("서명이 너무 큽니다. 다시 작성하세요.");
                return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }
    }

    static InkCanvas SignaturePad()
    {
        // A transparent background, unlike a null one, still receives hits; width 4 with pressure
        // ignored gives even lines.
        var pad = new InkCanvas
        {
            Background = Brushes.Transparent, ClipToBounds = true,
            EditingMode = InkCanvasEditingMode.Ink,
            DefaultDrawingAttributes = new DrawingAttributes { Color = Colors.Black, Width = 4, Height = 4, FitToCurve = true, IgnorePressure = true }
        };
        // Turns off flicks and press-and-hold so pen gestures are drawn as ink instead of turning
        // into other actions.
        Stylus.SetIsFlicksEnabled(pad, false); Stylus.SetIsPressAndHoldEnabled(pad, false);
        pad.SizeChanged += (s, e) => FitInk(pad);
        return pad;
    }

    /// <summary>
    /// Only shrinks, never enlarges: strokes reaching x=500 on a 402-wide pad scale by 400/500 =
    /// 0.8 toward the top-left corner, keeping 2 units of slack.
    /// </summary>
    static void FitInk(InkCanvas pad)
    {
        if (pad.Strokes.Count == 0 || pad.ActualWidth < 4 || pad.ActualHeight < 4) return;
        var b = pad.Strokes.GetBounds();
        double scale = Math.Min(1, Math.Min((pad.ActualWidth - 2) / b.Right, (pad.ActualHeight - 2) / b.Bottom));
        if (scale > 0 && scale < 1) pad.Strokes.Transform(new Media.Matrix(scale, 0, 0, scale, 0, 0), false);
    }

    /// <summary>
    /// Builds the handover signature area, keeping pad strokes, the draft's ink and the approved
    /// name consistent, and calling guide to refresh the guidance line.
    /// </summary>
    UIElement HandoverPad(Visit v, Draft t, Action guide, ScrollViewer scroll, TextBox name)
    {
        var pad = SignaturePad();
        AutomationProperties.SetName(pad, "인계자 서명");
        pad.IsManipulationEnabled = true;
        // Cancels touch manipulation on the pad so strokes are not taken as panning.
        pad.ManipulationStarting += (s, e) => { e.Cancel(); e.Handled = true; };
        var canvas = new Grid { ClipToBounds = true };
        // Hint, preview and badge sit under or over the pad but are not hit-testable, so all input
        // reaches the pad.
        var hint = Add(canvas, Text("여기에 서명해 주세요", 18, Soft));
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.IsHitTestVisible = false;
        var preview = Add(canvas, new System.Windows.Controls.Image { Stretch = Media.Stretch.Uniform, Margin = new Thickness(12), IsHitTestVisible = false });
        Add(canvas, pad);
        var badge = Add(canvas, Text("입력 잠김", 14, Green, true));
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(12);
        badge.IsHitTestVisible = false;
        var frame = Box(canvas, White);
        frame.BorderBrush = Color("#88AFA7"); frame.BorderThickness = new Thickness(2);
        frame.Height = 260;
        // Minimum height follows width at 195/780, floored and kept within 260..660 (1560 wide
        // gives 390); it is set only when it changes by half a unit or more.
        frame.SizeChanged += (s, e) => { if (Math.Abs(frame.MinHeight - Math.Floor(Math.Min(660, Math.Max(260, e.NewSize.Width * 195 / 780)))) >= .5) frame.MinHeight = Math.Floor(Math.Min(660, Math.Max(260, e.NewSize.Width * 195 / 780))); };
        // A downward scroll while the pad holds at most one stroke clears the pad and the draft's
        // signature; a saved signature shown on the preview stays.
        scroll.ScrollChanged += (s, e) => { if (e.VerticalChange > 0 && pad.Strokes.Count <= 1 && preview.Source == null) { pad.Strokes.Clear(); t.ClearSignature(); } };
        // Undo also rewrites the draft's ink from the remaining strokes.
        var undo = Flat("한 획 취소", () => { if (pad.Strokes.Count > 0) pad.Strokes.RemoveAt(pad.Strokes.Count - 1); try { t.ink = StrokesData(pad); } catch (Notice) { t.ClearSignature(); } }, Soft);
        var clear = Flat("다시 쓰기", null, Green);
        var issue = Text("", 15, Red, true);
        StrokeCollection cleared = null;
        // cleared keeps the strokes removed by the clear button so they can be restored; restoring
        // suppresses the change handlers while strokes are set from code; inkLocked records
        // whether the draft already had ink.
        bool restoring = false, inkLocked = t.ink != null;
        // After 2.5 seconds the timer stops itself and refreshes the guidance once.
        var idle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        idle.Tick += (s, e) => { idle.Stop(); guide(); };
        // Editing the name away from the approved one revokes the signature, except while strokes
        // are being restored.
        name.TextChanged += (s, e) => { if (name.Text.Trim() != t.approvedHandoverName && !restoring) Revoke("인계자 이름은 저장된 서명에 포함됩니다. 다시 서명해 주세요."); };
        pad.Unloaded += (s, e) => idle.Stop();
        void Claim(object sender, InputEventArgs e)
        {
            DetachPress(sender, e);
        }
        // Keeps a press on the pad from the scroll around it and from the name box's focus.
        void DetachPress(object sender, InputEventArgs e)
        {
            if (name.IsKeyboardFocusWithin) FocusManager.SetFocusedElement(FocusManager.GetFocusScope(name), null);
            scroll.PanningMode = PanningMode.None;
        }
        // The saved signature no longer matches: the pad and the draft's signature are cleared and
        // the message (null: none) shows under the pad.
        void Revoke(string message)
        {
            if (t.ink == null && pad.Strokes.Count == 0) return;
            restoring = true; pad.Strokes.Clear(); restoring = false;
            t.ClearSignature(); Reveal();
            issue.Text = message ?? ""; issue.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        }
        // The draft holds the signature as a PNG: it shows locked on the preview, over an empty pad.
        StrokeCollection DecodeInk(string ink)
        {
            preview.Source = ink == null ? null : Preview(ink);
            badge.Visibility = ink == null ? Visibility.Collapsed : Visibility.Visible;
            hint.Visibility = ink == null ? Visibility.Visible : Visibility.Collapsed;
            return new StrokeCollection();
        }
        pad.PreviewStylusDown += Claim;
        pad.PreviewMouseDown += Claim;
        // Capture loss marks the end of a stroke for both pen and mouse.
        pad.LostStylusCapture += (s, e) => Released(s, e.StylusDevice?.Id ?? 0);
        pad.LostMouseCapture += (s, e) => Released(s, e.MouseDevice?.GetHashCode() ?? 0);
        StrokeCollectionChangedEventHandler changed = (s, e) =>
        {
            // Ignores changes made while restoring and events that add or remove nothing.
            if (restoring) return;
            if (e.Added.Count == 0 && e.Removed.Count == 0) return;
            // A signature being drawn drops the saved data until the strokes are released; a
            // stroke over a saved, locked signature revokes it.
            if (!inkLocked)
            {
                t.ClearSignature();
                issue.Visibility = Visibility.Collapsed; idle.Stop(); guide();
            }
            else Revoke("입력 과정에서 기존 서명이 끊겼습니다. 처음부터 다시 서명해 주세요.");
        };
        // Reveal replaces the pad's collection, so the handler follows each new one.
        pad.StrokesReplaced += (s, e) => { e.PreviousStrokes.StrokesChanged -= changed; e.NewStrokes.StrokesChanged += changed; };

        // Puts back any strokes held by the clear button, then loads the draft's ink under the
        // restoring flag and fits it to the pad.
        void Reveal()
        {
            if (cleared != null) { pad.Strokes = cleared.Clone(); cleared = null; clear.Content = "다시 쓰기"; }
            restoring = true; pad.Strokes = DecodeInk(t.ink); restoring = false;
            FitInk(pad); inkLocked = t.ink != null;
            try { Media.RenderOptions.SetBitmapScalingMode(preview, Media.BitmapScalingMode.NearestNeighbor); } catch { }
        }
        void Released(object sender, int device)
        {
            // Does nothing while the left button is still down or a pen is still in use.
            if (Mouse.PrimaryDevice.LeftButton == MouseButtonState.Pressed || Stylus.CurrentStylusDevice != null) return;
            scroll.PanningMode = PanningMode.VerticalOnly;
            if (pad.Strokes.Count == 0) return;
            // With no saved ink yet, the strokes are stored with the name they were made for and
            // the guidance refresh is scheduled; with saved ink, a changed name revokes it.
            if (t.ink == null)
            {
                try { t.ink = StrokesData(pad); t.approvedHandoverName = name.Text.Trim(); }
                catch (Notice n) { issue.Text = n.Message; issue.Visibility = Visibility.Visible; }
                idle.Start(); return;
            }
            if (name.Text.Trim() != t.approvedHandoverName) Revoke("기존 서명을 바꾸려면 새 서명을 완성한 뒤 ‘다시 쓰기’를 누르세요.");
        }
        // The clear button toggles: with strokes it saves a copy and clears; with none it restores
        // the copy and re-encodes it, clearing the draft's signature if encoding raises Notice.
        clear.Click += (s, e) =>
        {
            if (pad.Strokes.Count > 0)
            { cleared = pad.Strokes.Clone(); pad.Strokes.Clear(); t.ClearSignature(); clear.Content = "지운 서명 복구"; if (t.ink != null) Reveal(); }
            else if (cleared != null)
            { pad.Strokes.Add(cleared); FitInk(pad); try { t.ink = StrokesData(pad); } catch (Notice) { t.ClearSignature(); } cleared = null; clear.Content = "다시 쓰기"; }
            // A saved signature shown locked on the preview has no strokes: clearing revokes it.
            else if (t.ink != null) Revoke(null);
        };
        // Loads any ink already in the draft before the pad is shown.
        Reveal();
        return Stack(Pair(Text("인계자 서명", 17, Ink, true), Inline(undo, clear)), frame, issue);
    }

    /// <summary>
    /// The signature for the draft from the pad: none for an empty pad, otherwise Encode's PNG.
    /// </summary>
    static string StrokesData(InkCanvas pad) { return pad.Strokes.Count == 0 ? null : Encode(pad); }

    /// <summary>
    /// Opens driver signing and returns to the profile screen afterwards.
    /// </summary>
    internal void DriverSign() { DriverSign(Profile); }

    /// <summary>
    /// required true shows signing as a standalone registration page with logout; otherwise it is a
    /// normal screen that asks before leaving with unsaved ink.
    /// </summary>
    void DriverSign(Action back, bool required = false)
    {
        var pad = SignaturePad();
        var canvas = Box(pad, White); canvas.BorderBrush = Color("#8FAFA5"); canvas.BorderThickness = new Thickness(2);
        canvas.ClipToBounds = true;
        canvas.MaxHeight = 475; canvas.MaxWidth = 1020;
        var undo = Flat("한 획 취소", () => { if (pad.Strokes.Count > 0) pad.Strokes.RemoveAt(pad.Strokes.Count - 1); }, Green);
        StrokeCollection cleared = null;
        var clear = Flat("다시 쓰기", null, Soft);
        clear.Click += (s, e) => { if (pad.Strokes.Count > 0) { cleared = pad.Strokes.Clone(); pad.Strokes.Clear(); clear.Content = "지운 서명 복구"; } else if (cleared != null) { pad.Strokes.Add(cleared); FitInk(pad); cleared = null; clear.Content = "다시 쓰기"; } };
        // A new stroke discards the restore copy, so a restore cannot mix old ink with new.
        pad.StrokeCollected += (s, e) => { cleared = null; clear.Content = "다시 쓰기"; };
        var row = Row(undo, clear, Btn(required ? "등록하고 시작" : "서명 저장", () =>
        {
            string data;
            try { data = Encode(pad); }
            catch (Notice n) { Tell(n.Message); return; }
            Run(async () =>
            {
                string id;
                // Sends the encoded signature together with the currently registered id; demo mode
                // uses a fixed id without calling the server.
                try { id = Demo ? "demo" : (await api.Call<Reply>(api.Path + "/signature", Json.Write(new { signature = data, previous = board.driverSignatureId }))).id; }
                catch (Declined sign) when (required && sign.Code == 409)
                {
                    var latest = await api.Read();
                    if (string.IsNullOrWhiteSpace(latest.driverSignatureId)) throw;
                    state.board = latest; id = latest.driverSignatureId;
                }
                if (string.IsNullOrWhiteSpace(id)) throw new Notice("서명 등록을 확인하지 못했어요. 다시 시도해 주세요.");
                // The id is stored and the previous screen shown before saving; the success
                // message, and Seen in required mode, follow only if Save succeeds.
                board.driverSignatureId = id; back();
                if (Save()) { Tell("기사 서명을 등록했습니다."); if (required) await Seen(); }
            });
        }, true));
        row.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var b in row.Children.OfType<Button>()) { b.MinWidth = 148; b.MinHeight = 56; b.FontSize = 18; }
        var name = Text(DriverName(), 20, Ink, true);
        name.Margin = new Thickness(6, 4, 6, 10);
        var page = Frame(name, canvas, row);
        page.MaxHeight = 620; page.MaxWidth = 1020;
        if (required)
        {
            var logo = Picture("logo.png", 124);
            var top = new Border { Background = Brushes.White, Padding = new Thickness(16, 4, 16, 4), Child = Pair(Inline(logo, Text("기사 서명 등록", 19, Ink, true)), Flat("로그아웃", Logout, Soft)) };
            var mandatory = Frame(Text("확인증과 집계표에 사용할 기사님 서명을 한 번만 등록해 주세요.", 17, Soft), page, null);
            mandatory.MaxWidth = 1020; mandatory.Margin = new Thickness(18, 12, 18, 14);
            ShowPage(mandatory, "", top, false);
            return;
        }
        // Leaving is allowed at once when nothing is drawn and nothing is held for restore;
        // otherwise it asks first.
        Screen("기사 서명", page, back, "", () => (pad.Strokes.Count == 0 && cleared == null) || Confirm("작성 중인 서명을 저장하지 않고 나갈까요?"));
    }

    /// <summary>
    /// Parses a colour string into a brush.
    /// </summary>
    static MediaBrush Color(string hex) => (MediaBrush)new BrushConverter().ConvertFromString(hex);
    static TextBlock Text(string value, double size = 16, string color = Ink, bool bold = false)
        => new TextBlock { Text = value, FontSize = size, Foreground = Color(color), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 3, 4, 3) };
    /// <summary>
    /// Primary buttons are green with white text unless fg overrides it; a null click leaves Click
    /// for the caller to wire.
    /// </summary>
    static Button Btn(object label, Action click, bool primary = false, string fg = null)
    {
        var b = new Button
        {
            Content = label, Padding = new Thickness(13, 8, 13, 8), MinHeight = 50, MinWidth = 50, Margin = new Thickness(3),
            Foreground = Color(fg ?? (primary ? White : Ink)), Background = Color(primary ? Green : White),
            BorderBrush = Color(primary ? Green : "#D2E0DC"), FontWeight = FontWeights.SemiBold, FontSize = 16,
            Template = TapTemplate
        };
        if (click != null) b.Click += (s, e) => click();
        return b;
    }
    /// <summary>
    /// Returns the child so it can be added and configured in one expression.
    /// </summary>
    static T Add<T>(Panel target, T child) where T : UIElement { target.Children.Add(child); return child; }
    static StackPanel Stack(params UIElement[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) Add(s, c);
        return s;
    }
}
}
