/*
 * Renders and maintains one chat's transcript: outgoing messages are encrypted into the outbox and
 * retried, then each pass reconciles the cached bubbles in views (keyed by server id, or "q:" plus
 * clientId while queued) against the server messages and the queued ones, in the visible order.
 * Text of a message shows only once decoded holds its content. Media previews may render a video's
 * first frame in the background and then force a rebuild. Search highlights, the emoji picker and
 * the privacy cleanup of playback files, content windows and timers work on the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Web.Script.Serialization;
using System.Threading.Tasks;

namespace Illusion {
 public partial class Messenger {
 /// <summary>
 /// Encrypts the composer text and any attachment, adds it to the outbox, redraws, sends, and keeps
 /// retrying until the entry leaves the outbox.
 /// </summary>
 async Task QueueMessage()
 {
  if(me==null||peer==null)return;
  var text=Get<TextBox>("Composer").Text.Trim();
  // Empty text is allowed only with an attachment, and text over 4000 characters after trimming is
  // dropped silently with the composer left as it is.
  if((text.Length==0&&pendingMedia==null)||text.Length>4000)return;
  // ToDictionary makes a new dictionary, so the queued entry keeps its own key set after
  // pendingMedia is cleared below.
  Dictionary<string,object> media=pendingMedia==null?null:pendingMedia.ToDictionary(x=>x.Key,x=>x.Value);
  // The 32-hex-digit id is bound into the envelope and later matches the server copy to its outbox
  // entry in UpdateMessageViews.
  string clientId=Guid.NewGuid().ToString("N");
  // The view-once flag is read into both the envelope policy and the outbox entry, while the
  // policy's ttlSeconds is always 0 here.
  outbox.Add(new Dictionary<string,object>{{"clientId",clientId},{"senderId",me["id"]},{"recipientId",peer["id"]},{"envelope",Crypto.Encrypt(json.Serialize(new Dictionary<string,object>{{"format","illusion.message.v2"},{"text",text},{"reply",reply}}),me["id"].ToString(),peer["id"].ToString(),clientId,privateKey,peer["publicKey"].ToString(),new Dictionary<string,object>{{"viewOnce",Get<CheckBox>("ViewOnceCheck").IsChecked==true},{"ttlSeconds",0}})},{"createdAt",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},{"media",media},{"replyTo",reply==null?null:reply.ToDictionary(x=>x.Key,x=>x.Value)},{"viewOnce",Get<CheckBox>("ViewOnceCheck").IsChecked==true}});
  // ResetPrivacy empties chatTimers, so the counter set after sending starts from 1 unless another
  // send ran during the await. Each retry loop keeps the counter value as its token and stops once
  // the current peer's entry is missing or different, or the message has left the outbox. The
  // delay is at least 5 seconds: a setting of "3" waits 5 and "20" waits 20. A non-numeric setting
  // makes int.Parse throw out of this task, and "0" turns retrying off.
  ResetPrivacy();conversationVersion++;Get<TextBox>("Composer").Clear();scrollIntent++;UpdateMessageViews(true,false);await FlushOutbox();if(peer!=null&&Setting("resendSeconds","20")!="0"){chatTimers[peer["id"].ToString()]=(chatTimers.ContainsKey(peer["id"].ToString())?chatTimers[peer["id"].ToString()]:0)+1;var token=chatTimers[peer["id"].ToString()];int delay=Math.Max(5,int.Parse(Setting("resendSeconds","20")));while(outbox.Any(m=>m["clientId"].ToString()==clientId)){await Task.Delay(TimeSpan.FromSeconds(delay));if(!chatTimers.ContainsKey(peer["id"].ToString())||chatTimers[peer["id"].ToString()]!=token||!outbox.Any(m=>m["clientId"].ToString()==clientId))break;await FlushOutbox();}
  // Dropping the other peers' counters makes their pending loops stop at their next wake.
  foreach(var old in chatTimers.Keys.Where(k=>k!=peer["id"].ToString()).ToArray())chatTimers.Remove(old);}
 }
 /// <summary>
 /// Queued messages have no server id, so the reply refers to id 0. The quoted text keeps at most
 /// 160 characters: a 200-character message is cut to its first 160.
 /// </summary>
 void BeginReply(Dictionary<string,object> message,Content content)
 {string name=message["senderId"].ToString()==me["id"].ToString()?me["displayName"].ToString():peer["displayName"].ToString();reply=new Dictionary<string,object>{{"id",message.ContainsKey("id")?message["id"]:0},{"name",name},{"text",content.Text.Length>160?content.Text.Substring(0,160):content.Text}};UpdateReply();CaptureDraft();dirtyLocal=true;Get<TextBox>("Composer").Focus();}
 void UpdateReply(){Get<Border>("ReplyBar").Visibility=reply==null?Visibility.Collapsed:Visibility.Visible;Get<TextBlock>("ReplyText").Text=reply==null?"":"Replying to "+reply["name"]+": "+reply["text"];}
 /// <summary>
 /// With force, every cached view is dropped and all list children after the first are removed. The
 /// first child is never touched, which is why bubbles are placed from index 1. Outbox entries for
 /// this peer show only until a server message with the same clientId arrives. Removed or expired
 /// messages are left out.
 /// </summary>
 void UpdateMessageViews(bool bottom,bool force=false,bool manageScroll=true)
 {if(me==null||peer==null)return;var list=Get<StackPanel>("MessageList");if(force){views.Clear();while(list.Children.Count>1)list.Children.RemoveAt(1);emptyMessage=null;}var scroll=Get<ScrollViewer>("MessageScroll");double previousOffset=scroll.VerticalOffset;int intent=++scrollIntent;int version=conversationVersion;var visible=messages.Values.Concat(outbox.Where(m=>m["recipientId"].ToString()==peer["id"].ToString()&&!messages.Values.Any(s=>s["clientId"].ToString()==m["clientId"].ToString()))).Where(m=>!Removed(m)).ToArray();if(emptyMessage!=null){list.Children.Remove(emptyMessage);emptyMessage=null;}
 // wanted collects the keys kept in this pass, and any view not in it is removed at the end.
 var wanted=new HashSet<string>();DateTime? currentDate=null;int index=1;
 // A message whose content isn't in decoded is skipped, so its existing bubble is removed too.
 // When a queued message gets its server id, its "q:" view moves to the new key and is reused
 // rather than rebuilt.
 foreach(var message in visible)
 {string clientId=message["clientId"].ToString();string id=message.ContainsKey("id")?Convert.ToString(message["id"]):"q:"+clientId;bool mine=message["senderId"].ToString()==me["id"].ToString();bool queued=!message.ContainsKey("id");Content content;if(!decoded.TryGetValue(ContentKey(message),out content))continue;wanted.Add(id);MessageView view;if(!views.TryGetValue(id,out view)&&!queued&&views.TryGetValue("q:"+clientId,out view)){views.Remove("q:"+clientId);views[id]=view;}var stamp=DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(message["createdAt"])).LocalDateTime;if(view==null)
 {view=new MessageView{Root=new StackPanel(),Date=new TextBlock{HorizontalAlignment=HorizontalAlignment.Center,Foreground=Brush("#637898"),FontSize=11,Margin=new Thickness(0,12,0,18)},Content=content};view.Root.Children.Add(view.Date);var inner=new StackPanel();if(content.Reply!=null)inner.Children.Add(new Border{BorderBrush=Brush("#9ABCF2"),BorderThickness=new Thickness(2,0,0,0),Padding=new Thickness(9,2,0,2),Margin=new Thickness(0,0,0,8),Child=new TextBlock{Text=Convert.ToString(content.Reply["name"])+"\n"+Convert.ToString(content.Reply["text"]),Foreground=Brush("#D0E0FC"),FontSize=11,TextWrapping=TextWrapping.Wrap,MaxHeight=58}});bool once=Once(message);Dictionary<string,object> capturedUser=peer;inner.Children.Add(new TextBlock{Text=content.Text,TextWrapping=TextWrapping.Wrap,FontFamily=new FontFamily(Setting("chatFont","Segoe UI")),FontSize=int.Parse(Setting("font","14")),Foreground=content.Valid?Readable(Setting("textColor","#F1F5FF"),mine?Setting("bubbleColor",Setting("accent","#467AFF")):"#192334"):Brush("#FF9DA7")});if(once&&!mine&&!queued){var openOnce=new Button{Content=T("Open once"),Margin=new Thickness(0,8,0,0)};openOnce.Click+=delegate{try{ShowMedia(message,content.Media,capturedUser);}catch(Exception ex){ShowNotice(ex.Message,true);}};inner.Children.Add(openOnce);}if(content.Media!=null&&!once){inner.Children.Add(BuildMediaPreview(message,content,capturedUser));}
 // The corner on the sender's side, bottom right for own messages and bottom left for the peer's,
 // gets radius 4 for the bubble's tail.
 view.Time=new TextBlock{FontSize=10,Foreground=Readable("#B3C5E1",mine?Setting("bubbleColor",Setting("accent","#467AFF")):"#192334"),HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,7,0,0)};inner.Children.Add(view.Time);view.Bubble=new Border{Background=mine?Brush(Setting("bubbleColor",Setting("accent","#467AFF"))):Brush("#192334"),CornerRadius=new CornerRadius(14,14,mine?4:14,mine?14:4),Padding=new Thickness(15,11,15,9),Margin=new Thickness(0,0,0,Setting("compact","false")=="true"?6:13),MaxWidth=480,HorizontalAlignment=mine?HorizontalAlignment.Right:HorizontalAlignment.Left,Child=inner,BorderThickness=new Thickness(1),BorderBrush=Brushes.Transparent};
 // The handlers capture this view's objects, and Reply reads view.Message, which is refreshed
 // every pass. For view-once messages the copy item is cleared and no reply is offered. Stop
 // retrying removes the entry from the outbox under its lock, redraws without forcing, then
 // refreshes.
 var menu=new ContextMenu();var copy=new MenuItem{Header=T("Copy message")};copy.Click+=delegate{Clipboard.SetText(content.Text);ShowNotice("Copied");};menu.Items.Add(copy);if(once)menu.Items.Clear();if(content.Valid&&!once){var reply=new MenuItem{Header=T("Reply")};reply.Click+=delegate{BeginReply(view.Message,content);};menu.Items.Add(reply);}if(!queued&&!mine){var report=new MenuItem{Header=T("Report message")};report.Click+=delegate{MessageBox.Show(T("Delete this conversation from your history? This removes both participants' copies.")+"\n\n"+T("Only report a conversation if it involves you."),"Illusion");ReportDialog(capturedUser,message,content);};menu.Items.Add(report);}if(queued){var discard=new MenuItem{Header=T("Stop retrying this message"),ToolTip=T("Stops future attempts; it does not remove a message already delivered.")};discard.Click+=async delegate{var queue=outbox;if(queue==null)return;lock(queue)if(queue.Any(m=>m["clientId"].ToString()==message["clientId"].ToString()))queue.Remove(message);conversationVersion++;if(Get<StackPanel>("MessageList")==null)return;UpdateMessageViews(false,false);await Refresh();};menu.Items.Add(discard);}
 // A new bubble fades in over 150 ms, except in forced rebuilds, with the motion setting off, or
 // when Windows client-area animation is disabled.
 view.Bubble.ContextMenu=menu;view.Root.Children.Add(view.Bubble);views[id]=view;if(!force&&Setting("motion","true")=="true"&&SystemParameters.ClientAreaAnimation)view.Bubble.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(150)));}
 // Once a message has a server id, its "Stop retrying" item is removed by matching the translated
 // header. A date line shows only on the first message of each calendar day in visible order. Own
 // messages to someone else read "Read" when their id is at most readThrough, so with readThrough
 // 42, id 40 shows Read and id 43 shows Sent. A bubble not at slot index is moved there, which
 // keeps the list in visible order.
 view.Message=message;if(!queued)foreach(MenuItem stale in view.Bubble.ContextMenu.Items.Cast<MenuItem>().Where(i=>Convert.ToString(i.Header)==T("Stop retrying this message")).ToArray())view.Bubble.ContextMenu.Items.Remove(stale);view.Date.Text=stamp.Date==DateTime.Today?T("Today"):stamp.ToString("dddd, MMMM d");view.Date.Visibility=!currentDate.HasValue||currentDate.Value!=stamp.Date?Visibility.Visible:Visibility.Collapsed;currentDate=stamp.Date;view.Time.Text=stamp.ToString("HH:mm")+(queued?"  ◷ "+T("Queued"):!content.Valid?"  !":(mine&&peer["id"].ToString()!=me["id"].ToString()?(Convert.ToInt64(message["id"])<=readThrough?"  ✓✓ "+T("Read"):"  ✓ "+T("Sent")):"  ◇"));int desired=list.Children.IndexOf(view.Root);if(desired!=index){if(desired>=0)list.Children.RemoveAt(desired);list.Children.Insert(index,view.Root);}index++;}
 // Views left out of this pass are taken off the list and out of the cache.
 foreach(string key in views.Keys.Where(k=>!wanted.Contains(k)).ToArray()){list.Children.Remove(views[key].Root);views.Remove(key);}
 // The placeholder is appended after the fixed first child and removed at the start of the next
 // pass.
 if(visible.Length==0){emptyMessage=new TextBlock{Text="This is the beginning of your conversation. Say hello.",Foreground=Brush("#7C8DAA"),TextWrapping=TextWrapping.Wrap,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,35,0,0)};list.Children.Add(emptyMessage);}
 // Fresh bubbles start with a transparent border, so search runs again to highlight matches among
 // them.
 SearchMessages(false);
 // Deferred to Background priority so the new children are laid out first. A later update raises
 // scrollIntent, so this scroll is skipped. When not scrolling to the bottom, it restores the
 // offset taken before the rebuild.
 if(manageScroll)Window.Dispatcher.BeginInvoke(new Action(()=>{ if(scrollIntent!=intent)return;if(bottom){scroll.ScrollToBottom();return;}scroll.ScrollToVerticalOffset(previousOffset);}),DispatcherPriority.Background);
 }
 /// <summary>
 /// UniformToFill within 240 by 200 crops the photo rather than letterboxing it.
 /// </summary>
 Image ScalePreview(BitmapSource source)
 {var image=new Image{Source=source,MaxWidth=240,MaxHeight=200,Stretch=Stretch.UniformToFill,Cursor=Cursors.Hand,Margin=new Thickness(0,8,0,0)};ToolTipService.SetToolTip(image,T("Open photo"));return image;}
 /// <summary>
 /// Audio and file attachments get an icon row, a photo that decodes gets a thumbnail, and anything
 /// else gets a cached or rendered video frame with a play badge. Every kind opens ShowMedia on
 /// click and shows errors as a notice.
 /// </summary>
 Border BuildMediaPreview(Dictionary<string,object> message,Content content,Dictionary<string,object> user)
 {var border=new Border{Margin=new Thickness(0,8,0,0),Cursor=Cursors.Hand,CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),BorderBrush=Brush("#31466A"),ClipToBounds=true};var grid=new Grid();
 string kind=MediaType(content.Media);
 if(kind=="audio"||kind=="file"){var row=new StackPanel{Orientation=Orientation.Horizontal};row.Children.Add(new TextBlock{Text=kind=="audio"?"♪":"📄",FontSize=20,Foreground=Brush("#8CB3FF"),Margin=new Thickness(0,0,10,0),VerticalAlignment=VerticalAlignment.Center});row.Children.Add(new TextBlock{Text=kind=="audio"?T("Play"):T("Attachment"),FontSize=13,Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Center});border.Padding=new Thickness(12,10,12,10);border.Child=row;border.MouseLeftButtonUp+=delegate{try{ShowMedia(message,content.Media,user);}catch(Exception ex){ShowNotice(ex.Message,true);}};return border;}
 // A photo that fails to decode leaves preview null and falls through to the video branch below.
 BitmapSource preview=null;try{if(kind=="photo")preview=ImageFromBytes(MediaPlain(content.Media));}catch{}
 // The cache key has the same form as the view keys, so a frame rendered while the message was
 // queued is not found after it gets a server id.
 if(preview!=null)grid.Children.Add(ScalePreview(preview));else{var key=message.ContainsKey("id")?Convert.ToString(message["id"]):"q:"+Convert.ToString(message["clientId"]);ImageSource cachedFrame;videoThumbCache.TryGetValue(key,out cachedFrame);if(cachedFrame!=null)grid.Children.Add(new Image{Source=cachedFrame,MaxWidth=240,MaxHeight=200,Stretch=Stretch.UniformToFill});else{
 // The frame is dropped if generation changed while rendering. Otherwise it is cached and a forced
 // rebuild without scrolling recreates the bubble from the cache. The badge ignores hit-testing so
 // clicks reach the border.
 grid.Children.Add(new TextBlock{Text="▶",FontSize=22,Foreground=Brush("#8CB3FF"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Width=120,Height=80});byte[] bytes=MediaPlain(content.Media);long gen=generation;Task.Run(async ()=>{var frame=await RenderVideoFirstFrame(bytes);if(frame==null||gen!=generation)return;Window.Dispatcher.Invoke(()=>{videoThumbCache[key]=frame;UpdateMessageViews(false,true,false);});}).ContinueWith(_=>{},TaskContinuationOptions.OnlyOnFaulted);}var playCore=new TextBlock{Text="▶",FontSize=16,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false};var playbackBadge=new Border{Width=36,Height=36,CornerRadius=new CornerRadius(18),Background=Brush("#99000000"),Child=playCore,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false};grid.Children.Add(playbackBadge);}
 border.Child=grid;border.MouseLeftButtonUp+=delegate{try{ShowMedia(message,content.Media,user);}catch(Exception ex){ShowNotice(ex.Message,true);}};return border;
 }
 /// <summary>
 /// Decrypts the video to a temporary file, draws its first frame, and deletes the file on every
 /// path. Returns null on any failure.
 /// </summary>
 async Task<ImageSource> RenderVideoFirstFrame(byte[] bytes)
 {
  string path=await DecryptForPlayback(bytes);
  if(path==null)return null;
  // Tracking the path lets ClosePrivateContent delete it too if the window closes mid-render.
  mediaFiles.Add(path);
  try
  {
  // The MediaPlayer is built on the dispatcher thread. InvokeAsync with an async lambda yields a
  // task of a task, which Unwrap flattens.
  return await Window.Dispatcher.InvokeAsync(async ()=>{var player=new MediaPlayer{IsMuted=true,ScrubbingEnabled=true};var opened=new TaskCompletionSource<bool>();player.MediaOpened+=delegate{opened.TrySetResult(true);};player.MediaFailed+=delegate{opened.TrySetResult(false);};player.Open(new Uri(path));player.Pause();
  // Width is capped at 480 and height follows the aspect ratio: 1920×1080 gives 480×270, and
  // Math.Max keeps height at least 1. The frozen bitmap is immutable, and the player is closed
  // whatever happens.
  try{if(!await opened.Task||player.NaturalVideoWidth<=0||player.NaturalVideoHeight<=0)return (ImageSource)null;player.Position=TimeSpan.Zero;await Task.Delay(280);int width=Math.Min(480,player.NaturalVideoWidth);int height=Math.Max(1,player.NaturalVideoHeight*width/player.NaturalVideoWidth);var visual=new DrawingVisual();using(var context=visual.RenderOpen())context.DrawVideo(player,new Rect(0,0,width,height));var frame=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);frame.Render(visual);frame.Freeze();return (ImageSource)frame;}finally{player.Close();}}).Task.Unwrap();
  }
  catch
  { return null; }
  finally
  {
   // Deletion failures are ignored, and the path stays in mediaFiles for a later attempt.
   try{File.Delete(path);}catch{}
  }
 }
 void OpenSearch(){if(peer==null)return;Get<Border>("ChatSearchBar").Visibility=Visibility.Visible;Get<TextBox>("ChatSearchInput").Focus();SearchMessages(false);}
 void CloseSearch(){Get<Border>("ChatSearchBar").Visibility=Visibility.Collapsed;Get<TextBox>("ChatSearchInput").Clear();}
 /// <summary>
 /// Matching is a case-insensitive substring test over every cached view, queued ones included.
 /// searchIndex is clamped to the new match count: index 4 with 2 matches becomes 1, and with none
 /// it becomes -1. The label then reads like "2 / 5".
 /// </summary>
 void SearchMessages(bool jump)
 {string query=Get<TextBox>("ChatSearchInput").Text.Trim();searchMatches.Clear();foreach(var item in views){bool hit=query!=""&&item.Value.Content.Text.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0;item.Value.Bubble.BorderBrush=hit?Brush("#D5BD73"):Brushes.Transparent;if(hit)searchMatches.Add(item.Key);}if(searchIndex>=searchMatches.Count)searchIndex=searchMatches.Count-1;if(searchIndex<0&&searchMatches.Count>0)searchIndex=0;Get<TextBlock>("SearchCount").Text=query==""?"Loaded history":(searchMatches.Count==0?"No matches":(searchIndex+1)+" / "+searchMatches.Count);if(jump&&searchIndex>=0)views[searchMatches[searchIndex]].Root.BringIntoView();}
 /// <summary>
 /// Wraps around both ends: with 3 matches, moving back from index 0 gives (0-1+3)%3 = 2.
 /// </summary>
 void MoveSearch(int direction){if(searchMatches.Count==0)return;searchIndex=(searchIndex+direction+searchMatches.Count)%searchMatches.Count;SearchMessages(true);}
 /// <summary>
 /// Builds a new popup above the emoji button on each call. StaysOpen false closes it on an outside
 /// click.
 /// </summary>
 void ShowEmoji()
 {var panel=new WrapPanel{Width=240};var popup=new Popup{PlacementTarget=Get<Button>("EmojiButton"),Placement=PlacementMode.Top,StaysOpen=false,AllowsTransparency=true};popup.Child=new Border{Background=Brush("#172238"),BorderBrush=Brush("#31466A"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(9),Child=panel};
 // Replaces the selection. Moving the caret by emoji.Length, counted in UTF-16 units, places it
 // after a two-unit emoji.
 foreach(string emoji in new[]{"💙","✨","🌙","👋","😊","😂","😭","🫶","🔥","👍","👀","◇"}){var button=new Button{Content=emoji,FontSize=23,Width=56,Height=48,Background=Brushes.Transparent};button.Click+=delegate{TextBox box=Get<TextBox>("Composer");int at=box.SelectionStart;box.SelectedText=emoji;box.CaretIndex=at+emoji.Length;popup.IsOpen=false;box.Focus();};panel.Children.Add(button);}popup.IsOpen=true;}
 static FontFamily ProfileFont(string requested){return new FontFamily(ProfileFonts.Contains(requested)?requested:"Segoe UI");}
 /// <summary>
 /// A null dictionary, a missing key or a null value gives the fallback.
 /// </summary>
 static string Str(Dictionary<string,object> d,string key,string fallback="") {return d==null||!d.ContainsKey(key)||d[key]==null?fallback:Convert.ToString(d[key]);}
 static bool Once(Dictionary<string,object> m) {return m.ContainsKey("viewOnce")&&Convert.ToBoolean(m["viewOnce"]);}
 /// <summary>
 /// Queued entries, which have no id, never expire here, and an expiresAt of 0 means no timer.
 /// </summary>
 static bool Removed(Dictionary<string,object> m)
 {
  if(Str(m,"removed")!="")return true;
  return m.ContainsKey("id")&&m.ContainsKey("expiresAt")&&Convert.ToInt64(m["expiresAt"])>0&&Convert.ToInt64(m["expiresAt"])<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
 }
 /// <summary>
 /// A "profile" value that isn't a dictionary gives null, while a null user gives an empty
 /// dictionary.
 /// </summary>
 Dictionary<string,object> UserProfile(Dictionary<string,object> user){return user!=null&&user.ContainsKey("profile")?user["profile"] as Dictionary<string,object>:new Dictionary<string,object>();}
 void InitializePrivacy()
 {
  Get<Button>("AvatarButton").Click+=delegate{if(me!=null)ShowProfile(me,true);};
  Get<Button>("ChatOptionsButton").Click+=delegate{OpenChatOptions();};
  Get<Button>("AttachButton").Click+=delegate{AttachFile();};
  Get<Button>("ClearAttachmentButton").Click+=delegate{pendingMedia=null;UpdateAttachment();};
  // Closing the window closes content windows and deletes tracked playback files.
  Window.Closed+=delegate{ClosePrivateContent();};
  // Removes playback files left from earlier runs, ignoring any it can't delete.
  string playback=Path.Combine(ProfileDir,"playback");
  if(Directory.Exists(playback))
   foreach(string file in Directory.GetFiles(playback,"illusion-*.mp4"))
    try{File.Delete(file);}catch{}
 }
 /// <summary>
 /// The accent colour fills the avatar's parent border unless the avatar image decodes, in which
 /// case the image replaces it and the initial letter is hidden.
 /// </summary>
 void UpdateSelfProfile(){if(me==null)return;var avatar=Get<TextBlock>("Avatar");var shell=avatar.Parent as Border;if(shell==null)return;var profile=UserProfile(me);shell.Background=Brush(Str(profile,"accent","#22395D"));avatar.Visibility=Visibility.Visible;try{var source=ImageData(Str(profile,"avatar",""));if(source!=null){shell.Background=new ImageBrush(source){Stretch=Stretch.UniformToFill};avatar.Visibility=Visibility.Collapsed;}}catch{}avatar.Text=Str(me,"displayName","I").Substring(0,1).ToUpperInvariant();}
 /// <summary>
 /// Iterates snapshots of both collections. mediaFiles is cleared even when a delete failed, so
 /// such a file is no longer tracked.
 /// </summary>
 void ClosePrivateContent(){foreach(Window window in contentWindows.ToArray())window.Close();foreach(string file in mediaFiles.ToArray())try{File.Delete(file);}catch{}mediaFiles.Clear();}
 /// <summary>
 /// Also clears chatTimers, which stops the pending retry loops of every chat.
 /// </summary>
 void ResetPrivacy(){ClosePrivateContent();pendingMedia=null;chatTimers.Clear();videoThumbCache.Clear();Get<CheckBox>("ViewOnceCheck").IsChecked=false;UpdateAttachment();}
 void UpdateAttachment(){Get<Border>("AttachmentBar").Visibility=pendingMedia==null?Visibility.Collapsed:Visibility.Visible;Get<TextBlock>("AttachmentLabel").Text=pendingMedia==null?"":T("Encrypted attachment");}
 }
}
