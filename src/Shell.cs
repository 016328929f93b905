/*
 * Builds the driver tablet's window contents in code. It provides shared helpers for icons,
 * buttons, text-box templates, a search field, a progress banner, fold-out sections and navigation
 * tiles. Two pages share one saved product order, `state.order`, read through `Sorted`: an order
 * editor that swaps tiles by tap or drag with an undo stack, and a per-bin counting page that
 * records quantities in a `Draft`, offers a keypad, per-bin reset and undo, and keeps the draft
 * through `Keep`. Each page keeps its state in closures and rebuilds its panels through a `draw`
 * delegate. A release watcher polls a published page when the window is activated and compares the
 * version it finds with the installed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Obnotia.Driver {
    internal partial class Shell : Window {
        /// <summary>
        /// Hex colour strings, passed to `Color` wherever a brush is needed.
        /// </summary>
        const string LineColor = "#D9E6E0", Ink = "#123E3D", Soft = "#48675F", Green = "#007C70", BG = "#F1F6F4", Light = "#DFF3EA", Red = "#A83F2E", Pale = "#E1F3EC", White = "#FFFFFF";
        /// <summary>
        /// Base address of the release page; `WatchReleases` appends `index.html` to it.
        /// </summary>
        const string ReleaseSite = "https://collect.obnotia.example/manage/";
        /// <summary>
        /// Both edit templates are parsed once when the type initializes and are shared by every
        /// text or password box that uses them.
        /// </summary>
        static readonly ControlTemplate TapTemplate = (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
          <Border x:Name='face' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1.3' CornerRadius='12' Padding='{TemplateBinding Padding}'>
            <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsPressed' Value='True'><Setter TargetName='face' Property='Opacity' Value='0.75'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='face' Property='Opacity' Value='0.45'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>"), EntryTemplate = EditTemplate("TextBox"), PasswordTemplate = EditTemplate("PasswordBox");
        static readonly Dictionary<string,BitmapImage> artwork = new Dictionary<string,BitmapImage>();
        /// <summary>
        /// `NewRelease` reads capture group 1 of the single match as the version text, so the
        /// pattern must define that group.
        /// </summary>
        static readonly Regex PublishedWindows = new Regex(@"data-windows-version\s*=\s*[""'](\d+\.\d+\.\d+)[""']");
        static readonly HttpClient Releases = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        static readonly Version Installed = typeof(Shell).Assembly.GetName().Version;
        internal Vault vault;
        internal State state;
        internal Api api;
        bool busy, listOpen;
        readonly DesktopShortcut shortcut;
        bool offerShortcut;
        ContentControl releaseSlot;
        bool onProfile;
        /// <summary>
        /// Starts at `DateTime.MinValue`, so the first activation checks at once; each check then
        /// pushes it five minutes ahead.
        /// </summary>
        DateTime nextReleaseCheck;
        /// <summary>
        /// `availableRelease` holds the newer version found, or null; `laterRelease` is read from
        /// the vault key "update-later".
        /// </summary>
        string availableRelease, laterRelease;
        bool history;
        /// <summary>
        /// Path data for stroke-drawn icons on a 24×24 canvas, looked up by key in `Glyph`; an
        /// unknown key makes the dictionary indexer throw.
        /// </summary>
        static readonly Dictionary<string,string> glyphs = new Dictionary<string,string>{
            ["Web"] = "M3 12h18M12 3a15 15 0 0 1 0 18M12 3a15 15 0 0 0 0 18M4.8 7.5h14.4M4.8 16.5h14.4",
            ["Eye"] = "M2.4 12s3.4-6.3 9.6-6.3S21.6 12 21.6 12s-3.4 6.3-9.6 6.3S2.4 12 2.4 12zm9.6-3.2A3.2 3.2 0 1 0 12 15.2 3.2 3.2 0 0 0 12 8.8z",
            ["Map"] = "M3 6.8l6-2.2 6 2.2 6-2.2v14l-6 2.2-6-2.2-6 2.2v-14zM9 4.6v14m6-12v14",
            ["Lock"] = "M6.5 11V8.8a5.5 5.5 0 0 1 11 0V11m-10.3 0h9.6a1.8 1.8 0 0 1 1.8 1.8v7.2a1.8 1.8 0 0 1-1.8 1.8H7.2A1.8 1.8 0 0 1 5.4 20v-7.2a1.8 1.8 0 0 1 1.8-1.8zm4.8 3.3v4.1M12 13.8a1.1 1.1 0 1 0 0 2.2 1.1 1.1 0 0 0 0-2.2z",
            ["Return"] = "M19 12H5m4.2-5L5 12l4.2 5",
            ["Search"] = "M10.8 18.6a7.8 7.8 0 1 0 0-15.6 7.8 7.8 0 0 0 0 15.6zm5.6-2.1l4.4 4.4",
            ["Plus"] = "M12 5v14M5 12h14",
            ["Check"] = "M4.8 12.6l4.2 4.2L19.3 6.7",
            ["Chevron"] = "M6 9.2l6 6 6-6",
            ["Gear"] = "M12 8.2a3.8 3.8 0 1 0 0 7.6 3.8 3.8 0 0 0 0-7.6zm7.8 3.9c0-.8-.1-1.5-.3-2.2l1.8-1.4-1.5-2.6-2.1.9c-1.2-1-2.5-1.7-4-2L13.3 3H10.7l-.4 2.3c-1.4.3-2.7 1-3.9 2l-2.1-.9-1.5 2.6 1.8 1.4c-.2.7-.3 1.4-.3 2.2s.1 1.5.3 2.2L2.8 15.4 4.3 18l2.1-.9c1.2 1 2.5 1.7 3.9 2l.4 2.3h2.6l.4-2.3c1.4-.3 2.7-1 3.9-2l2.1.9 1.5-2.6-1.8-1.4c.2-.7.3-1.4.3-2.2z",
            ["Truck"] = "M4 7h10v8H4zM14 10h3l2.2 3v2H14m-2-5v5H4v-5zM7.4 17a1.7 1.7 0 1 0 0 0zm9.2 0a1.7 1.7 0 1 0 0 0z",
            ["Driver"] = "M12 11.2a3.4 3.4 0 1 0 0-6.8 3.4 3.4 0 0 0 0 6.8zm-6.6 7.6c.9-3.2 3.1-4.8 6.6-4.8s5.7 1.6 6.6 4.8",
            ["History"] = "M6 10.5C6 6.4 9.3 3 13.4 3c3.7 0 6.7 2.8 7.1 6.4M21 6v4.2h-4.2M19.4 12.8A6.8 6.8 0 1 1 12.4 5.8M12.4 9v4l2.8 1.7",
            ["Star"] = "M12 4.4l1.8 4 4.4.5-3.3 3 .9 4.4-3.8-2.3-3.8 2.3.9-4.4-3.3-3 4.4-.5",
            ["Driver Vehicle"] = "M3.5 16h9v-4h-6l-2-3h-3zM11.5 16h4l2 2h3v-3h-5m-4-3h8m-1 3a1 1 0 1 0 0 .01M6 16a1 1 0 1 0 0 .01M12 4l.7 2.1 2.2.4-1.6 1.6.4 2.2-1.7-1.1-1.7 1.1.4-2.2-1.6-1.6 2.2-.4z",
            ["Package"] = "M4 8.2L12 4l8 4.2v7.6l-8 4.2-8-4.2zm0 0l8 4.2 8-4.2M12 12.4V20m3.8-9.2l-8-4.2",
            ["Crane"] = "M6.6 18.8h4.3v-9h5.5v3h3.3v6.5h-2m-7.6-3.5H16m-2.2-3.2v3.2m-5.7 3.2v2M8.8 12.8h4.1l-4.8-5.6h-.5v.9m3.1-.9L7.8 18.9m5 0H8m3.5-9.2v4.8m.8 1l1.6-1.3 1.2 1.3 1.5-1.7 1.8 1.7 1.2-.7M18.2 16a.9.9 0 1 0 0 .01",
            ["Account"] = "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8zm-7.5 8.5c1-3.6 3.6-5.5 7.5-5.5s6.5 1.9 7.5 5.5",
            ["Arrow"] = "M9 5l7 7-7 7",
            ["Back"] = "M15 5l-7 7 7 7",
            ["Box"] = "M3.5 7.5L12 3l8.5 4.5v9L12 21l-8.5-4.5zM3.5 7.5L12 12l8.5-4.5M12 12v9",
            ["Calendar"] = "M4 6h16v14H4zM4 10h16M8 3v5M16 3v5",
            ["Clock"] = "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM12 7v5l3.5 2",
            ["Pin"] = "M12 21s-6.5-6.2-6.5-11a6.5 6.5 0 0 1 13 0c0 4.8-6.5 11-6.5 11zm0-8.5a2.5 2.5 0 1 0 0-5 2.5 2.5 0 0 0 0 5z",
            ["Refresh"] = "M19.5 12a7.5 7.5 0 1 1-2.2-5.3M19.5 4v4.5H15",
            ["Sign"] = "M3 17c3-6 5-6 6-3s2 3 4-1 3-3 4 0M3 21h18M16 3l4 4-8 8h-4v-4z",
            ["Bell"] = "M15.4 18.2v.4a3.4 3.4 0 0 1-6.8 0v-.4m-6 0h16.4c-2-2.3-2.7-4.6-2.8-8V8.9a5.4 5.4 0 0 0-10.8 0V10c0 3.4-.8 5.7-2.8 8.2z"
        };

        /// <summary>
        /// Draws the named path as an outline on a 24-unit canvas, and a `Viewbox` scales it to
        /// `size`; the default 22 scales it by 22/24.
        /// </summary>
        static FrameworkElement Glyph(string id, string color = Green, double size = 22) {
            var canvas = new Canvas { Width = 24, Height = 24 };
            Add(canvas, new System.Windows.Shapes.Path { Data = Geometry.Parse(glyphs[id]), Stroke = Color(color), StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            return new Viewbox { Child = canvas, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(4,0,4,0) };
        }
        static StackPanel Inline(params UIElement[] children) {
            var row = Stack(children);
            row.Orientation = Orientation.Horizontal;
            row.VerticalAlignment = VerticalAlignment.Center;
            return row;
        }
        /// <summary>
        /// A button with its background and border made transparent, so only the content shows; it
        /// keeps the click action and foreground colour from `Btn`.
        /// </summary>
        static Button Flat(object title, Action action, string color = Green) {
            var b = Btn(title, action, false, color);
            b.Background = Brushes.Transparent;
            b.BorderBrush = Brushes.Transparent;
            b.Padding = new Thickness(7,4,7,4);
            return b;
        }
        /// <summary>
        /// Builds a control template at runtime with `target` inserted as `TargetType`. Text and
        /// password boxes need the `PART_ContentHost` scroll viewer to host their editing area. The
        /// border turns green while keyboard focus is inside and fades to 60% opacity when
        /// disabled.
        /// </summary>
        static ControlTemplate EditTemplate(string target) {
            return (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='" + target + @"'>
          <Border Background='{TemplateBinding Background}' x:Name='line'
                BorderBrush='#C7DAD4' CornerRadius='11' BorderThickness='1.3'>
            <ScrollViewer x:Name='PART_ContentHost' Focusable='False' HorizontalScrollBarVisibility='Hidden'
                VerticalScrollBarVisibility='Hidden'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='line' Property='BorderBrush' Value='#007C70'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='line' Property='Opacity' Value='0.6'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>");
        }
        /// <summary>
        /// Layers the text box, a search icon, a placeholder hint and a clear button in one grid
        /// cell. The 43-unit left padding leaves room for the icon and the 52-unit right padding
        /// for the clear button. The icon and hint ignore hit testing, so taps on them reach the
        /// text box.
        /// </summary>
        static Grid SearchField(TextBox input, string prompt, Action clear) {
            input.Padding = new Thickness(43,9,52,9);
            AutomationProperties.SetName(input, prompt);
            var field = new Grid();
            Add(field, input);
            var mark = Add(field, Glyph("Search", Soft, 21));
            mark.IsHitTestVisible = false;
            mark.HorizontalAlignment = HorizontalAlignment.Left;
            mark.Margin = new Thickness(18,0,0,0);
            var hint = Add(field, Text(prompt, 16, Soft, false));
            hint.Margin = new Thickness(50,0,8,0);
            hint.IsHitTestVisible = false;
            var x = Add(field, Flat("×", clear, Soft));
            x.FontSize = 24;
            x.HorizontalAlignment = HorizontalAlignment.Right;
            x.Margin = new Thickness(0,4,4,4);
            x.ToolTip = "검색어 지우기";
            AutomationProperties.SetName(x, "검색어 지우기");
            // Shows the hint only while the box is empty and the clear button only while it has
            // text; the call right after subscribing sets the initial state.
            Action update = () => { bool empty = input.Text.Length == 0;
                hint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                x.Visibility = empty ? Visibility.Collapsed : Visibility.Visible; };
            input.TextChanged += (_,__) => update();
            update();
            return field;
        }
        /// <summary>
        /// Strips a bracketed prefix: "[LK-12] Depot" has "] " at index 6, which is above 3, so it
        /// returns "Depot". When "] " is missing (index -1) or sits at index 3 or lower, the name
        /// is returned unchanged. A null name becomes "".
        /// </summary>
        static string ShortName(Visit v) {
            var name = v.name ?? "";
            if(!name.StartsWith("[LK-") || name.IndexOf("] ") <= 3) return name;
            return name.Substring(name.IndexOf("] ") + 2);
        }
        string DriverName() {
            // Uses the first driver on the board and appends the suffix "기사님" unless the trimmed
            // name already ends with it.
            var name = board.drivers[0].name.Trim();
            return name.EndsWith("기사님") ? name : name + " 기사님";
        }
        /// <summary>
        /// Title cases: zero visits; remaining greater than zero shows the remaining count; all
        /// complete; otherwise "no remaining visits". For example, count 5, complete 3, remaining 0
        /// falls to the last case.
        /// </summary>
        Border Overview(int count, int complete, int remaining, int units) {
            var outer = new Grid();
            var title = Text(count == 0 ? "방문 예정 없음" : remaining > 0 ? string.Format("남은 방문 {0}곳", remaining) : complete == count ? "방문 완료" : "남은 방문 없음", 25, Ink, true);
            var summary = Text(string.Format("수거 완료 {0} / {1}곳    ·    총 {2}대", complete, count, units), 16, Soft, false);
            var bar = new Border { Height = 7, CornerRadius = new CornerRadius(4), Background = Color(Green), HorizontalAlignment = HorizontalAlignment.Left };
            var track = new Border { Height = 7, CornerRadius = new CornerRadius(4), Background = Color(White), Child = bar, Margin = new Thickness(4,10,5,7) };
            // Bar width is track width × complete / count, and `Math.Max` keeps a zero count from
            // dividing by zero. A 400-wide track with 3 of 8 complete gives 150.
            track.SizeChanged += (_,__) => bar.Width = track.ActualWidth * complete / Math.Max(count, 1);
            var body = Stack(title, track, summary);
            body.VerticalAlignment = VerticalAlignment.Center;
            body.HorizontalAlignment = HorizontalAlignment.Left;
            body.Margin = new Thickness(17,12,0,12);
            var pic = Picture("truck.png", 232);
            pic.Margin = new Thickness(0);
            pic.HorizontalAlignment = HorizontalAlignment.Right;
            pic.OpacityMask = new LinearGradientBrush(Colors.Transparent, Colors.Black, new Point(0,0), new Point(0.21,0));
            Add(outer, pic);
            Add(outer, body);
            // The 136 height applies only until the first size change, which sets 107 or 156.
            var box = Box(outer, "#D2F1EF", 0);
            box.Height = 136;
            outer.SizeChanged += (_,__) => {
                // The compact layout is used for 8 or more visits or a width under 510; it hides
                // the truck picture.
                bool compact = count >= 8 || outer.ActualWidth < 510;
                pic.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                box.Height = compact ? 107 : 156;
                // Without compact, width 600 gives a picture of min(256, 252) = 252, and the body
                // gets 600 − 252 − 42 = 306. The body never drops below 150.
                body.Width = Math.Max(150, outer.ActualWidth - (compact ? 40 : Math.Min(256, outer.ActualWidth * 0.42) + 42));
                if(!compact) {
                    pic.Width = Math.Min(256, outer.ActualWidth * 0.42);
                    // Clips the picture to the current row height with 14-unit rounded corners.
                    pic.Clip = new RectangleGeometry(new Rect(0, 0, pic.Width, outer.ActualHeight), 14, 14);
                    pic.Stretch = Stretch.UniformToFill;
                }
            };
            return box;
        }
        /// <summary>
        /// `open` is captured by the closures, so each click flips it and rebuilds the header row.
        /// The chevron is rotated 180° while the section is open, and the content's visibility
        /// follows.
        /// </summary>
        static UIElement Fold(string label, UIElement content, bool open = false) {
            var toggle = Flat(null, null, Soft);
            toggle.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            toggle.Padding = new Thickness(0,4,0,4);
            AutomationProperties.SetName(toggle, label);
            Action update = () => {
                var arrow = Glyph("Chevron", Soft, 20);
                if(open) arrow.LayoutTransform = new RotateTransform(180);
                var row = new DockPanel();
                DockPanel.SetDock(arrow, Dock.Right);
                row.Children.Add(arrow);
                row.Children.Add(Text(label, 16, Ink, true));
                toggle.Content = row;
                content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            };
            toggle.Click += (_,__) => { open = !open; update(); };
            update();
            return Stack(toggle, content);
        }
        Button Nav(string glyph, string name, Action click, bool active = false, bool alert = false) {
            // The alert colour takes precedence over the active one; a tile that is neither uses
            // the soft ink.
            var ink = alert ? Red : active ? Green : Soft;
            // An active tile gets a filled pill with a white icon, and an alert tile gets a pale
            // red pill.
            var mark = new Border { Background = Color(active ? ink : alert ? "#FBE7E2" : White), Width = 60,
                Height = 32, CornerRadius = new CornerRadius(16), Child = Glyph(glyph, active ? White : ink, 23) };
            var label = Text(name, 15, ink, active || alert);
            label.TextAlignment = TextAlignment.Center;
            var tile = Flat(Stack(mark, label), click, Green);
            tile.Margin = new Thickness(2);
            tile.Padding = new Thickness(0,3,0,2);
            AutomationProperties.SetName(tile, name);
            if(active) AutomationProperties.SetItemStatus(tile,"선택됨");
            return tile;
        }

        /// <summary>
        /// Orders products by their position in `state.order`. Products missing from that list get
        /// `int.MaxValue` and go last, in board order, because `OrderBy` is a stable sort.
        /// </summary>
        IEnumerable<Product> Sorted() { return board.products.OrderBy(p => { var i = state.order.IndexOf(p.id); return i >= 0 ? i : int.MaxValue; }); }
        /// <summary>
        /// Fits product tiles into columns. Width 700 gives 700/172 = 4 columns, raised to the
        /// 3-column minimum for widths of 480 or more and capped at 6, so `ItemWidth` =
        /// floor(698/4) = 174. Width 400 gives 2 columns. Widths under 100 leave the previous width
        /// in place.
        /// </summary>
        static void FitProducts(WrapPanel tiles, ScrollViewer scroll) {
            var width = scroll.ViewportWidth;
            if(width < 100) return;
            var columns = Math.Min(6, Math.Max(width >= 480 ? 3 : 1, (int)(width / 172)));
            tiles.ItemWidth = Math.Floor((width - 2) / columns);
        }
        /// <summary>
        /// The side panel appears only on wide layouts when `panel` is wider than it is tall.
        /// </summary>
        bool ShowSide(double width) { return width >= 1060 && panel.ActualWidth > panel.ActualHeight; }
        static Border ProductTile() {
            return new Border { Margin = new Thickness(4), CornerRadius = new CornerRadius(13), Background = Brushes.White,
                BorderBrush = Color("#DCE7E4"), BorderThickness = new Thickness(2), Padding = new Thickness(1) };
        }
        static TextBlock ItemName(Product item) {
            // Names longer than 9 characters use the smaller 16-point size.
            var label = Text(item.name, item.name.Length > 9 ? 16:18, Ink, true);
            label.TextAlignment = TextAlignment.Center;
            label.Margin = new Thickness(2,0,2,0);
            return label;
        }
        static Button ProductButton(Product item, Action click, string action) {
            var mark = new Viewbox { Child = ProductIcon(item.id), Width = 40, Height = 40, Margin = new Thickness(0,0,0,2) };
            var b = Btn(Stack(mark, ItemName(item)), click, false);
            b.Height = 100;
            b.Padding = new Thickness(0);
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            b.BorderBrush = Brushes.Transparent;
            // Screen readers hear the product name followed by what a tap does.
            AutomationProperties.SetName(b, item.name + " " + action);
            return b;
        }
        /// <summary>
        /// Yields "전체" first, then the fixed group order, skipping any group that `Catalog.Group`
        /// assigns to no product on the board.
        /// </summary>
        IEnumerable<string> ProductGroups() {
            yield return "전체";
            foreach(var g in new[]{"일반(라)","일반(다)","일반(나)","일반(가)","특정(가)","특정(나)","태양광패널","기타"})
                if(board.products.Any(x => Catalog.Group(x.id) == g)) yield return g;
        }
        static Button Category(string title, bool active, Action choose) {
            var b = Btn(title, choose, active);
            b.Padding = new Thickness(3,6,3,6);
            b.FontSize = 16;
            if(!active) {
                b.Background = Brushes.Transparent;
                b.BorderBrush = Brushes.Transparent;
                b.Foreground = Color(Soft);
            }
            return b;
        }
        static UniformGrid CategoryTabs() {
            var tabs = new UniformGrid();
            // At 890 or wider all tabs share one row; at 500 or wider they split into two rows, so
            // 9 tabs give (9 + 1)/2 = 5 columns; narrower widths use 3 columns.
            tabs.SizeChanged += (_,__) => tabs.Columns = tabs.ActualWidth >= 890 ? tabs.Children.Count : tabs.ActualWidth >= 500 ? (tabs.Children.Count + 1) / 2 : 3;
            return tabs;
        }

        /// <summary>
        /// Lets the driver rearrange product tiles. `ids` is a working copy of the saved order, and
        /// `changes` stores snapshots of order, category and scroll offset taken before each swap
        /// or reset, so undo can restore them. Saving writes `ids` to `state.order`, persists and
        /// goes back; leaving by other means also persists if the order differs.
        /// </summary>
        void OrderPage(Action back = null, string start = null) {
            if(back == null) back = Profile;
            var cats = ProductGroups().ToArray();
            // Opens on the requested category if it exists, otherwise "일반(라)" if present,
            // otherwise "전체".
            string cat = cats.Contains(start) ? start : cats.Contains("일반(라)") ? "일반(라)" : "전체";
            // `ToDictionary` throws if two board products share an id.
            var models = board.products.ToDictionary(i => i.id);
            var initial = Sorted().Select(x => x.id).ToArray();
            List<string> ids = initial.ToList();
            var changes = new System.Collections.Generic.Stack<(string[] ids,string cat,double at)>();
            var tabs = CategoryTabs();
            var tilePanel = new WrapPanel();
            var grid = Scroll(tilePanel);
            grid.ScrollChanged += (_,e) => { if(e.ViewportWidthChange != 0) FitProducts(tilePanel, grid); };
            var help = Text("",16,Ink,true);
            var undoOrder = Flat("되돌리기", null, Green);
            var reset = Flat("기본 순서", null, Soft);
            var saveDone = Btn("순서 저장",null,true);
            var panelTitle = Text("", 18, Ink, true);
            var side = Box(Stack(panelTitle, Text("바꾸려는 두 품목을 차례로 누르세요. 멀리 있는 품목은 선택한 뒤 스크롤해서 바꿀 수 있어요.", 16, Soft, false)), White, 11);
            side.Width = 258;
            side.Visibility = Visibility.Collapsed;
            var body = Pair(grid,side);
            body.SizeChanged += (_,__) => { side.Visibility = ShowSide(body.ActualWidth) ? Visibility.Visible : Visibility.Collapsed; FitProducts(tilePanel, grid); };
            // `selection` is the first tile tapped; `over` is the tile currently under a drag.
            string selection = null, over = null;
            Action<double> draw = null;
            // Ignores null targets, such as a drop outside any tile, and swapping a tile with
            // itself. The snapshot is pushed before the change so undo restores it. Positions are
            // exchanged in the full list, not the filtered view, so products in other categories
            // keep their places.
            Action<string,string> swap = (first, second) => {
                if(first == null || second == null || first == second) return;
                changes.Push((ids.ToArray(), cat, grid.VerticalOffset));
                int a = ids.IndexOf(first), b = ids.IndexOf(second);
                ids[a] = second; ids[b] = first;
                selection = null; over = null;
                draw(grid.VerticalOffset);
            };
            // Rebuilds the tabs and tiles from scratch, showing only ids that still exist on the
            // board and belong to the current category. `offset` restores the scroll position
            // after the rebuild.
            draw = offset => {
                tabs.Children.Clear();
                // Choosing a tab clears the selection and scrolls to the top.
                foreach(var name in cats) { var choice = name; tabs.Children.Add(Category(choice, choice == cat, () => { cat = choice; selection = null; draw(0); })); }
                tilePanel.Children.Clear();
                foreach(var id in ids.Where(x => models.ContainsKey(x) && (cat == "전체" || Catalog.Group(x) == cat))) {
                    var tile = ProductTile();
                    tile.Tag = id;
                    if(id == selection) tile.BorderBrush = Color(Green);
                    var button = ProductButton(models[id], () => {
                        // The first tap selects a tile, a second tap on the same tile deselects
                        // it, and a tap on a different tile swaps the two.
                        if(selection == null || selection == id) { selection = selection == id ? null : id; draw(grid.VerticalOffset); }
                        else swap(selection, id); }, "순서 바꾸기");
                    // The hover callback recolours every tile border: green for the selection,
                    // soft for the drag target, the default colour for the rest. A drop swaps the
                    // dragged tile with the target.
                    AttachTileDrag(button, grid, tilePanel, target => { over = target;
                        foreach(var other in tilePanel.Children.OfType<Border>()) other.BorderBrush = Color(other.Tag as string == selection ? Green : other.Tag as string == over ? Soft : "#DCE7E4"); },
                        target => swap(id, target));
                    tile.Child = button;
                    tilePanel.Children.Add(tile);
                }
                help.Text = selection == null ? "품목을 끌어 옮기거나 두 품목을 차례로 눌러 순서를 바꾸세요." : models[selection].name + " 선택됨 · 바꿀 품목을 누르세요.";
                panelTitle.Text = selection == null ? "순서 바꾸기" : models[selection].name;
                undoOrder.IsEnabled = changes.Count > 0;
                FitProducts(tilePanel, grid);
                grid.ScrollToVerticalOffset(offset);
            };
            // Undo restores the order, category and scroll offset saved in the snapshot.
            undoOrder.Click += (_,__) => { if(changes.Count == 0) return; var before = changes.Pop(); ids = before.ids.ToList(); cat = before.cat; selection = null; draw(before.at); };
            // The snapshot is pushed first, so resetting to the board's own order can itself be
            // undone.
            reset.Click += (_,__) => { changes.Push((ids.ToArray(), cat, grid.VerticalOffset)); ids = board.products.Select(p => p.id).ToList(); selection = null; draw(0); };
            saveDone.Click += (_,__) => { state.order = ids.ToList(); Save(); back(); Tell("저장했습니다."); };
            var foot = new UniformGrid { Rows = 1 };
            foreach(var a in new[]{reset,undoOrder,saveDone}) { a.MinHeight = 54; Add(foot, a); }
            draw(0);
            // Persists on leaving only when the working order differs from the saved one.
            Func<bool> leave = () => { if(!ids.SequenceEqual(state.order)) { state.order = ids.ToList(); Save(); } return true; };
            Screen("품목 순서", Frame(Stack(Box(tabs, White, 2), Box(help, Pale, 8)), body, foot), back, "", leave);
        }
        /// <summary>
        /// Adds drag handling to a tile button. A mouse drag starts after moving more than 8 units
        /// with the button pressed. On touch, a move beyond 10 units starts a drag if the finger
        /// was held 400 ms or more, and scrolls the list otherwise; a touch with no movement counts
        /// as a tap. `finger` tracks one touch at a time, and mouse handlers ignore input while it
        /// is set.
        /// </summary>
        static void AttachTileDrag(Button button, ScrollViewer scroll, WrapPanel tiles, Action<string> hover, Action<string> drop) {
            var origin = default(Point);
            bool dragging = false, scrolling = false;
            double initialOffset = 0;
            int started = 0;
            TouchDevice finger = null;
            // Hit-tests each tile's bounds in panel coordinates and returns that tile's `Tag` id,
            // or null when the point is on no tile.
            Func<Point,string> tileAt = at => {
                foreach(var tile in tiles.Children.OfType<FrameworkElement>()) {
                    var corner = tile.TranslatePoint(new Point(0,0), tiles);
                    if(new Rect(corner, new Size(tile.ActualWidth, tile.ActualHeight)).Contains(at)) return tile.Tag as string;
                }
                return null;
            };
            // Within 40 units of the viewport's top or bottom, each move event scrolls by 12
            // units, then updates the hover target.
            Action<Point> follow = at => {
                var edge = tiles.TranslatePoint(at, scroll).Y;
                if(edge < 40) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 12);
                else if(edge > scroll.ViewportHeight - 40) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 12);
                hover(tileAt(at));
            };
            button.PreviewMouseLeftButtonDown += (_,e) => { if(finger != null) return; origin = e.GetPosition(scroll); dragging = false; };
            button.PreviewMouseMove += (_,e) => { if(finger != null || e.LeftButton != MouseButtonState.Pressed) return;
                if(!dragging && (e.GetPosition(scroll) - origin).Length > 8) { dragging = true; button.CaptureMouse(); }
                if(dragging) follow(e.GetPosition(tiles)); };
            // Marking the release handled keeps the button from raising its own click after a
            // drag.
            button.PreviewMouseLeftButtonUp += (_,e) => { if(!dragging) return;
                var target = tileAt(e.GetPosition(tiles));
                dragging = false; button.ReleaseMouseCapture(); hover(null); drop(target); e.Handled = true; };
            button.LostMouseCapture += (_,__) => { if(!dragging) return; dragging = false; hover(null); };
            button.PreviewTouchDown += (_,e) => { if(finger != null) return;
                finger = e.TouchDevice; origin = e.GetTouchPoint(scroll).Position; initialOffset = scroll.VerticalOffset;
                // Records the start time and scroll offset, captures the touch, and marks it
                // handled, so later touch events keep coming to this button.
                started = Environment.TickCount; dragging = scrolling = false; button.CaptureTouch(finger); e.Handled = true; };
            button.PreviewTouchMove += (_,e) => { if(e.TouchDevice != finger) return;
                var moved = e.GetTouchPoint(scroll).Position - origin;
                // `TickCount` is in milliseconds. Holding 500 ms and then moving 12 units starts a
                // drag; moving 12 units after 100 ms scrolls.
                if(!dragging && !scrolling && moved.Length > 10) { if(Environment.TickCount - started >= 400) dragging = true; else scrolling = true; }
                // The list scrolls opposite to the finger: moving the finger up 50 units
                // (`moved.Y` = −50) raises the offset by 50.
                if(scrolling) scroll.ScrollToVerticalOffset(initialOffset - moved.Y);
                else if(dragging) follow(e.GetTouchPoint(tiles).Position);
                e.Handled = true; };
            button.PreviewTouchUp += (_,e) => { if(e.TouchDevice != finger) return;
                // Reads the gesture flags before they are reset below.
                bool wasDragging = dragging, tap = !dragging && !scrolling;
                var target = tileAt(e.GetTouchPoint(tiles).Position);
                dragging = scrolling = false; button.ReleaseTouchCapture(e.TouchDevice); finger = null;
                if(wasDragging) { hover(null); drop(target); }
                else if(tap) button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                e.Handled = true; };
            button.LostTouchCapture += (_,e) => { if(e.TouchDevice != finger) return; if(dragging) hover(null); dragging = scrolling = false; finger = null; };
        }
        static UIElement ProductIcon(string id) {
            string[] parts;
            // The fourth element of a catalog entry is the icon's path data; an unknown id falls
            // back to a square outline.
            var data = Catalog.Items.TryGetValue(id, out parts) ? parts[3] : "M3 3H21V21H3Z";
            var canvas = new Canvas { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5) };
            Add(canvas, new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = Color(Green), StrokeThickness = 1.65,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            return canvas;
        }
        /// <summary>
        /// Keypad page for one product in one bin. `fresh` makes the first digit replace the
        /// prefilled value and later digits append, up to 4 characters: with current 12, pressing 3
        /// then 5 gives "35". `apply` receives only values from 0 to 9999.
        /// </summary>
        void EnterQuantity(Product item, int site, int current, Action<int> apply, Action back) {
            var field = Input(current.ToString());
            field.MaxLength = 4;
            field.TextAlignment = TextAlignment.Center;
            field.FontSize = 23;
            AutomationProperties.SetName(field, "수량");
            bool fresh = true;
            var keys = new UniformGrid { Columns = 3 };
            Action<string> type = digit => {
                if(!fresh && field.Text.Length >= 4) return;
                field.Text = (fresh ? "" : field.Text) + digit;
                fresh = false;
                field.CaretIndex = field.Text.Length; };
            foreach(var digit in new[]{"1","2","3","4","5","6","7","8","9"}) { var key = digit; Add(keys, Btn(key, () => type(key), false)); }
            // Clearing sets `fresh` to false, so the next digit appends to the empty field.
            Add(keys, Btn("지우기", () => { field.Text = ""; fresh = false; }, false));
            Add(keys, Btn("0", () => type("0"), false));
            Add(keys, Btn("한 자리 삭제", () => { fresh = false; if(field.Text.Length > 0) field.Text = field.Text.Substring(0, field.Text.Length - 1); }, false));
            // Unparsable text leaves `n` at 0, so "+5" gives 5; "9997" becomes min(9999, 10002) =
            // 9999.
            var add = Btn("+5대", () => { int n; int.TryParse(field.Text, out n); field.Text = Math.Min(9999, Math.Max(0, n) + 5).ToString(); fresh = false; }, false);
            var ok = Btn("적용", () => { int n; if(int.TryParse(field.Text, out n) && n >= 0 && n <= 9999) apply(n); }, true);
            ok.IsDefault = true;
            // "Apply" is enabled only for 0–9999. "+5" is disabled only when the value is valid
            // and already 9999, so an empty field still allows it.
            Action check = () => { int n; bool valid = int.TryParse(field.Text, out n) && n >= 0 && n <= 9999;
                ok.IsEnabled = valid; add.IsEnabled = !valid || n < 9999; };
            field.TextChanged += (_,__) => check();
            check();
            var head = Pair(Text(site + "번 수거함  ·  " + item.name, 18, Ink, true), Text("현재 " + current + "대", 16, Soft, false));
            var body = Stack(head, Pair(field, add), keys);
            var page = Frame(new Border(), Scroll(body), RowAligned(Btn("취소", back, false), ok));
            page.MaxWidth = 520;
            Screen("수량 변경", page, back, "", null);
            // Focuses the field and selects all of it once loaded, so typing on a hardware
            // keyboard replaces the value.
            field.Loaded += (_,__) => { field.Focus(); field.SelectAll(); };
        }
        static UIElement RowAligned(params Button[] actions) {
            var row = new UniformGrid { Rows = 1 };
            foreach(var a in actions) { a.MinHeight = 54; Add(row, a); }
            return row;
        }

        /// <summary>
        /// Counting page for one visit. It starts on `t.lastSite` if that lies between 1 and
        /// `v.sites`, otherwise on bin 1. A finished visit with lines opens on the "선택" tab, which
        /// lists products already counted in the bin, and moves to the lowest-numbered bin with
        /// lines if the chosen bin has none.
        /// </summary>
        internal void Items(Visit v, Draft t) {
            int site = (t.lastSite >= 1 && t.lastSite <= v.sites) ? t.lastSite : 1;
            string cat = v.Done && t.lines.Count > 0 ? "선택" : "일반(라)";
            if(cat == "선택" && !t.lines.Any(l => l.site == site)) site = t.lines.Min(l => l.site);
            // Holds one snapshot per bin, taken at its first reset: copies of its lines, its done
            // flag and the category at that time.
            var undoBySite = new Dictionary<int,(Line[] rows,bool wasDone,string cat)>();
            // `beforeSearch` is the category restored when the search is cleared. `switching`
            // mutes the search handler while a tab click empties the box.
            string beforeSearch = cat;
            bool switching = false;
            DockPanel page = null;
            var undo = Flat("되돌리기", null, Green);
            undo.MinWidth = 102;
            var reset = Flat("이 함 초기화", null, Soft);
            var binLabel = Text("", 18, Ink, true);
            var search = Input("");
            search.MaxLength = 50;
            var tilePanel = new WrapPanel();
            var tabs = CategoryTabs();
            var bins = new UniformGrid { Rows = 1 };
            var counts = Text("", 18, Green, true);
            var grid = Scroll(tilePanel);
            var tallyTitle = Text("",18,Ink,true);
            var tallyRows = Stack();
            var tallyScroll = Scroll(tallyRows);
            var tally = Box(Frame(tallyTitle, tallyScroll, null), White, 11);
            tally.Width = 258;
            tally.Visibility = Visibility.Collapsed;
            var content = Pair(grid, tally);
            IEnumerable<string> cats = ProductGroups().Concat(new[]{"선택"});
            var topBins = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            var bottomBins = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            Action<bool> draw = null;
            content.SizeChanged += (_,__) => { bool wide = ShowSide(content.ActualWidth);
                tally.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
                // With more than one bin, the bin selector moves to the top row on wide layouts
                // and to the footer otherwise; with one bin it is never placed.
                if(v.sites > 1) { (wide ? bottomBins : topBins).Content = null; (wide ? topBins : bottomBins).Content = bins; } };
            grid.ScrollChanged += (_,e) => { if(e.ViewportWidthChange != 0) FitProducts(tilePanel, grid); };
            search.TextChanged += (_,__) => { if(switching) return;
                // Any search text switches to "전체" so matches come from every group; clearing the
                // text returns to the remembered category.
                cat = search.Text.Trim().Length > 0 ? "전체" : beforeSearch; draw(false); };
            Grid searchBox = SearchField(search,"품목 찾기",() => { search.Text=""; search.Focus(); });

            var topLine = new DockPanel();
            var labels = Stack(topBins, binLabel);
            labels.VerticalAlignment = VerticalAlignment.Center;
            topLine.Children.Add(labels);
            DockPanel.SetDock(reset, Dock.Right);
            topLine.Children.Add(reset);
            topLine.Children.Add(searchBox);
            binLabel.Margin = new Thickness(6,0,14,0);
            var head = Stack(topLine, Box(tabs, White, 2));
            // Checks the draft once nothing is busy. Each line must have a bin in range, a quantity of
            // 1–9999 and a code in `Catalog.Items`. Lines for the same product in a bin are summed:
            // 6000 plus 5000 makes 11000 and is rejected. Any rejection returns before saving; on
            // success the draft is kept and the visit page opens again with its totals.
            Button next = Btn("등록 완료", () => { if(busy) return;
                var data=new Dictionary<int,Dictionary<string,int>>(); foreach(var x in t.lines) { if(x.site<1 || x.site>v.sites || x.qty<1 || x.qty>9999 || !Catalog.Items.ContainsKey(x.product)) { Tell("등록할 수 없으니 다시 확인하세요."); return; } if(!data.ContainsKey(x.site)) data[x.site]=new Dictionary<string,int>(); Dictionary<string,int> bin=data[x.site]; int old=0; bin.TryGetValue(x.product,out old); bin[x.product]=old+x.qty; if(bin[x.product]>9999) { Tell("품목은 함당 9,999대를 넘길 수 없습니다."); return; } }
                if(Keep(v, t)) Detail(v, t, "저장했습니다.");
            }, true);
            next.MinWidth = 135;
            next.FontSize = 18;
            next.MinHeight = 56;
            // A snapshot is taken only if the bin has none, so repeated resets keep the earliest
            // state for undo. The bin's lines and done flag are then removed and the search is
            // cleared.
            reset.Click += (_,__) => { if(!undoBySite.ContainsKey(site)) undoBySite[site]=(t.lines.Where(x=>x.site==site).Select(Copy).ToArray(), v.doneSites.Contains(site), cat); t.lines.RemoveAll(x=>x.site==site); v.doneSites.Remove(site); search.Text=""; search.Focus(); draw(false); };
            // Restores the bin's lines, done flag and category, then discards the snapshot, so
            // undo works once per reset.
            undo.Click += (_,__) => { if(!undoBySite.ContainsKey(site)) return; var old=undoBySite[site]; undoBySite.Remove(site); t.lines.RemoveAll(x=>x.site==site); t.lines.AddRange(old.rows); if(old.wasDone) v.doneSites.Add(site); else v.doneSites.Remove(site); cat=old.cat; searchBox.Focus(); draw(false); };

            var footer = Stack(bottomBins, Pair(counts, Inline(undo, next)));
            footer.Margin = new Thickness(0,4,0,0);
            page = Frame(head, content, footer);
            page.SizeChanged += (_,__) => FitProducts(tilePanel, grid);
            // Swallows key presses while a submit is in progress.
            page.PreviewKeyDown += (_,e) => { if(busy) e.Handled = true; };

            Action drawBins = null;
            drawBins = () => {
                bins.Children.Clear();
                for(int n = 1; n <= v.sites; n++) {
                    int number = n;
                    var bin = Category(number + "번", number == site, () => { site = number; t.lastSite = number; draw(false); });
                    // Bins that already have lines are shown in bold.
                    if(t.lines.Any(l => l.site == number)) bin.FontWeight = FontWeights.Bold;
                    AutomationProperties.SetName(bin, number + "번 수거함");
                    bins.Children.Add(bin);
                }
                binLabel.Text = site + "번 수거함";
            };
            // `keep` preserves the scroll offset, for example after a tile tap; category and bin
            // changes pass false and scroll to the top.
            draw = keep => {
                double offset = keep ? grid.VerticalOffset : 0;
                drawBins();
                string typed = search.Text.Trim();
                tabs.Children.Clear();
                // A tab shows as active only while the search box is empty. Choosing one sets both
                // `cat` and `beforeSearch`, and `switching` stops the text clear from overriding
                // them.
                foreach(var name in cats) { var choice = name; tabs.Children.Add(Category(choice, choice == cat && typed.Length == 0, () => { cat = beforeSearch = choice; switching = true; search.Text = ""; switching = false; draw(false); })); }
                var rows = t.lines.Where(l => l.site == site).ToList();
                IEnumerable<Product> shown = Sorted();
                // Search text takes precedence and matches names case-insensitively across all
                // products. Otherwise "선택" shows products with lines in this bin, and any other
                // tab except "전체" filters by group.
                if(typed.Length > 0) shown = shown.Where(p => p.name.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0);
                else if(cat == "선택") shown = shown.Where(p => rows.Any(l => l.product == p.id));
                else if(cat != "전체") shown = shown.Where(p => Catalog.Group(p.id) == cat);
                tilePanel.Children.Clear();
                foreach(var product in shown) {
                    var item = product;
                    var line = rows.FirstOrDefault(l => l.product == item.id);
                    int qty = line == null ? 0 : line.qty;
                    var tile = ProductTile();
                    // A tap adds a line with quantity 1, or raises the existing line by one up to
                    // 9999, then persists and redraws at the same scroll offset.
                    var add = ProductButton(item, () => {
                        if(line == null) t.lines.Add(new Line { site = site, product = item.id, qty = 1 });
                        else if(line.qty < 9999) line.qty++;
                        t.lastSite = site; Keep(v, t); draw(true); }, "1대 추가");
                    // Applying a value replaces this product's lines in the bin, and 0 leaves
                    // none. Both apply and cancel rebuild the page with `Items`, which starts with
                    // empty per-bin undo snapshots.
                    var change = Flat(qty > 0 ? qty + "대" : "수량 입력", () => { t.lastSite = site; EnterQuantity(item, site, qty, n => {
                        t.lines.RemoveAll(l => l.site == site && l.product == item.id);
                        if(n > 0) t.lines.Add(new Line { site = site, product = item.id, qty = n });
                        Keep(v, t); Items(v, t); }, () => Items(v, t)); }, qty > 0 ? Green : Soft);
                    tile.Child = Stack(add, change);
                    tilePanel.Children.Add(tile);
                }
                if(tilePanel.Children.Count == 0) tilePanel.Children.Add(Text("찾는 품목이 없습니다.", 16, Soft, false));
                tallyTitle.Text = site + "번 수거함 · " + rows.Sum(l => l.qty) + "대";
                tallyRows.Children.Clear();
                foreach(var row in rows) {
                    // Uses the board's product name, falling back to the raw id when the product
                    // is not on the board.
                    var name = board.products.FirstOrDefault(p => p.id == row.product)?.name ?? row.product;
                    tallyRows.Children.Add(Pair(Text(name, 16, Ink, false), Text(row.qty + "대", 16, Green, true)));
                }
                // The footer total sums every bin; the side tally shows only the current bin.
                counts.Text = "총 " + t.lines.Sum(l => l.qty) + "대";
                undo.IsEnabled = undoBySite.ContainsKey(site);
                reset.IsEnabled = rows.Count > 0;
                FitProducts(tilePanel, grid);
                grid.ScrollToVerticalOffset(offset);
            };
            Screen(ShortName(v), page, () => Detail(v, t), "", null);
            draw(false);
        }

        static Line Copy(Line line) { return new Line { site = line.site, product = line.product, qty = line.qty }; }
        internal static string NewRelease(string page, Version installed) {
            var found = PublishedWindows.Matches(page);
            Version published;
            if(found.Count != 1 || !Version.TryParse(found[0].Groups[1].Value, out published)) return null;
            return published > installed ? published.ToString(3) : null;
        }
        /// <summary>
        /// Reads a postponed version from the vault, ignoring errors. On each activation it fetches
        /// the release page at most once every five minutes, with caching disabled. The five-minute
        /// wait is set before the request, so failed requests also wait. Only a 200 response on a
        /// still-loaded window is applied, and other errors are swallowed.
        /// </summary>
        internal void WatchReleases() {
            try { laterRelease = vault.Read<string>("update-later"); } catch(Exception) { }
            Activated += async (sender, args) => {
                if(DateTime.UtcNow < nextReleaseCheck) return;
                nextReleaseCheck = DateTime.UtcNow.AddMinutes(5);
                try {
                    using(var request = new HttpRequestMessage(HttpMethod.Get, ReleaseSite + "index.html")) {
                        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                        using(var response = await Releases.SendAsync(request))
                            if(response.StatusCode == HttpStatusCode.OK && IsLoaded) ApplyReleasePage(await response.Content.ReadAsStringAsync());
                    }
                } catch(Exception) { }
            };
        }
        internal void ApplyReleasePage(string page) {
            // Stores the newer version, or null when there is none, before `RenderRelease` updates
            // the display.
            availableRelease = NewRelease(page, Installed);
            RenderRelease();
        }
    }
}
