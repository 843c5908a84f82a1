/*
 * Adds Messenger actions for opening a view-once message, listing and revoking signed-in sessions,
 * and filing reports, and holds the program entry point. Each action reads the shared generation
 * counter before awaiting the server and checks it again afterwards, so results that finish after
 * the counter has changed are thrown away. They also share the me, privateKey and peer fields. At
 * startup the program sets TLS 1.2, shows any unhandled dispatcher exception in a message box and
 * marks it handled, builds a Messenger from the ILLUSION_PROFILE_DIR variable and runs its window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace Illusion {
 internal static class BuildInfo{internal const string Version="1.3.0";}
 public partial class Messenger {
  public async Task OpenOnceAsync(Dictionary<string,object> stub) {
   // The openingOnce flag stops a second open while one is still running, and only the message's
   // recipient may open it. The key, the own id and the peer are copied before the await, so later
   // changes to those fields cannot affect this decode.
   if(openingOnce || me==null || (string)stub["recipientId"]!=(string)me["id"]) return; if(MessageBox.Show(Window,"Open this view-once message? It will disappear even if opening fails or this window is closed. Screenshots and recordings are still possible.","Open once", MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return; openingOnce=true; int captured=generation; string key=privateKey; string mine=(string)me["id"]; Dictionary<string,object> user=peer;
   try {
    var opened=await Api("POST","/v1/open",new{id=stub["id"]},true);
    // If the generation changed while the open request was pending, the reply is dropped without
    // being shown.
    if(captured!=generation) return;
    var message=(Dictionary<string,object>)opened["message"];
    // The message is removed from the cache and the state is saved before decoding, so the message
    // is gone even if decoding throws, as the prompt warns.
    RemoveFromCache(new long[]{Convert.ToInt64(stub["id"])});
    SaveLocalState();
    Content clear=await Task.Run(()=>Decode(message,mine,key,(string)user["publicKey"],true));
    if(captured!=generation) return;
    ShowMessageContent(message,clear,user,true);
   } finally {openingOnce=false;}
  }
  async Task ShowDevices() {
   if(me==null)return; var doc=new StackPanel(); doc.Children.Add(Label(T("Signed-in devices"),22));
   List<KeyValuePair<string,string>> entries=new List<KeyValuePair<string,string>>(); List<bool> current=new List<bool>();
   ArrayList sessions;
   // If loading fails, the error text is shown in the dialog and no device rows are built.
   try { Dictionary<string,object> r=await Api("GET","/v1/sessions",null,true); sessions=(ArrayList)r["sessions"]; }
   catch(Exception ex) { doc.Children.Add(Label(ex.Message,13)); Dialog(T("Signed-in devices"),doc).ShowDialog(); return; }
   // createdAt is Unix milliseconds shown as a local yyyy-MM-dd date. The current session is
   // labelled "This device" instead, and the entries and current lists stay aligned by index.
   foreach(Dictionary<string,object> s in sessions) { bool cur=Convert.ToBoolean(s["current"]); DateTime made=DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(s["createdAt"])).LocalDateTime; entries.Add(new KeyValuePair<string,string>(Convert.ToString(s["id"]), cur?T("This device"):made.ToString("yyyy-MM-dd"))); current.Add(cur); }
   Window dialog=Dialog(T("Signed-in devices"),doc);
   // Each handler needs its own copy of the loop counter, because all lambdas would otherwise
   // share i and read its final value.
   for(int i=0;i<entries.Count;i++){ int index=i; StackPanel row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,0)}; row.Children.Add(new TextBlock{Text=entries[i].Value,Foreground=Brushes.White,Width=150,VerticalAlignment=VerticalAlignment.Center});
    if(current[i])row.Children.Add(new TextBlock{Text="✓",Foreground=(Brush)Window.Resources["ThemeHighlight"],Width=24,VerticalAlignment=VerticalAlignment.Center});
    // The server's current flag says whether the revoked session was this one. If it was, the app
    // signs out locally; otherwise the list is reopened with fresh data.
    Button b=new Button{Content=T("Sign out")}; b.Click+=(s,e)=>Guard(async()=>{Dictionary<string,object> result=await Api("DELETE","/v1/sessions/"+Uri.EscapeDataString(entries[index].Key),null,true);dialog.Close();if(Convert.ToBoolean(result["current"]))SignOutLocal();else ShowDevices();}); row.Children.Add(b); doc.Children.Add(row); }
   Button all=new Button{Content=T("Sign out other devices"),Margin=new Thickness(0,12,0,0)}; all.Click+=(s,e)=>Guard(async()=>{await Api("DELETE","/v1/sessions",null,true);dialog.Close();ShowDevices();}); doc.Children.Add(all); dialog.ShowDialog(); }
  async void Report(Dictionary<string,object> target,Dictionary<string,object> message) {
   int gen=generation;
   var doc=new StackPanel();
   doc.Children.Add(Label(T("Why is this being reported?"),14));
   ComboBox reason=new ComboBox{MinHeight=35};
   foreach(string item in new[]{T("Spam or scam"),T("Harassment or bullying"),T("Threats or violence"),T("Sexual content or abuse"),T("Other")}) reason.Items.Add(item);
   reason.SelectedIndex=0; doc.Children.Add(reason);
   TextBox note=new TextBox{Height=80,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
   doc.Children.Add(note);
   CheckBox share=new CheckBox();
   if(message!=null){share.Content=T("Share a private copy of this decrypted message for review (E2EE otherwise unchanged; moderators get no key, server, message, or deletion power)");doc.Children.Add(share);}
   TextBlock status=new TextBlock{Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
   doc.Children.Add(status);
   Window dialog=Dialog(T("Report"),doc);
   Button send=new Button{Width=120,Content=T("Send report"),Margin=new Thickness(0,10,0,0)};
   // The button stays disabled while sending and after success. It is enabled again only on
   // failure so the user can retry.
   send.Click+=async(s,e)=>{
     send.IsEnabled=false;
     try{
       if(gen!=generation||me==null){dialog.Close();return;}
       Dictionary<string,object> body=new Dictionary<string,object>();
       // The codes are in the same order as the combo items, so SelectedIndex 2 sends "threats".
       body.Add("targetId",target["id"]);body.Add("reason",new[]{"spam","harassment","threats","sexual-content","other"}[reason.SelectedIndex]);body.Add("note",note.Text);
       if(message!=null){body["messageId"]=message["id"];
       // Evidence is attached only for a message report where sharing was ticked.
       if(share.IsChecked==true)body["evidence"]=new {envelope=message["envelope"],material=Crypto.ReportMaterial(message,(string)me["id"],privateKey)};}
       // The placeholder is replaced after translation, so a reportId of 42 gives "Report #42
       // submitted for host review."
       Dictionary<string,object> result=await Api("POST","/v1/reports",body,true);status.Text=T("Report #1 submitted for host review.").Replace("#1","#"+result["reportId"]);send.Content=T("Submitted");}
     catch(Exception ex){status.Text=ex.Message;send.IsEnabled=true;}};
   doc.Children.Add(send);
   dialog.ShowDialog();
  }
 } public static class Program { [STAThread] public static void Main(string[] args) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application app=new Application(); app.DispatcherUnhandledException+=(s,e)=>{MessageBox.Show("Illusion couldn't complete that action. "+e.Exception.Message,"Illusion");e.Handled=true;}; Messenger engine=new Messenger(Environment.GetEnvironmentVariable("ILLUSION_PROFILE_DIR")); app.Run(engine.Window); } } }
