using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Illusion {
public partial class Messenger {
private const string PolicyVersion = "2026-10-19.1";
public Window Window;
public string ProfileDir;
/// <summary>
/// MaxJsonLength is raised to int.MaxValue so large payloads are not rejected by the serializer's
/// default size limit.
/// </summary>
readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
/// <summary>
/// No proxy, no cookie store and no automatic redirects, so a 3xx response reaches the caller
/// unchanged. Requests time out after 12 seconds, and a response body over 12,000,000 bytes fails
/// instead of being buffered.
/// </summary>
readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy=false, UseCookies=false, AllowAutoRedirect=false }) { Timeout=TimeSpan.FromSeconds(12), MaxResponseContentBufferSize=12000000 };
readonly Dictionary<string,string> settings = new Dictionary<string,string>();
readonly List<Action> languageBindings = new List<Action>();
/// <summary>
/// translationEnglish holds the English source strings. translationRows maps a language code to an
/// ArrayList whose entries line up by index with translationEnglish, and T relies on that
/// alignment.
/// </summary>
ArrayList translationEnglish, translationLanguages; Dictionary<string,object> translationRows;
string currentLanguage = "en";
/// <summary>
/// The SortedDictionary keeps entries in ascending order of their long key.
/// </summary>
readonly SortedDictionary<long,Dictionary<string,object>> messages = new SortedDictionary<long,Dictionary<string,object>>();
Dictionary<string,object> me, peer;
string token = "", server = "", privateKey = "";
bool register, sending, closing;
int generation;
DispatcherTimer timer;
Dictionary<string,int> normalizedIndex;
bool cloudLiveActive;
ConnectionProfile defaultConnection;
/// <summary>
/// Each semaphore starts with one free slot out of one, so only one holder at a time gets past each
/// gate.
/// </summary>
readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1,1), outboxGate = new SemaphoreSlim(1,1);
readonly Dictionary<string,string> drafts = new Dictionary<string,string>();
readonly Dictionary<string,Dictionary<string,object>> replyDrafts = new Dictionary<string,Dictionary<string,object>>();
readonly Dictionary<string,Dictionary<string,object>> contacts = new Dictionary<string,Dictionary<string,object>>();
readonly Dictionary<string,List<Dictionary<string,object>>> history = new Dictionary<string,List<Dictionary<string,object>>>();
readonly List<Dictionary<string,object>> outbox = new List<Dictionary<string,object>>();
readonly HashSet<string> pinned = new HashSet<string>();
readonly Dictionary<string,ListBoxItem> chatItems = new Dictionary<string,ListBoxItem>();
readonly Dictionary<string,Content> decoded = new Dictionary<string,Content>();
readonly Dictionary<string,MessageView> views = new Dictionary<string,MessageView>();
readonly Dictionary<string,long> notifiedUnread = new Dictionary<string,long>();
readonly List<string> searchMatches = new List<string>();
readonly Dictionary<string,ImageSource> videoThumbCache = new Dictionary<string,ImageSource>();
CancellationTokenSource sessionStop; Task syncTask;
/// <summary>
/// Starts as an empty array rather than null, so the polling loop can read latestChats.Length
/// before any chat list has loaded.
/// </summary>
Dictionary<string,object>[] latestChats = new Dictionary<string,object>[0];
Dictionary<string,object> reply;
bool updatingChats, restoringDraft, dirtyLocal, sessionConnected, loadingConversation, localStateReady;
string lastPeer = "", localStatePath = "", activeSend = "";
long readThrough, lastReadSent;
int conversationVersion, searchIndex = -1, scrollIntent;
DateTime changedDraftAt = DateTime.UtcNow;
TextBlock emptyMessage;
Window notificationToast;
DispatcherTimer notificationToastTimer;
MediaPlayer notificationPlayer;
string notificationSoundPath = "";
bool notificationBaselineReady;
readonly Dictionary<string,int> chatTimers = new Dictionary<string,int>();
readonly HashSet<string> mediaFiles = new HashSet<string>();
readonly HashSet<Window> contentWindows = new HashSet<Window>();
readonly Dictionary<Window,long> contentDeadlines = new Dictionary<Window,long>();
Dictionary<string,object> pendingMedia;
bool openingOnce;
/// <summary>
/// The "as" cast returns null both when no element has that name and when the element is of a
/// different type.
/// </summary>
public T Get<T>(string name) where T:class { return Window.FindName(name) as T; }
/// <summary>
/// Builds the window and wires all of its events. Settings are read before the localization step
/// because that step reads the saved language, and every Get call depends on the XAML window loaded
/// just below. The profile folder defaults to an Illusion folder under local application data, and
/// CreateDirectory does nothing if the folder already exists.
/// </summary>
public Messenger(string profileDir=null){ ProfileDir = profileDir ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Illusion"); Directory.CreateDirectory(ProfileDir);
 // Unlike the icon below, this load has no null check, so the Main.xaml resource must be present.
 using(var s=typeof(Messenger).Assembly.GetManifestResourceStream("Main.xaml")) Window=(Window)System.Windows.Markup.XamlReader.Load(s);
 using(var s=typeof(Messenger).Assembly.GetManifestResourceStream("Illusion.ico")) if(s!=null) Window.Icon=BitmapFrame.Create(s);
 // A missing or unreadable settings file is ignored, leaving the settings empty so every Setting
 // call returns its fallback.
 try{ if(File.Exists(ConfigPath)) foreach(var x in json.Deserialize<Dictionary<string,string>>(File.ReadAllText(ConfigPath))) settings[x.Key]=x.Value;}catch{}
 // InitializeLocalization must run before CaptureLocalizedElements, ApplyWindowLanguage and any T
 // call, because they read the language and tables it sets.
 InitializeLocalization(); CaptureLocalizedElements(Window.Content as DependencyObject, false); ApplyWindowLanguage(); Get<TextBlock>("VersionLabel").Text=BuildInfo.Version; Get<Button>("AuthButton").Content=T("Sign in"); Get<Button>("SwitchAuthButton").Content=T("Create an account"); Get<Button>("TermsLink").Content=T("Terms"); Get<Button>("PrivacyLink").Content=T("Privacy"); InitializeConnection();
 Get<TextBox>("UsernameInput").Text=Setting("username",""); Get<CheckBox>("LanConsent").IsChecked=Setting("lan","false")=="true"; ApplyTheme(); DrawAura();
 Get<Canvas>("ChatWallpaper").SizeChanged += (s,e)=>DrawWallpaper();
 Get<Button>("SwitchAuthButton").Click += (s,e)=>ToggleAuth(); Get<Button>("AuthButton").Click += async(s,e)=>await Guard(AuthenticateAsync);
 Get<PasswordBox>("PasswordInput").KeyDown += async(s,e)=>{ if(e.Key==Key.Enter) await Guard(AuthenticateAsync); };
 Get<Button>("FindButton").Click += async(s,e)=>await Guard(SearchUsersAsync);
 Get<TextBox>("SearchInput").KeyDown += async(s,e)=>{ if(e.Key==Key.Enter) await Guard(SearchUsersAsync); };
 Get<ListBox>("ChatList").SelectionChanged += ChatList_SelectionChanged;
 Get<Button>("SavedButton").Click += async(s,e)=>await Guard(SelectSelf);
 Get<Button>("ChatsButton").Click += delegate{Get<TextBox>("SearchInput").Focus();};
 Get<Button>("SendButton").Click += async(s,e)=>await Send();
 // Plain Enter sends and is marked handled so no newline is inserted. Ctrl+Enter and Shift+Enter
 // pass through to the TextBox unchanged.
 Get<TextBox>("Composer").PreviewKeyDown += async(s,e)=>{ if(e.Key==Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control)==0 && (Keyboard.Modifiers & ModifierKeys.Shift)==0) {e.Handled=true; await Send();} };
 Get<Button>("OlderButton").Click += async (s,e)=>await Guard(LoadOlder);
 Get<Button>("VerifyButton").Click += delegate{ShowSafety();};
 Get<Button>("SettingsButton").Click += delegate{ShowSettings();};
 Get<Button>("ImportKeyButton").Click += async (s,e)=>await Guard(RestoreKeyWithPassword); Get<Button>("RecoverButton").Click+=delegate{ShowAccountRecovery();};
 Window.PreviewKeyDown += (s,e)=>{ if(e.Key==Key.K && Keyboard.Modifiers==ModifierKeys.Control) {Get<TextBox>("SearchInput").Focus();e.Handled=true;}};
 // The one-second timer is only created and wired here, not started.
 timer = new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)}; timer.Tick += async (s,e)=>await Guard(ReadTimerTick);
 InitializeExperience(); InitializePrivacy();
 InitializeConsent();
 // Setting closing ends the polling loop below, and incrementing generation is the signal other
 // async work can compare against.
 Window.Closed += delegate{StopExperience(); closing=true; generation++; timer.Stop(); http.Dispose();};
 // Polling loop that runs for the window's lifetime. It waits 650 ms per pass while no session is
 // connected or the window is inactive, and 700 ms while a key restore is outstanding.
 Window.ContentRendered += async (s,e)=>{ await RecoverPendingWebDelete();
  while(!closing) {
   if(!sessionConnected){ await PromptSessionIfNeeded(); if(!sessionConnected){ await Task.Delay(650); continue; } }
   if(!Window.IsActive){ await Task.Delay(650); continue; }
   // Once a token exists the username comes from the input box; before sign-in it comes from the
   // saved setting.
   string username=token.Length>0?Str(Get<TextBox>("UsernameInput").Text):Setting("username","");
   bool unlocked=token.Length>0 || Str(Get<PasswordBox>("PasswordInput").Password)!="";
   // The loop pauses here when the user is unlocked, no background sync is running and no key file
   // exists for this username.
   bool encryptionRecoveryRequired=unlocked && syncTask==null && !File.Exists(KeyPath(username));
   bool rememberedPasswordPending=username.Length>0 && Setting("remember.password","").Length>0;
   bool hasMutationIntent=token.Length>0 && HasMutationIntent();
   if(encryptionRecoveryRequired){ await Task.Delay(700); continue; }
   // After a 700 ms pause it tries the saved session. On success the loop continues at once;
   // otherwise it waits another 1800 ms before retrying.
   if(rememberedPasswordPending){ await Task.Delay(700); if(closing) return; bool signedIn=await ResumeSavedSessionAsync(); if(!closing && signedIn){ continue; } await Task.Delay(1800); continue; }
   // With a token, an unlocked session or pending mutation runs Refresh in the foreground.
   // Otherwise background sync is started, and the sessionStop null check keeps it from starting
   // twice.
   if(token.Length>0){ if(unlocked || hasMutationIntent) await Guard(Refresh).ConfigureAwait(true); else if(sessionStop==null){ sessionStop=new CancellationTokenSource(); StartBackgroundSync(sessionStop.Token); } }
   // Poll delay: 4500 ms when there are no chats and no open peer, 4000 ms while the conversation
   // has unseen messages, and 16000 ms otherwise.
   await Task.Delay(latestChats.Length==0 && peer==null ? 4500 : (ConversationHasUnseen() ? 4000 : 16000));
  } }; }
