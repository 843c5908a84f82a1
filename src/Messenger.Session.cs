using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Illusion {
 public class ApiException:Exception{public readonly int Status;public ApiException(int status,string message):base(message){Status=status;}}
 public partial class Messenger {
  sealed class ConnectionProfile{public string Server,Invite;}
  bool sessionPrompted;
  // A saved session is resumed once per run; after that the sign-in form takes over.
  async Task PromptSessionIfNeeded(){if(sessionPrompted||me!=null)return;sessionPrompted=true;await LaunchSessionAsync();}
  async Task<bool> ResumeSavedSessionAsync(){await LaunchSessionAsync();return me!=null;}
  void StartBackgroundSync(CancellationToken cancellation){syncTask=RunSession(cancellation,generation);}
  void StartExperience(){StopExperience();sessionStop=new CancellationTokenSource();StartBackgroundSync(sessionStop.Token);}
  void StopExperience(){if(sessionStop!=null){sessionStop.Cancel();sessionStop=null;}syncTask=null;}
  static void ObserveCloudHeartbeat(Task heartbeat){heartbeat.ContinueWith(t=>t.Exception,TaskContinuationOptions.OnlyOnFaulted|TaskContinuationOptions.ExecuteSynchronously);}
  bool HasMutationIntent(){return outbox.Count>0||dirtyLocal;}
  bool ConversationHasUnseen(){return peer!=null&&Get<Button>("NewMessagesButton").Visibility==Visibility.Visible;}
  static string Str(string value){return (value??"").Trim();}
  string GetAuth(string name){object box=Window.FindName(name);return box is PasswordBox?((PasswordBox)box).Password:((TextBox)box).Text.Trim();}
  // Plaintext playback copies whose deletion a previous run could not finish are removed at start.
  async Task RecoverPendingWebDelete(){string dir=Path.Combine(ProfileDir,"playback");if(Directory.Exists(dir))await Task.Run(()=>{foreach(string file in Directory.GetFiles(dir))try{File.Delete(file);}catch{}});}
  /// <summary>
  /// Ends the session on this device only: sync stops, the generation moves on so pending work is
  /// dropped, the account's state is saved to its own file and then cleared from memory and screen,
  /// and the saved token and account are removed.
  /// </summary>
  void SignOutLocal(){
   try{SaveLocalState();}catch{}
   StopExperience();timer.Stop();generation++;ClosePrivateContent();CloseNotificationToast();
   token="";me=null;peer=null;privateKey="";reply=null;pendingMedia=null;lastPeer="";localStatePath="";localStateReady=dirtyLocal=sessionConnected=cloudLiveActive=notificationBaselineReady=false;readThrough=lastReadSent=0;
   foreach(IDictionary d in new IDictionary[]{messages,drafts,replyDrafts,contacts,history,chatItems,decoded,views,notifiedUnread,chatTimers,videoThumbCache})d.Clear();outbox.Clear();searchMatches.Clear();latestChats=new Dictionary<string,object>[0];
   settings.Remove("token");settings.Remove("account");SaveSettings();
   updatingChats=true;Get<ListBox>("ChatList").Items.Clear();updatingChats=false;var list=Get<StackPanel>("MessageList");while(list.Children.Count>1)list.Children.RemoveAt(1);emptyMessage=null;
   restoringDraft=true;Get<TextBox>("Composer").Clear();restoringDraft=false;Get<TextBox>("SearchInput").Clear();CloseSearch();UpdateReply();UpdateAttachment();ShowArea("");ShowNotice("");
   foreach(string name in new[]{"ChatTitle","ChatSubtitle","IdentityLabel","Avatar"})Get<TextBlock>(name).Text="";var shell=Get<TextBlock>("Avatar").Parent as Border;if(shell!=null)shell.Background=null;
   Get<Button>("VerifyButton").Visibility=Get<Button>("NewMessagesButton").Visibility=Visibility.Collapsed;Get<Border>("AuthOverlay").Visibility=Visibility.Visible;
  }
  void InitializeConnection(){defaultConnection=new ConnectionProfile{Server=Setting("server",Get<TextBox>("ServerInput").Text)};Get<TextBox>("ServerInput").Text=defaultConnection.Server;Get<Button>("ImportConnectionButton").Click+=ImportClick;}
  /// <summary>
  /// An invitation is a small JSON file {"server": "...", "invite": "..."}. The address is checked
  /// like a typed one and kept in settings; the invitation code, when present, fills the
  /// registration field.
  /// </summary>
  Task ImportConnection(){
   var picker=new OpenFileDialog{Filter="Connection invitation|*.json|All files|*.*"};if(picker.ShowDialog(Window)!=true)return Task.CompletedTask;
   if(new FileInfo(picker.FileName).Length>20000)throw new Exception("Invalid connection invitation.");
   var data=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(picker.FileName));var profile=new ConnectionProfile{Server=Str(data,"server"),Invite=Str(data,"invite")};
   Get<TextBox>("ServerInput").Text=profile.Server;SetServer();if(profile.Invite!="")Get<PasswordBox>("InviteInput").Password=profile.Invite;
   defaultConnection=profile;settings["server"]=server;SaveSettings();Get<TextBlock>("AuthError").Text=T("Connection imported.");return Task.CompletedTask;
  }
  /// <summary>
  /// Rebuilds the chat list from the server's chats, keeps the open chat selected and applies the
  /// search filter. A chat whose unread count grew since the last rebuild raises a notification;
  /// until the session has connected once, counts are only recorded.
  /// </summary>
  void UpdateChats(Dictionary<string,object>[] chats){
   if(me==null)return;ListBox list=Get<ListBox>("ChatList");bool notify=notificationBaselineReady;updatingChats=true;
   try{list.Items.Clear();chatItems.Clear();
    foreach(var chat in chats){string id=(string)chat["id"];Content last=null;if(chat.ContainsKey("lastMessage")&&chat["lastMessage"]!=null)decoded.TryGetValue(ContentKey((Dictionary<string,object>)chat["lastMessage"]),out last);long unread=Convert.ToInt64(Str(chat,"unread","0")),seen;
     var row=new StackPanel();row.Children.Add(new TextBlock{Text=id==(string)me["id"]?T("Saved messages"):Str(chat,"displayName"),FontWeight=FontWeights.SemiBold,Foreground=Brushes.White});
     row.Children.Add(new TextBlock{Text=(unread>0?"● "+unread+"  ":"")+(last==null?"@"+Str(chat,"username"):last.Text.Length>0?last.Text.Replace('\n',' '):T("Encrypted attachment")),Foreground=Brush("#8CA5D6"),TextTrimming=TextTrimming.CharacterEllipsis});
     var item=new ListBoxItem{Content=row,Tag=chat,Padding=new Thickness(10,7,10,7)};list.Items.Add(item);chatItems[id]=item;if(peer!=null&&id==(string)peer["id"])list.SelectedItem=item;
     if(notify&&unread>(notifiedUnread.TryGetValue(id,out seen)?seen:0))NotifyIncoming(chat,unread);notifiedUnread[id]=unread;}
    notificationBaselineReady=notificationBaselineReady||sessionConnected;FilterChats();}
   finally{updatingChats=false;}
  }
  void FilterChats(){string query=Get<TextBox>("SearchInput").Text.Trim().TrimStart('@');foreach(ListBoxItem item in chatItems.Values){var chat=(Dictionary<string,object>)item.Tag;item.Visibility=query==""||Str(chat,"username").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0||Str(chat,"displayName").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0?Visibility.Visible:Visibility.Collapsed;}}
  // Older history loads only while the server reported more and no older load is running.
  async Task LoadHistory(bool initial,bool older){var button=Get<Button>("OlderButton");if(!older)await FetchConversation(initial);else if(button.IsEnabled&&button.Visibility==Visibility.Visible)await LoadOlder();}
  void ShowArea(string area){bool chat=area=="chat"&&peer!=null;Get<StackPanel>("EmptyState").Visibility=chat?Visibility.Collapsed:Visibility.Visible;Get<ScrollViewer>("MessageScroll").Visibility=Get<Border>("ComposerPanel").Visibility=chat?Visibility.Visible:Visibility.Collapsed;}
  void UpdateNewMessageJump(){if(AtBottom())Get<Button>("NewMessagesButton").Visibility=Visibility.Collapsed;}
  bool AtBottom(){var scroll=Get<ScrollViewer>("MessageScroll");return scroll.VerticalOffset>=scroll.ScrollableHeight-40;}
  void MarkActive(){CloseNotificationToast();}
  Task MarkWindow(){return Guard(MarkVisibleRead);}
  // Keeps the newest 300 messages in memory and in the saved history while the view is at the
  // bottom; rows loaded by scrolling up stay until then.
  void TrimConversation(bool older){if(older||messages.Count<=300||!AtBottom())return;foreach(long id in messages.Keys.Take(messages.Count-300).ToArray())messages.Remove(id);Get<Button>("OlderButton").Visibility=Visibility.Visible;}
  /// <summary>
  /// The requested colour when it stands out enough from the background, otherwise near-black or
  /// white, whichever suits the background. An unreadable colour counts as not standing out.
  /// </summary>
  static Brush Readable(string color,string background){Func<string,Color?> parse=x=>{try{return (Color)ColorConverter.ConvertFromString(x);}catch{return null;}};Func<Color,double> light=c=>(0.299*c.R+0.587*c.G+0.114*c.B)/255;Color back=parse(background)??Colors.Black;Color? text=parse(color);return new SolidColorBrush(text.HasValue&&Math.Abs(light(text.Value)-light(back))>=0.25?text.Value:light(back)>0.55?Color.FromRgb(17,17,17):Colors.White);}
  /// <summary>
  /// Decrypts one stored message into its content (the JSON that Send seals). A view-once message
  /// is only decrypted when opened; a row without an envelope is a placeholder. Any failure gives
  /// invalid content whose text is the reason, so one bad row never stops the others.
  /// </summary>
  Content Decode(Dictionary<string,object> m,string myId,string key,string senderPublic,bool open){
   if(Once(m)&&!open)return new Content{Text="View-once message"};if(!m.ContainsKey("envelope")||m["envelope"]==null)return new Content{Text="Encrypted attachment"};
   try{var data=json.Deserialize<Dictionary<string,object>>(Crypto.Decrypt(m,myId,key,senderPublic));if(Str(data,"format")!="illusion.message.v2")throw new Exception("Unsupported message format.");
    object reply,media;data.TryGetValue("reply",out reply);data.TryGetValue("media",out media);
    return new Content{Text=Str(data,"text"),Reply=reply as Dictionary<string,object>,Media=media==null?null:AttachMediaData(SealedMediaMeta(media as Dictionary<string,object>),m.ContainsKey("media")?m["media"] as Dictionary<string,object>:null),Deadline=m.ContainsKey("expiresAt")?Convert.ToInt64(m["expiresAt"]):0};}
   catch(Exception e){return new Content{Text=e.Message,Valid=false};}
  }
  /// <summary>
  /// One file per account under the profile folder, protected for this Windows user and replaced
  /// atomically: drafts, reply drafts, history, outbox, the last open chat, chat timers and the chat list.
  /// </summary>
  void SaveLocalState(){if(!localStateReady||me==null)return;AtomicWrite(localStatePath,Crypto.Protect(json.Serialize(new Dictionary<string,object>{{"drafts",drafts},{"replyDrafts",replyDrafts},{"history",history},{"outbox",outbox},{"lastPeer",lastPeer},{"timers",chatTimers},{"chats",latestChats}})));dirtyLocal=false;}
  void LoadLocalState(){
   localStatePath=Path.Combine(ProfileDir,"state-"+Crypto.Fingerprint(server+"/"+(string)me["id"])+".dat");foreach(IDictionary d in new IDictionary[]{drafts,replyDrafts,history,chatTimers,contacts})d.Clear();outbox.Clear();lastPeer="";latestChats=new Dictionary<string,object>[0];
   // An unreadable file (damaged, or protected for another Windows user) starts the account empty.
   try{if(File.Exists(localStatePath)){var s=json.Deserialize<Dictionary<string,object>>(Crypto.Unprotect(File.ReadAllText(localStatePath)));
    foreach(var x in (Dictionary<string,object>)s["drafts"])drafts[x.Key]=(string)x.Value;foreach(var x in (Dictionary<string,object>)s["replyDrafts"])replyDrafts[x.Key]=(Dictionary<string,object>)x.Value;
    foreach(var x in (Dictionary<string,object>)s["history"])history[x.Key]=((ArrayList)x.Value).Cast<Dictionary<string,object>>().ToList();foreach(var x in (Dictionary<string,object>)s["timers"])chatTimers[x.Key]=Convert.ToInt32(x.Value);
    outbox.AddRange(((ArrayList)s["outbox"]).Cast<Dictionary<string,object>>());lastPeer=Str(s,"lastPeer");
    // The chats the relay last listed, so the list and the last chat come back while offline.
    latestChats=((ArrayList)s["chats"]).Cast<Dictionary<string,object>>().ToArray();foreach(var chat in latestChats)contacts[(string)chat["id"]]=chat;}}catch{}
   localStateReady=true;dirtyLocal=false;UpdateChats(latestChats);
  }
  // A view-once message opens through the server once; anything else shows its decoded content.
  void ShowMedia(Dictionary<string,object> message,Dictionary<string,object> media,Dictionary<string,object> user){if(Once(message)){Guard(()=>OpenOnceAsync(message));return;}Content content;if(!decoded.TryGetValue(ContentKey(message),out content))throw new Exception("This attachment is not available.");ShowMessageContent(message,content,user,false);}
  // The decrypted video goes to a temporary playback file that the caller reads back and deletes.
  async Task<string> DecryptForPlayback(byte[] bytes){if(bytes==null||bytes.Length<12||Encoding.ASCII.GetString(bytes,4,4)!="ftyp")return null;string dir=Path.Combine(ProfileDir,"playback");Directory.CreateDirectory(dir);string path=Path.Combine(dir,"illusion-"+Guid.NewGuid().ToString("N")+".mp4");await Task.Run(()=>File.WriteAllBytes(path,bytes));return path;}
  sealed class ReportState{
   public Dictionary<string,object> target,message;public Messenger owner;public ComboBox reason;public TextBox note;public CheckBox share;public TextBlock status;public Button send;public Window dialog;public int gen;
   public async void Submit(object s,RoutedEventArgs e){
    send.IsEnabled=false;
    try{
     // A session change since the form opened closes it without sending.
     if(gen!=owner.generation||owner.me==null){dialog.Close();return;}
     // The wire values follow the order of the reason list in ReportDialog. A view-once row that was
     // never opened has no envelope, so it goes without evidence.
     var body=new Dictionary<string,object>{{"targetId",target["id"]},{"reason",new[]{"spam","harassment","threats","sexual-content","other"}[reason.SelectedIndex]},{"note",note.Text}};
     if(message!=null){body["messageId"]=message["id"];if(share!=null&&share.IsChecked==true&&message.ContainsKey("envelope"))body["evidence"]=new{envelope=message["envelope"],material=Crypto.ReportMaterial(message,(string)owner.me["id"],owner.privateKey)};}
     var result=await owner.Api("POST","/v1/reports",body,true);status.Text=owner.T("Report #1 submitted for host review.").Replace("#1","#"+result["reportId"]);send.Content=owner.T("Submitted");}
    catch(Exception ex){status.Text=ex.Message;send.IsEnabled=true;}
   }
  }
 }
}
