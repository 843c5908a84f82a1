/*
 * Holds this part's static tables for aura captions, theme palettes, disappearing-message timers,
 * profile fonts and effects, and the small holder types for decoded content and message views.
 * ShowMessageContent opens a decoded attachment in a modal dialog. Video and audio are written to
 * a temporary file under the profile's playback folder, and that file is deleted when the dialog
 * closes. ReportDialog builds a ReportState and wires its Submit handler to the send button. The
 * remaining members forward window and button events to other methods and supply small predicates
 * over message dictionaries.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Illusion
{
public partial class Messenger
{
 /// <summary>
 /// Keyed by the same ten theme ids as ThemeColors, so a lookup that succeeds in one table also
 /// succeeds in the other.
 /// </summary>
 private static readonly Dictionary<string,string> AuraCaptions=new Dictionary<string,string>{{"blue","ドリームステート / DREAM STATE"},{"astraios","アストライオス / ASTRAIOS"},{"crimson-moon","クリムゾンムーン / CRIMSON MOON"},{"dreammetric","ドリームメトリック / DREAMMETRIC"},{"eden","エデン / EDEN"},{"hellborn","ヘルボーン / HELLBORN"},{"monarch","モナーク / MONARCH"},{"oblivion","オブリヴィオン / OBLIVION"},{"oppression","オプレッション / OPPRESSION"},{"tomorrow","トゥモロー / TOMORROW"}};
 /// <summary>
 /// Each palette holds eight colours in #RRGGBB form, read by position, so every entry must keep
 /// the same length and order.
 /// </summary>
 private static readonly Dictionary<string,string[]> ThemeColors=new Dictionary<string,string[]>{{"blue",new[]{"#090C13","#101622","#192334","#526989","#467AFF","#080E19","#B4C6E0","#8CB3FF"}},{"astraios",new[]{"#03121A","#071E24","#0C2A2E","#2A5A58","#7FE0C8","#04130F","#C9DCD2","#A6F0DC"}},{"crimson-moon",new[]{"#0B0207","#19040C","#26070F","#5A1620","#D8202B","#FFFFFF","#E7B0AC","#FF7A72"}},{"dreammetric",new[]{"#120320","#1E072C","#2B0C3B","#5A2268","#C93BD9","#150320","#EBC9EE","#EE86F5"}},{"eden",new[]{"#04050C","#0C0F18","#151A24","#39414F","#AEB4C2","#07080D","#C2C6CE","#DDE1E8"}},{"hellborn",new[]{"#0A050F","#150B17","#20101C","#4A2431","#E8823F","#140805","#D9B6AE","#FFA768"}},{"monarch",new[]{"#05030F","#0B0720","#140C30","#34205E","#9B6BFF","#090614","#D2C8E8","#B98CFF"}},{"oblivion",new[]{"#02020E","#08061C","#100B2A","#2E2058","#B060F0","#0A0414","#D8C4EC","#D79BFF"}},{"oppression",new[]{"#04060E","#0B1019","#141A25","#333D4C","#AEB6C4","#05070C","#C4C9D2","#D7DCE4"}},{"tomorrow",new[]{"#03051A","#080C28","#10163A","#2E3A6E","#8FA3E8","#050716","#C9D4F2","#C3D2FF"}}};
 /// <summary>
 /// Durations in seconds, matched by index with TimerNames: 60 is one minute, 86400 one day and
 /// 2592000 thirty days, while 0 switches the timer off.
 /// </summary>
 private static readonly int[] ChatTimers={0,60,3600,86400,604800,2592000};
 private static readonly string[] TimerNames={"Off (default)","1 minute","1 hour","1 day","1 week","30 days"};
 /// <summary>
 /// Filled by LoadFonts once, when the class is first initialised.
 /// </summary>
 private static readonly string[] ProfileFonts=LoadFonts();
 private static readonly string[] ProfileEffects={"None","Orbit","Glow","Prism","Checkerboard"};
 /// <summary>
 /// Valid starts true; when it is false, ShowMessageContent throws with Text as the exception
 /// message instead of showing anything.
 /// </summary>
 private sealed class Content{public string Text;public Dictionary<string,object> Reply;public Dictionary<string,object> Media;public long Deadline;public bool Valid=true;}
 private sealed class MessageView{public StackPanel Root;public TextBlock Date;public TextBlock Time;public Border Bubble;public Content Content;public Dictionary<string,object> Message;}
 private static readonly string[] SealedMimes={"image/jpeg","image/png","video/mp4","audio/wav","audio/x-wav","audio/wave","audio/mpeg","audio/mp3","text/plain","text/markdown","text/x-markdown"};
 private sealed class LanguageChoice{public string Code{get;set;}public string Name{get;set;}}
 /// <summary>
 /// The data string is limited to 5,600,008 characters before decoding. For video, the decoded
 /// bytes must be at least 12 long and carry "ftyp" at offsets 4 to 7, the MP4 box signature. Audio
 /// gets a .wav name when the mime contains "wav", so "audio/x-wav" gives .wav and "audio/mpeg"
 /// gives .mp3. After writing, the plaintext array is cleared and the path is added to mediaFiles.
 /// Text files use a strict UTF-8 decoder, so invalid bytes throw rather than being replaced.
 /// </summary>
 private void ShowMessageContent(Dictionary<string,object>message,Content content,Dictionary<string,object>user,bool once){if(!content.Valid)throw new Exception(content.Text);var panel=new StackPanel();panel.Children.Add(Label(once?"VIEW ONCE · Closing this window removes this copy.":"Attachment",16));panel.Children.Add(new TextBlock{Text=content.Text,TextWrapping=TextWrapping.Wrap,FontSize=16,Foreground=Brushes.White,Margin=new Thickness(0,10,0,15)});string videoFile=null,audioFile=null;MediaElement player=null;if(content.Media!=null){var type=MediaType(content.Media);var text=Str(content.Media,"data","");if(text.Length>5600008)throw new Exception("Attachment is too large.");if(type=="photo")panel.Children.Add(new Image{Source=ImageFromBytes(MediaPlain(content.Media)),MaxHeight=430,Stretch=Stretch.Uniform});else if(type=="video"){var v=MediaPlain(content.Media);if(v.Length<12||Encoding.ASCII.GetString(v,4,4)!="ftyp")throw new Exception("Invalid MP4 attachment.");var playbackDir=Path.Combine(ProfileDir,"playback");Directory.CreateDirectory(playbackDir);videoFile=Path.Combine(playbackDir,"illusion-"+Guid.NewGuid().ToString("N")+".mp4");File.WriteAllBytes(videoFile,v);Array.Clear(v,0,v.Length);mediaFiles.Add(videoFile);player=new MediaElement{Source=new Uri(videoFile),LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close,MaxHeight=400,Stretch=Stretch.Uniform};panel.Children.Add(player);var controls=new StackPanel{Orientation=Orientation.Horizontal};var play=new Button{Content=T("Play")};var pause=new Button{Content=T("Pause"),Margin=new Thickness(10,0,0,0)};controls.Children.Add(play);controls.Children.Add(pause);panel.Children.Add(controls);play.Click+=(s,e)=>player.Play();pause.Click+=(s,e)=>player.Pause();player.MediaFailed+=(s,e)=>MessageBox.Show("Windows could not play this video. Try an MP4 encoded with H.264/AAC.","Illusion");}else if(type=="audio"){var bytes=MediaPlain(content.Media);var wav=Str(content.Media,"mime","").Contains("wav");var playbackDir=Path.Combine(ProfileDir,"playback");Directory.CreateDirectory(playbackDir);audioFile=Path.Combine(playbackDir,"illusion-"+Guid.NewGuid().ToString("N")+(wav?".wav":".mp3"));File.WriteAllBytes(audioFile,bytes);Array.Clear(bytes,0,bytes.Length);mediaFiles.Add(audioFile);player=new MediaElement{Source=new Uri(audioFile),LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close,MaxHeight=120,Stretch=Stretch.Uniform};panel.Children.Add(player);var controls=new StackPanel{Orientation=Orientation.Horizontal};var play=new Button{Content=T("Play")};var pause=new Button{Content=T("Pause")};play.Click+=(s,e)=>player.Play();pause.Click+=(s,e)=>player.Pause();controls.Children.Add(play);controls.Children.Add(pause);panel.Children.Add(controls);}else if(type=="file"){var bytes=MediaPlain(content.Media);var fileText=new UTF8Encoding(false,true).GetString(bytes);panel.Children.Add(new TextBox{Text=fileText,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,FontFamily=new FontFamily("Consolas"),FontSize=13,MaxHeight=420,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Background=Brush("#0E1420"),Foreground=Brushes.White,BorderThickness=new Thickness(1),BorderBrush=Brush("#31466A"),Padding=new Thickness(10)});}else throw new Exception("Unsupported attachment type.");}
 // Reporting is disabled for your own messages. The dialog's deadline is the message's expiresAt,
 // or 0 when there is none. On close, the player is stopped and its source released before the
 // temp file is deleted, because the player may still hold the file. A failed delete is swallowed
 // and leaves the path in mediaFiles. ShowDialog blocks until the window closes.
 var report=new Button{Content=T("Report this message"),Margin=new Thickness(0,15,0,0),IsEnabled=(string)message["senderId"]!=(string)me["id"]};panel.Children.Add(report);report.Click+=(s,e)=>ReportDialog(user,message,content);var dialog=Dialog(once?"View once":"Attachment",panel);contentWindows.Add(dialog);contentDeadlines[dialog]=message.ContainsKey("expiresAt")?Convert.ToInt64(message["expiresAt"]):0L;dialog.Closed+=(s,e)=>{contentWindows.Remove(dialog);contentDeadlines.Remove(dialog);if(player!=null){player.Stop();player.Close();player.Source=null;}panel.Children.Clear();if(videoFile!=null){try{File.Delete(videoFile);mediaFiles.Remove(videoFile);}catch{}}if(audioFile!=null){try{File.Delete(audioFile);mediaFiles.Remove(audioFile);}catch{}}};dialog.ShowDialog();}
 /// <summary>
 /// A null message means a report on the public profile; otherwise the report concerns that one
 /// message.
 /// </summary>
 private void ReportDialog(Dictionary<string,object>target,Dictionary<string,object>message,Content content)
 {
  var report=new ReportState{target=target,message=message,owner=this};
  // Does nothing when no one is signed in or when the target is the signed-in account.
  if(me==null||(string)report.target["id"]==(string)me["id"])return;
  var panel=new StackPanel();
  panel.Children.Add(Label(report.message==null?T("Report public profile")+" @"+report.target["username"]:T("Report this message")+" @"+report.target["username"],18));
  panel.Children.Add(Label(report.message==null?T("This shares a snapshot of the public profile, your account ID, reason and note with this network’s moderators."):T("This shares your account ID, the message identifier, reason and note. Only the selected message text/caption is optional. Other chats and account private keys are not shared."),13));
  // Reason labels pass through T for display, with the first one selected by default.
  report.reason=new ComboBox{ItemsSource=new[]{"Spam","Harassment","Threats","Sexual content","Other"}.Select(x=>T(x)).ToArray(),SelectedIndex=0};
  panel.Children.Add(report.reason);
  panel.Children.Add(Label("Note, optional",13));
  report.note=new TextBox{MaxLength=1000,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=65};
  panel.Children.Add(report.note);
  report.share=null;
  if(report.message!=null)
  {
   // Sharing starts unchecked and can only be switched on when the content decoded successfully.
   report.share=new CheckBox{Content=T("Share this message's text/caption as verified evidence"),IsChecked=false,IsEnabled=content!=null&&content.Valid,Foreground=Brushes.White,Margin=new Thickness(0,14,0,8)};
   panel.Children.Add(report.share);
   // The preview shows at most the first 2000 characters of the decoded text.
   if(content!=null)panel.Children.Add(LabelRaw(content.Text.Length>2000?content.Text.Substring(0,2000):content.Text,13));
  }
  report.status=Label("",13);
  panel.Children.Add(report.status);
  report.send=new Button{Content=T("Submit report")};
  panel.Children.Add(report.send);
  report.dialog=Dialog("Report",panel);
  // Records the current generation, which OnWindowClosed increments, so the state can compare it
  // with the value at submit time.
  report.gen=generation;
  report.send.Click+=report.Submit;
  report.dialog.ShowDialog();
 }
 private string Translate(string name){return T(name);}
 /// <summary>
 /// Redraws the wallpaper whenever the window is resized.
 /// </summary>
 private void OnWindowSizeChanged(object s,SizeChangedEventArgs e)
 {
 DrawWallpaper();
 }
 private void OnToggleAuthClick(object s,RoutedEventArgs e){ToggleAuth();}
 private async void OnSignInClick(object s,RoutedEventArgs e){await Guard(AuthenticateAsync);}
 /// <summary>
 /// Only the Return key starts sign-in; other keys pass through.
 /// </summary>
 private async void OnSignInKeyDown(object s,KeyEventArgs e){if(e.Key==Key.Return)await Guard(SignIn);}
 private void OnSearchFocusClick(object s,RoutedEventArgs e){
   Get<TextBox>("SearchInput").Focus();
 }
 private void OnSafetyClick(object s,RoutedEventArgs e){ShowSafety();}
 private void OnSettingsClick(object s,RoutedEventArgs e){ShowSettings();}
 private void OnRecoveryClick(object s,RoutedEventArgs e){ShowAccountRecovery();}
 /// <summary>
 /// Ctrl+K with no other modifier focuses the search box, and the event is marked handled.
 /// </summary>
 private void OnWindowKeyDown(object s,KeyEventArgs e){if(e.Key==Key.K&&Keyboard.Modifiers==ModifierKeys.Control){Get<TextBox>("SearchInput").Focus();e.Handled=true;}}
 /// <summary>
 /// Marks the window as closing and bumps generation before stopping the timer and disposing the
 /// HTTP client.
 /// </summary>
 private void OnWindowClosed(object s,EventArgs e){StopExperience();closing=true;generation++;timer.Stop();http.Dispose();}
 private async Task SelectSelf(){await SelectPeer(me);}
 /// <summary>
 /// Compares ids as strings, so peer must already be set.
 /// </summary>
 private bool IsPeer(Dictionary<string,object>c){return (string)c["id"]==(string)peer["id"];}
 private static bool IsNotRemoved(Dictionary<string,object>m){return !Removed(m);}
 private bool IsFromOther(Dictionary<string,object>r){return (string)r["senderId"]!=(string)me["id"];}
 /// <summary>
 /// Returns true when nothing is cached for this content key. It also returns true when the message
 /// carries a non-null envelope but the cache still holds the "Encrypted attachment" placeholder,
 /// so that attachment is decoded again.
 /// </summary>
 private bool NeedsDecoding(Dictionary<string,object>m){return !decoded.ContainsKey(ContentKey(m))||(m.ContainsKey("envelope")&&m["envelope"]!=null&&decoded[ContentKey(m)].Text=="Encrypted attachment");}
 /// <summary>
 /// Measures the JSON form in characters, not bytes.
 /// </summary>
 private int SerializedLength(Dictionary<string,object>m){return json.Serialize(m).Length;}
 /// <summary>
 /// True for a message addressed to the current peer that has no stored message with the same
 /// clientId yet.
 /// </summary>
 private bool IsPendingForPeer(Dictionary<string,object>m){return (string)m["recipientId"]==(string)peer["id"]&&!messages.Values.Any(s=>(string)s["clientId"]==(string)m["clientId"]);}
 private static bool IsKept(Dictionary<string,object>m){return !Removed(m);}
 /// <summary>
 /// Matches the menu item by its header text, so changing that wording stops the match.
 /// </summary>
 private static bool IsStopRetryItem(MenuItem i){return Convert.ToString(i.Header)=="Stop retrying this message";}
 private static IEnumerable<Dictionary<string,object>> AsSequence(List<Dictionary<string,object>> x){return x;}
 private static bool HasId(Dictionary<string,object>m){return m.ContainsKey("id");}
 /// <summary>
 /// Convert.ToInt64 fails when "id" is absent, so callers can check HasId first.
 /// </summary>
 private static long MessageId(Dictionary<string,object>m){return Convert.ToInt64(m["id"]);}
}
}
