/*
 * Runs the driver's main window, built entirely in code: sign-in and practice choices, the visit
 * home screen, and background syncing of queued visit reports. Every screen goes through Screen or
 * ShowPage, which stop the refresh timer, rebuild the page frame and reattach the shared notice
 * banner. Run wraps each network action so that only one runs at a time and so that its failures
 * become banner text, with a 401 leading to Expire. Sign-in, Boot's session restore and StartDemo
 * all set api and state before Home, and Sync keeps the stored per-driver state in step with the
 * office board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Obnotia.Driver {
// Main driver field window shown after signing in.
internal partial class Shell : Window {
/// <summary>
/// Demo is true whenever api is null, which is the solo-practice state after StartDemo or before
/// sign-in; key reads api.User, so it is only valid while signed in.
/// </summary>
Board board { get { return state.board; } } bool Demo { get { return api==null; } } string key { get { return Vault.Key(api.User); } }
/// <summary>
/// Today is the UTC date shifted by nine hours, so at 16:00 UTC the date has already rolled over to
/// the next day; chosen starts at midnight of that day.
/// </summary>
static string Today { get { return DateTime.UtcNow.AddHours(9).ToString("yyyy-MM-dd"); } } DateTime chosen=DateTime.Parse(Today);
ListPosition listPosition=new ListPosition(), historyPosition=new ListPosition();
/// <summary>
/// The single notice banner is moved between pages rather than recreated, so messages survive page
/// changes made in the same call.
/// </summary>
readonly TextBlock notice=Text("",16,"#733D10",true);
readonly ContentControl panel=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
/// <summary>
/// The refresh timer fires every 40 seconds; ShowPage stops it on every page change.
/// </summary>
readonly DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(40)};
static WrapPanel Row(params UIElement[] children) { var r=new WrapPanel(); foreach(var c in children) Add(r,c); return r; }
static DockPanel Pair(UIElement fill,UIElement right){var d=new DockPanel();DockPanel.SetDock(right,Dock.Right);Add(d,right);Add(d,fill);return d;}
static DockPanel Frame(UIElement top,UIElement center,UIElement bottom=null){var d=new DockPanel();DockPanel.SetDock(top,Dock.Top);Add(d,top);if(bottom!=null){DockPanel.SetDock(bottom,Dock.Bottom);Add(d,bottom);}Add(d,center);return d;}
static Border Box(UIElement child,string bg=White,int space=14){return new Border{Background=Color(bg),CornerRadius=new CornerRadius(15),Padding=new Thickness(space),Margin=new Thickness(3,5,3,5),Child=child};}
static ScrollViewer Scroll(UIElement child){return new ScrollViewer{Content=child,PanningMode=PanningMode.VerticalOnly,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};}
static TextBox Input(string value=""){return new TextBox{Template=EntryTemplate,Foreground=Color(Ink),Background=Brushes.White,Text=value,Padding=new Thickness(10,8,10,8),FontSize=19,MinHeight=50,VerticalContentAlignment=VerticalAlignment.Center,Margin=new Thickness(4),BorderBrush=Color("#94B4A8")};}
static PasswordBox Pass(){return new PasswordBox{Template=PasswordTemplate,Foreground=Color(Ink),Background=Brushes.White,Padding=new Thickness(10,8,10,8),MinHeight=50,MaxLength=128,FontSize=19,VerticalContentAlignment=VerticalAlignment.Center,Margin=new Thickness(4),BorderBrush=Color("#94B4A8")};}
static Image Picture(string resource,double width){BitmapImage source;
// Bitmaps are cached per resource name; OnLoad plus Freeze reads the whole stream before it is
// disposed and lets one frozen image be shared by many Image elements.
if(!artwork.TryGetValue(resource,out source)){using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){source=new BitmapImage();source.BeginInit();source.CacheOption=BitmapCacheOption.OnLoad;source.StreamSource=s;source.EndInit();source.Freeze();artwork.Add(resource,source);}}var image=new Image{Source=source,Width=width,Stretch=Stretch.Uniform,Margin=new Thickness(5)};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.HighQuality);return image;}
/// <summary>
/// The window icon uses the widest frame in the embedded icon file.
/// </summary>
internal Shell(Vault data,DesktopShortcut shortcut=null){this.shortcut=shortcut;offerShortcut=shortcut==null?false:shortcut.ShouldOffer;using(Stream s=typeof(Shell).Assembly.GetManifestResourceStream("Driver.ico")){var decoder=new IconBitmapDecoder(s,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);Icon=decoder.Frames.OrderByDescending(f=>f.PixelWidth).First();}vault=data;Title="OBNOTIA  |  현장 수거";FontFamily=new System.Windows.Media.FontFamily("맑은 고딕");Background=Color(BG);FontSize=16;Width=1120;Height=800;MinWidth=560;MinHeight=480;WindowStartupLocation=WindowStartupLocation.CenterScreen;UseLayoutRounding=true;WindowState=WindowState.Maximized;
// Closing is cancelled while an action runs, or when saving the current state fails. A tick does
// nothing while busy, off the list, in demo or without state; otherwise it syncs silently if the
// window is active with no keyboard focus inside the page, or if any queued report has no error.
notice.Background=Color("#FFF0C9");notice.Padding=new Thickness(14,9,14,9);Tell("");panel.MaxWidth=1480;Content=new Border{Child=panel,Background=Background};Closing+= (s,e)=>{if(busy){e.Cancel=true;Tell("전송이 끝나면 닫아 주세요.");return;}if(state!=null&&!Save())e.Cancel=true;};timer.Tick+= (s,e)=>{if(busy||!listOpen||Demo||state==null)return;if((IsActive&&!panel.IsKeyboardFocusWithin)||state.queue.Any(q=>q.error==null))Run(()=>Sync(true),true);};Closed+=(s,e)=>timer.Stop();}
internal bool RefreshScheduled { get { return timer.IsEnabled; } }
void Tell(string s){notice.Text=s;notice.Visibility=string.IsNullOrWhiteSpace(s)?Visibility.Collapsed:Visibility.Visible;}
bool Confirm(string s){return MessageBox.Show(this,s,"OBNOTIA 현장 수거",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;}
/// <summary>
/// Notice messages are shown as they are, while other exceptions are logged through AppFault and
/// the returned text is appended to the banner.
/// </summary>
void CreateShortcut(Action done=null){try{shortcut.Create();offerShortcut=false;if(done!=null)done();Tell("‘OBNOTIA 현장 수거’ 바로가기를 만들었습니다. 내 정보에서 위치를 확인할 수 있습니다.");}catch(Notice n){Tell(n.Message);}catch(Exception ex){Tell("바로가기를 만들지 못했습니다. 기존 앱은 그대로 사용할 수 있습니다.  "+AppFault.Record("shortcut",ex));}}
void FindShortcut(){try{shortcut.ShowLocation();}catch(Notice n){Profile();Tell(n.Message);}catch(Exception ex){Tell("바로가기 위치를 열 수 없습니다.  "+AppFault.Record("folder",ex));}}
UIElement ShortcutOffer(){var strip=new Border{Background=Color(Pale),Padding=new Thickness(10,0,10,0)};
var create=Flat(Inline(new Image{Source=Icon,Width=34,Height=34,Margin=new Thickness(0,0,9,0)},Text(shortcut.Exists?"바탕 화면 바로가기 업데이트":"바탕 화면에 바로가기 만들기",17,Green,true)),()=>CreateShortcut(),Green);
AutomationProperties.SetName(create,"바탕 화면 바로가기");
var no=Flat("닫기",()=>{offerShortcut=false;shortcut.Dismiss();Home("");},Soft);strip.Child=Pair(create,no);return strip;
}
void ShowPage(UIElement page,string msg="",UIElement bar=null,bool offer=false,UIElement footer=null,bool profile=false){
// A WPF element can have only one parent, so the notice banner is detached from its previous panel
// before being framed again.
timer.Stop();listOpen=false;if(notice.Parent is Panel surface)surface.Children.Remove(notice);
UIElement body=offer&&offerShortcut?Frame(ShortcutOffer(),page):page;var content=Frame(notice,body,footer);
releaseSlot=null;onProfile=profile;
// The release strip appears on offer or profile pages, but on pages with a bar only for real,
// non-practice accounts; in demo, short-circuiting keeps api.User from being read.
if((offer||profile)&&(bar==null||(!Demo&&!api.User.practice))){releaseSlot=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Stretch};RenderRelease();content=Frame(releaseSlot,content);}
panel.Content=bar==null?content:Frame(bar,content);Tell(msg);}
void Screen(string title,UIElement content,Action back=null,string message="",Func<bool> canLeave=null,MainTab? tab=null){var nav=new DockPanel();bool home=back==null;
Image logo=Picture("logo.png",124);logo.Margin=new Thickness(0);
AutomationProperties.SetName(logo,"OBNOTIA");
// The logo goes home unless an action is running or canLeave refuses, and it resets history and
// the list position.
Button homeButton=Flat(logo,()=>{if(busy||canLeave!=null&&!canLeave())return;history=false;listPosition=new ListPosition();Home("");},Green);
homeButton.Margin=new Thickness(0,0,11,0);homeButton.Padding=new Thickness(4,0,4,0);homeButton.Cursor=System.Windows.Input.Cursors.Hand;
homeButton.ToolTip="홈 · 방문 목록으로 이동";AutomationProperties.SetName(homeButton,"OBNOTIA 홈");
Add(nav,homeButton);
Add(nav,new Border{Width=1,Height=24,Background=Color(LineColor),Margin=new Thickness(0,0,home?12:2,0)});
// Back runs only when canLeave is absent or agrees, so editors can block leaving unsaved input.
if(!home){Button backButton=Flat(Glyph("Back",Green,24),()=>{if(canLeave==null||canLeave())back();},Green);backButton.ToolTip="이전 화면";AutomationProperties.SetName(backButton,"이전");Add(nav,backButton);}
var heading=Text(title,20,Ink,true);heading.TextWrapping=TextWrapping.NoWrap;heading.TextTrimming=TextTrimming.CharacterEllipsis;heading.ToolTip=title;Add(nav,heading);
string mode=Demo?"혼자 연습":(api.User.practice?"사무실 연습":"");var badge=Text(mode,15,Green,true);if(mode=="")badge.Visibility=Visibility.Collapsed;
var who=Text(DriverName(),16,Soft,true);StackPanel end=Inline(badge,who);
if(home&&!Demo){Button refresh=Flat(Glyph("Refresh",Green,24),()=>Run(()=>Sync(false)),Green);refresh.ToolTip="새로고침";AutomationProperties.SetName(refresh,"새로고침");Add(end,refresh);}
// The right padding narrows to 8 when the refresh button is present.
var bar=new Border{Background=Brushes.White,Child=Pair(nav,end),MinHeight=62,BorderBrush=Color(LineColor),
BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(14,3,home&&!Demo?8:18,3)};
// keep OBNOTIA thumb visible on small window.
bar.SizeChanged+= (s,e)=>{logo.Width=bar.ActualWidth<650?98:124;
// The driver name hides in demo, on sub-screens narrower than 960, or on home narrower than 620
// while a practice badge is shown.
who.Visibility=(Demo||(!home&&bar.ActualWidth<960)||(home&&bar.ActualWidth<620&&mode!=""))?Visibility.Collapsed:Visibility.Visible;};
var page=new Border{Padding=home?new Thickness(0):new Thickness(12,8,12,10),Child=content};
// The shortcut offer only appears on the home screen when history is false, and the profile tab
// marks the page as a profile page.
ShowPage(page,message,bar,home&&!history,tab.HasValue?TabBar(tab.Value):null,tab==MainTab.Profile);}
internal bool Save(){if(Demo)return true;
// A false return lets callers stop; Closing, for example, cancels the window close.
try{vault.Save(key,state);return true;}catch{Tell("기기에 저장하지 못했습니다. 저장 공간과 Windows 사용자 권한을 확인하세요.");return false;}}
/// <summary>
/// The busy flag makes actions single-flight, so a second click or timer tick during a call is
/// dropped, and finally always clears it.
/// </summary>
async void Run(Func<Task> task,bool silent=false){if(busy)return;busy=true;try{RequireNetwork(false);await task();}catch(NoSignal){Tell("인터넷 연결을 확인해 주세요.");}catch(Declined d){if(d.Code==401)Expire();else Tell(d.Message);}catch(Notice n){Tell(n.Message);}catch(Exception ex){Tell("처리하지 못했습니다. 오류상황기록을 확인한 뒤 같은 번호로 다시 시도하세요.  "+AppFault.Record("driver",ex));}finally{busy=false;}}
/// <summary>
/// api and state are cleared before the login page is shown so timer ticks stop at once. Only the
/// session entry is erased, and the per-driver state stays in the vault.
/// </summary>
void Expire(){api?.Dispose();api=null;state=null;ResetNavigation();LoginPage("다시 로그인하세요. 아직 보내지 못한 내역은 기기에 남아 있어요.");try{vault.Save("session",null);}catch(Exception ex){Tell("저장된 로그인을 해제하지 못했습니다.  "+AppFault.Record("session",ex));}}
/// <summary>
/// Restoring is queued at Loaded priority so the login page renders first and stays as the
/// fallback.
/// </summary>
internal void Boot(){LoginPage();Dispatcher.InvokeAsync(new Action(RestoreLogin),DispatcherPriority.Loaded);}
/// <summary>
/// Expiry is compared in UTC ticks, so a missing or expired session simply leaves the login page in
/// place.
/// </summary>
void RestoreLogin(){if(!IsLoaded)return;Run(async()=>{var old=vault.Read<Login>("session");if(old==null||old.expires<=DateTime.UtcNow.Ticks)return;
Tell("자동 로그인 중입니다…");api=new Api(old.practice,old);await Begin();},true);}
internal void LoginPage(string msg=""){
var name=Input();name.MaxLength=40;
var pass=Pass();
var next=Pass();
var confirm=Pass();
var change=Stack(Text("새 비밀번호  ·  4자 이상",16,Ink,false),next,Text("새 비밀번호 확인",16,Ink,false),confirm);
change.Visibility=Visibility.Collapsed;
var remember=new CheckBox{Content="자동 로그인",FontSize=17,VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(7,0,12,0),Margin=new Thickness(5,2,5,2),MinHeight=46};
bool officePractice=false;
Button login=null;login=Btn("로그인",()=>Run(async()=>{
// An ID under three characters after trimming, or one that still contains anything other than
// digits, a–z, underscore or hyphen after lowercasing, stops the click before any request.
if(name.Text.Trim().Length<3||new Regex("[^0-9a-z_-]").IsMatch(name.Text.Trim().ToLower(CultureInfo.InvariantCulture)))return;
// change password screen guards the new value.
if(pass.Password.Length<4)return;if(change.Visibility==Visibility.Visible&&(next.Password.Length<4||confirm.Password.Length<4))return;
// The button is disabled only after validation passes and is re-enabled in finally, whatever the
// outcome.
if(change.Visibility==Visibility.Visible&&next.Password!=confirm.Password){Tell("새 비밀번호가 같지 않습니다.");confirm.Focus();return;}login.IsEnabled=false;
// The password change is awaited before Open, so a refused change throws and skips sign-in.
Api client=null;try{client=new Api(officePractice,null);if(change.Visibility==Visibility.Visible)await client.Change(name.Text,pass.Password,next.Password);
// The previous client is disposed and replaced only after Open succeeds; a 409 whose text asks for
// a password change switches to ChangePage instead of showing the message.
var taken=await client.Open(name.Text,pass.Password,remember.IsChecked==true);api?.Dispose();api=client;vault.Save("session",taken);await Begin();}catch(Declined d){if(d.Code==409&&d.Message.Contains("비밀번호 변경이 필요"))ChangePage();else Tell(d.Message);}finally{if(client!=api)client?.Dispose();login.IsEnabled=true;}}),true);login.IsDefault=true;login.MinHeight=56;login.FontSize=19;
// expose practice path.
var heading=Text("기사 로그인",26,Ink,true);heading.Margin=new Thickness(4,2,4,15);
var practice=Flat("수거 연습하기",null,Green);
// Choosing office practice only sets a flag, which the next Login click passes to the new Api
// client.
var choices=Stack(Btn("혼자 연습",StartDemo,false),Btn("사무실과 함께 연습",()=>{officePractice=true;Tell("기사 이름과 비밀번호를 입력한 뒤 로그인을 누르세요.");name.Focus();},false));
choices.Visibility=Visibility.Collapsed;
// The options show only while the button still carries its original label.
practice.Click+= (s,e)=>choices.Visibility=((Button)s).Content.Equals("수거 연습하기")?Visibility.Visible:Visibility.Collapsed;
foreach(Button option in choices.Children)option.Click+= (s,e)=>practice.Content="수거 연습하기";
// Hiding the change section empties both new-password boxes, so a later plain sign-in fails the
// visibility checks rather than sending stale values.
change.IsVisibleChanged+= (s,e)=>{if(change.Visibility!=Visibility.Visible){next.Password="";confirm.Password="";}};
void ChangePage(){change.Visibility=Visibility.Visible;Tell("비밀번호 변경이 필요합니다. 새 비밀번호를 두 번 입력하세요.");next.Focus();}
var column=Stack(heading,Text("기사 아이디",16,Soft,false),name,Text("비밀번호",16,Soft,false),pass,change,remember,login,practice,choices);
var card=Box(column,White,26);
Image logo=Picture("logo.png",148);logo.HorizontalAlignment=HorizontalAlignment.Left;
Image truck=Picture("truck.png",double.NaN);truck.Margin=new Thickness(0);
var brand=Pair(logo,Text("현장 수거",18,Ink,true));
brand.Margin=new Thickness(20,11,20,11);
var side=Stack(brand,truck);
side.VerticalAlignment=VerticalAlignment.Center;
var layout=new Grid();layout.ColumnDefinitions.Add(new ColumnDefinition());layout.ColumnDefinitions.Add(new ColumnDefinition());layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
Add(layout,side);Grid.SetColumn(Add(layout,card),1);
var shell=Box(layout,White,0);shell.VerticalAlignment=VerticalAlignment.Center;shell.HorizontalAlignment=HorizontalAlignment.Center;
var view=Scroll(shell);
// clamp login card to monitor width.
view.SizeChanged+= delegate{const double width=1380;if(layout==null)return;double spare=Math.Max(0,view.ActualWidth-width-14);shell.Width=Math.Min(width,Math.Max(0,view.ActualWidth-14));shell.Margin=new Thickness(spare/2,0,spare/2,0);};
name.Loaded+= (s,e)=>name.Focus();ShowPage(view,msg,offer:true);
}
/// <summary>
/// Clearing api makes Demo true, so Save never writes the catalogue board to the vault.
/// </summary>
internal void StartDemo(){api?.Dispose();api=null;state=new State{board=Catalog.Demo()};Home("");}
/// <summary>
/// Saved state is keyed per driver. When it has no driver signature, the board is fetched directly
/// and signing comes before anything else; otherwise Sync reconciles the saved queue.
/// </summary>
async Task Begin(){State saved=vault.Read<State>(key)??new State();
if(string.IsNullOrWhiteSpace(saved.board?.driverSignatureId)){saved.board=await api.Read(saved);state=saved;state.updated=DateTime.Now.ToString("M/d HH:mm");
if(RequireDriverSignature())return;Home("");Save();await Seen();return;}state=saved;await Sync();}
/// <summary>
/// Returns true after switching to the signing screen, which tells Begin and Sync to stop before
/// Home.
/// </summary>
bool RequireDriverSignature(){if(Demo||!string.IsNullOrWhiteSpace(board.driverSignatureId))return false;DriverSign(()=>Home(""),true);Save();return true;}
/// <summary>
/// Only stops that are added, unseen and still open are reported, with at most 100 IDs per call.
/// </summary>
async Task Seen(){long[] watched=board.stops.Where(v=>v.addedAt!=null&&v.seenAt==null&&v.closedAt==null).Take(100).Select(v=>v.id).ToArray();if(watched.Length>0)await api.Call<Reply>(api.Path+"/seen",Json.Write(watched),null);}
internal async Task Sync(bool auto=false){if(Demo){Home("");return;}
// The board is read before sending only when unsent items exist; Read receives state and may
// change the queue, and a count change is saved at once.
try{bool checking=Unsent.Any();int before=state.queue.Count;Board latest=checking?await api.Read(state):null;
if(state.queue.Count!=before&&!Save()){Home("저장 공간을 확인하고 새로고침하세요.");return;}
bool sent=false;
foreach(Pending item in state.queue.Where(q=>q.error==null).ToList()){if(item.acknowledged)continue;
Visit stop=latest.stops.FirstOrDefault(x=>x.id==item.stop);
// A report is kept with an error instead of being sent when its stop is gone, has a different
// nonzero round, is not open, is filed or is closed.
if(stop==null||(item.round>0&&item.round!=stop.round)||stop.visitState!="open"||stop.filed||stop.closedAt!=null){item.error="배정 상태를 사무실에 확인하세요.";continue;}
// Refusals other than 401 are stored on the item and the loop moves on; a 401 escapes to Run,
// which calls Expire.
try{await api.Send(item);}catch(Declined d) when(d.Code!=401){item.error=d.Message;Save();continue;}
// Each send is saved as acknowledged before the next one, so a crash or failed save never resends
// a report the office has already taken.
item.acknowledged=true;sent=true;if(!Save()){Home("저장 공간을 확인하세요. 전송 결과는 새로고침으로 확인하세요.");return;}}
// The board is re-read after any send so the screen reflects what the office now holds.
if(latest==null||sent)latest=await api.Read(state);
// An automatic refresh with no queue whose serialized board matches the current one counts as
// unchanged, so the open list is not rebuilt under the driver.
bool unchanged=auto&&!checking&&!state.queue.Any()&&Json.Write(latest)==Json.Write(board);
// Acknowledged items leave the queue together with their drafts, which are keyed by the stop ID as
// text.
foreach(Pending done in state.queue.Where(q=>q.acknowledged).ToList()){state.queue.Remove(done);state.drafts.Remove(done.stop.ToString());}
state.board=latest;state.updated=DateTime.Now.ToString("M/d HH:mm");
if(RequireDriverSignature())return;
if(!unchanged||!listOpen)Home(Unsent.Any()?"사무실로 보내지 못한 내역이 있어요. 아래 ‘보낼 내역’을 눌러 확인하세요.":"");else Tell("");
if(Save())await Seen();}
catch(Exception ex) when(ex is HttpRequestException||ex is TaskCanceledException){Home("인터넷 연결을 확인해 주세요."+(Unsent.Any()?" 아직 보내지 못한 내역은 기기에 저장돼 있어요.":""));}}
void Logout(){if(!Demo&&!Confirm("로그아웃할까요? 작성 중이거나 아직 보내지 못한 내역은 같은 계정으로 다시 로그인하면 볼 수 있어요."))return;
// The stored session is cleared before the server logout, whose failures are ignored; the
// per-driver queue and drafts stay in the vault.
Run(async()=>{if(!Demo){vault.Save("session",null);try{await api.Call<Reply>(api.Path+"/logout","{}",null);}catch{}api.Dispose();}api=null;state=null;ResetNavigation();LoginPage("");});}
}}