string ConfigPath{get{return System.IO.Path.Combine(ProfileDir,"settings.json");}} string Setting(string key,string fallback){string value;return settings.TryGetValue(key,out value)?value:fallback;}
void InitializeLocalization(){ using(var s=typeof(Messenger).Assembly.GetManifestResourceStream("translations.json")) if(s!=null){ using(var reader=new StreamReader(s)){ var data=json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()); translationEnglish=(ArrayList)data["english"]; translationLanguages=(ArrayList)data["languages"]; translationRows=(Dictionary<string,object>)data["rows"]; } }
 // A saved language with no row in the translation table falls back to "en".
 currentLanguage=Setting("language","en"); if(currentLanguage!="en"&&(translationRows==null||!translationRows.ContainsKey(currentLanguage))) currentLanguage="en"; }
/// <summary>
/// Returns the source unchanged for English or when no translation tables loaded.
/// </summary>
string T(string source){ if(translationEnglish==null||translationRows==null||currentLanguage=="en") return source;
 string text=source,prefix="",suffix="";
 // Leading marker glyphs are moved into prefix and reattached after translation, so "✓ Sign in" is
 // looked up as "Sign in".
 while(text.Length>0 && Array.IndexOf(new[]{'◇','↓','+','＋','●','○','⚪','◷','✓','•','↑','×','▧','▶','◈'},text[0])>=0){prefix+=text[0];text=text.Substring(1).TrimStart();}
 // A trailing ↗ is removed for the lookup and restored as two spaces followed by ↗.
 if(text.EndsWith("↗")){text=text.Substring(0,text.Length-1).TrimEnd();suffix="  ↗";}
 int index=translationEnglish.IndexOf(text);
 // Retries with whitespace collapsed, so "Create  an\naccount" is looked up as "Create an
 // account".
 if(index<0){text=System.Text.RegularExpressions.Regex.Replace(text,@"\s+"," ").Trim();index=translationEnglish.IndexOf(text);}
 if(index<0) index=NormalizedIndex(text);
 if(index<0) return source;
 // Returns the untranslated source when the language row is missing or shorter than the matched
 // index.
 var values=translationRows[currentLanguage] as ArrayList; return values==null||index>=values.Count?source:prefix+Convert.ToString(values[index])+suffix; }
}
}
