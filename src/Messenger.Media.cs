/*
 * Turns images and attachments into displayable or sendable form and builds profile visuals from
 * them. Chosen images are size-checked, downscaled and re-encoded as JPEG data URLs. Received
 * attachments are validated, opened with Crypto when sealed, and decoded into frozen bitmaps.
 * Avatars and banners reuse the same data-URL decoding and fall back to colors or an initial when
 * it fails. RemoveFromCache purges message ids from every local store and refreshes the views, and
 * ExpireLocal feeds it the messages that Removed matches and drops decoded content whose deadline
 * has passed.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using WpfControl = System.Windows.Controls.Control;
using System.Windows.Threading;

namespace Illusion {
 public partial class Messenger {
  /// <summary>
  /// The file name holds the fingerprint of the user id, so each contact gets its own verification
  /// record in ProfileDir.
  /// </summary>
  string VerifiedPath(string id){return System.IO.Path.Combine(ProfileDir,"verified-"+Crypto.Fingerprint(id)+".txt");}
  bool IsVerified(Dictionary<string,object> user){
   // The check passes only when the stored text equals the fingerprint of the user's current
   // public key, so a changed key reads as unverified. The signed-in user is never verified, and a
   // missing field or a read error yields false.
   try{string id=Convert.ToString(user["id"]); if(me!=null&&id==Convert.ToString(me["id"])) return false; string p=VerifiedPath(id); return File.Exists(p)&&File.ReadAllText(p)==Crypto.Fingerprint(Convert.ToString(user["publicKey"]));}catch{return false;}
  }
  string ChatSubtitleText(Dictionary<string,object> user){string s="@"+user["username"]+"  ·  "+T("encrypted conversation"); if(IsVerified(user)) s+="  ·  ✓ "+T("Verified"); return s;}
  /// <summary>
  /// width and height bound the decoded size, and limit bounds the encoded JPEG byte count.
  /// </summary>
  static string PrepareImage(string file,int width,int height,int limit){
   if(new FileInfo(file).Length>10*1024*1024)throw new Exception("Choose an image under 10 MB.");
   var bytes=File.ReadAllBytes(file);int w,h;ImageSafety.Dimensions(bytes,out w,out h);
   // The scale is capped at 1, so images only shrink. For example, 4000×3000 with bounds 1600×1600
   // gives 0.4 and decodes at 1600×1200.
   var scale=Math.Min(1d,Math.Min(width/(double)w,height/(double)h));
   var image=new BitmapImage();
   // OnLoad caching reads the whole stream during EndInit, so disposing it afterwards is fine.
   using(var s=new MemoryStream(bytes)){image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=Math.Max(1,(int)(w*scale));image.DecodePixelHeight=Math.Max(1,(int)(h*scale));image.StreamSource=s;image.EndInit();}
   image.Freeze();
   // If the decoded height still exceeds the bound, the bitmap is scaled again by the height
   // ratio. For example, 1250 pixels against a bound of 1000 gives k = 0.8.
   if(image.PixelHeight>height){var k=(double)height/image.PixelHeight;var scaled=new TransformedBitmap(image,new ScaleTransform(k,k));scaled.Freeze();return EncodeImage(scaled,limit);}
   return EncodeImage(image,limit);
  }
  static string EncodeImage(BitmapSource source,int limit){
   using(var output=new MemoryStream()){
    var encoder=new JpegBitmapEncoder{QualityLevel=85};encoder.Frames.Add(BitmapFrame.Create(source));encoder.Save(output);
    // The limit applies to the raw JPEG bytes, before base64 adds roughly a third.
    if(output.Length>limit)throw new Exception("This image is too large after resizing. Choose a smaller image.");
    return "data:image/jpeg;base64,"+Convert.ToBase64String(output.ToArray());
   }
  }
  string MediaType(Dictionary<string,object> media){
   // Unsealed media carry their type in kind. Sealed media derive it from the mime prefix and
   // default to "file".
   var kind=Str(media,"kind","");if(kind!="sealed")return kind;
   var mime=Str(media,"mime","");
   return mime.StartsWith("image/")?"photo":mime.StartsWith("video/")?"video":mime.StartsWith("audio/")?"audio":"file";
  }
  byte[] MediaPlain(Dictionary<string,object> media){
   var data=Convert.FromBase64String(Str(media,"data",""));
   // Sealed payloads are opened with the key, iv, MAC key and MAC stored beside the data. Any
   // other payload is returned as decoded.
   return Str(media,"kind","")=="sealed"?Crypto.OpenMedia(data,Str(media,"key",""),Str(media,"iv",""),Str(media,"macKey",""),Str(media,"mac","")):data;
  }
  static BitmapSource ImageFromBytes(byte[] bytes){var image=new BitmapImage();using(var s=new MemoryStream(bytes)){image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=s;image.EndInit();}image.Freeze();return image;}
  Dictionary<string,object> SealedMediaMeta(Dictionary<string,object> meta){
   // Metadata is accepted only when it is sealed, each of the five fields is a non-empty string of
   // at most 200 characters, and the mime is in SealedMimes. Null or anything else throws.
   if(meta!=null&&Str(meta,"kind","")=="sealed"&&new[]{"key","iv","macKey","mac","mime"}.All(k=>meta.ContainsKey(k)&&meta[k] is string&&((string)meta[k]).Length>0&&((string)meta[k]).Length<=200)&&SealedMimes.Contains(Str(meta,"mime",""))) return meta;
   throw new Exception("Invalid attachment.");
  }
  Dictionary<string,object> AttachMediaData(Dictionary<string,object> meta,Dictionary<string,object> row){
   // When metadata exists, the row's data string is written into that same meta dictionary, which
   // is returned. Without metadata, the row itself must pass the unencrypted checks: a length cap,
   // a known kind and an allowed mime.
   if(meta!=null){if(row==null||!row.ContainsKey("data")||!(row["data"] is string)||((string)row["data"]).Length>5600008) throw new Exception("Invalid encrypted attachment.");meta["data"]=row["data"];return meta;}
   if(row==null||!row.ContainsKey("data")||!(row["data"] is string)||((string)row["data"]).Length>5592408||!new[]{"photo","video","audio","file"}.Contains(Str(row,"kind",""))||!SealedMimes.Contains(Str(row,"mime","")))throw new Exception("Invalid unencrypted attachment.");return row;
  }
  Dictionary<string,object> LocalMedia(Dictionary<string,object> meta,Dictionary<string,object> row){
   // The meta dictionary is copied so the caller's copy stays unchanged. A row without data gets
   // Str's default.
   if(meta==null||row==null)return null;var value=new Dictionary<string,object>(meta);value["data"]=Str(row,"data","");return value;
  }
  static BitmapSource ImageData(string data){
   if(String.IsNullOrEmpty(data))return null;
   // Everything up to the first comma, the data-URL header, is dropped. With no comma, IndexOf
   // returns -1 and the whole string is decoded.
   var value=Convert.FromBase64String(data.Substring(data.IndexOf(',')+1));
   if(value.Length>4*1024*1024)throw new Exception("Image is too large.");
   int w,h;ImageSafety.Dimensions(value,out w,out h);
   // Both sides are capped at 1600 pixels. For example, 3200×800 gives scale 0.5 and decodes at
   // 1600×400.
   var scale=Math.Min(1d,Math.Min(1600d/w,1600d/h));
   using(var stream=new MemoryStream(value)){
    var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=Math.Max(1,(int)(w*scale));image.DecodePixelHeight=Math.Max(1,(int)(h*scale));image.StreamSource=stream;image.EndInit();image.Freeze();return image;}
  }
  Border ProfileAvatar(Dictionary<string,object> user,int size){
   var p=UserProfile(user);
   var avatar=new Border{Width=size,Height=size,CornerRadius=new CornerRadius(size/2.0),
    Background=Brush(Str(p,"accent","#233859")),BorderBrush=Brush(Str(p,"textColor","#BFD6FF")),
    BorderThickness=new Thickness(Str(p,"effect","Orbit")=="None"?0:2),ClipToBounds=true};
   System.Windows.Automation.AutomationProperties.SetName(avatar,"Profile picture for @"+user["username"]);
   // Any decoding failure is swallowed and the initial letter below is shown instead.
   try{var image=ImageData(Str(p,"avatar",""));if(image!=null){avatar.Background=new ImageBrush(image){Stretch=Stretch.UniformToFill};return avatar;}}catch{}
   // The first character of the display name, or "I" when it is absent, is drawn in white.
   avatar.Child=new TextBlock{Text=Str(user,"displayName","I").Substring(0,1).ToUpperInvariant(),Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeights.Bold,FontSize=size/2.5};
   return avatar;
  }
  void DecorateProfile(StackPanel panel,Dictionary<string,object> user){
   var p=UserProfile(user);
   var banner=new Grid{Height=145,Background=Brush(Str(p,"accent","#467AFF")),ClipToBounds=true,Margin=new Thickness(0,0,0,12)};
   try{var image=ImageData(Str(p,"banner",""));if(image!=null)banner.Background=new ImageBrush(image){Stretch=Stretch.UniformToFill};}catch{}
   var effect=Str(p,"effect","Orbit");
   // The pulse runs only if the effect isn't "None", the motion setting is on and the system
   // allows client-area animation. It fades opacity between 0.45 and 1 over two seconds, forever.
   var canvas=new Canvas{IsHitTestVisible=false};banner.Children.Add(canvas); if(effect!="None"&&Setting("motion","true")=="true"&&SystemParameters.ClientAreaAnimation)canvas.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(.45,1,TimeSpan.FromSeconds(2)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
   // Three ellipses grow by 40×20 each. Prism tilts them to -25, -5 and 15 degrees with distinct
   // colors, while Orbit keeps all at -25 in faint white.
   if(effect=="Orbit"||effect=="Prism") for(int i=0;i<3;i++){var ring=new Ellipse{Width=200+i*40,Height=60+i*20,Stroke=effect=="Prism"?Brush(new[]{"#B7DBFF","#F6BCFF","#B0FFDF"}[i]):Brushes.White,Opacity=effect=="Prism"?.7:.25,StrokeThickness=2,RenderTransform=new RotateTransform(-25+i*(effect=="Prism"?20:0))};Canvas.SetLeft(ring,90);Canvas.SetTop(ring,40);canvas.Children.Add(ring);}
   // This fills a 17×6 grid of 25-pixel cells but draws only where x+y is even, which gives the
   // checker pattern.
   if(effect=="Checkerboard") for(int y=0;y<6;y++)for(int x=0;x<17;x++) if((x+y)%2==0){var square=new Rectangle{Width=25,Height=25,Fill=Brushes.White,Opacity=.15};Canvas.SetLeft(square,x*25);Canvas.SetTop(square,y*25);canvas.Children.Add(square);}
   var avatar=ProfileAvatar(user,76);avatar.HorizontalAlignment=HorizontalAlignment.Left;avatar.VerticalAlignment=VerticalAlignment.Bottom;avatar.Margin=new Thickness(14);banner.Children.Add(avatar);
   if(effect=="Glow")avatar.Effect=new DropShadowEffect{Color=Colors.White,BlurRadius=24,ShadowDepth=0,Opacity=.8};
   // The name color is passed through Readable against the panel background.
   panel.Children.Add(banner);panel.Children.Add(new TextBlock{Text=Str(user,"displayName",""),Foreground=Readable(Str(p,"textColor","#F1F5FF"),((SolidColorBrush)Window.Resources["PanelBackground"]).Color.ToString()),FontFamily=ProfileFont(Str(p,"font","Segoe UI")),FontSize=25,TextWrapping=TextWrapping.Wrap});
   panel.Children.Add(Label("@"+user["username"],13));panel.Children.Add(LabelRaw(Str(p,"bio","No description yet."),14));
  }
  void ShowProfile(Dictionary<string,object> user,bool edit){
   if(edit){EditProfile();return;}
   var panel=new StackPanel();DecorateProfile(panel,user);var report=new Button{Content=T("Report profile")};panel.Children.Add(report);var dlg=Dialog("Profile",panel);report.Click+=(s,e)=>ReportDialog(user,null,null);dlg.ShowDialog();
  }
  /// <summary>
  /// A chat with no timer entry reads 0 from TryGetValue, and that value's position in ChatTimers
  /// selects the display name.
  /// </summary>
  void UpdateTimerHint(){if(peer==null)return;int t;chatTimers.TryGetValue((string)peer["id"],out t);Get<TextBlock>("ComposerHint").Text="◇ "+T("Encrypted · Auto-delete: ")+T(TimerNames[Array.IndexOf(ChatTimers,t)]);}
  void RemoveFromCache(IEnumerable<long> ids){
   // An empty id set returns early, which skips the refresh.
   var gone=new HashSet<long>(ids);if(gone.Count==0)return;
   // ToArray snapshots the matches before items are removed from the list being enumerated. Each
   // removed message also loses its decoded content.
   foreach(var conversation in history.Values){foreach(var item in conversation.Where(m=>gone.Contains(Convert.ToInt64(m["id"]))).ToArray()){decoded.Remove(ContentKey(item));conversation.Remove(item);}}
   foreach(var item in messages.Keys.Where(gone.Contains).ToArray()){decoded.Remove(ContentKey(messages[item]));messages.Remove(item);}
   // Distinct stops a row that appears in both contacts and latestChats from being processed
   // twice.
   foreach(var row in contacts.Values.Concat(latestChats).Distinct()){if(row.ContainsKey("lastMessage")&&gone.Contains(Convert.ToInt64(((Dictionary<string,object>)row["lastMessage"])["id"])))row.Remove("lastMessage");}
   foreach(var key in replyDrafts.Keys.ToArray()){if(replyDrafts[key].ContainsKey("id")&&gone.Contains(Convert.ToInt64(replyDrafts[key]["id"])))replyDrafts.Remove(key);}
   // A reply aimed at a deleted message is cleared, and its preview is refreshed.
   if(reply!=null&&gone.Contains(Convert.ToInt64(reply["id"]))){reply=null;UpdateReply();}
   // dirtyLocal marks local state as changed. The open chat is redrawn only if one exists.
   dirtyLocal=true;if(peer!=null)UpdateMessageViews(false,false,true);UpdateChats(latestChats);
  }
  void ExpireLocal(){
   // A deadline of 0 means none. Content that has passed a positive deadline is closed before the
   // Removed messages are purged.
   var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();foreach(var item in contentDeadlines.ToArray()) if(item.Value>0&&item.Value<=now)item.Key.Close();RemoveFromCache(history.Values.SelectMany(x=>x).Concat(messages.Values).Where(Removed).Select(x=>Convert.ToInt64(x["id"])).Distinct().ToArray());
   // Decoded entries past their own deadline are dropped separately, after the purge.
   foreach(var item in decoded.Where(item=>item.Value.Deadline>0&&item.Value.Deadline<=now).ToArray())decoded.Remove(item.Key);
  }
 }
}
