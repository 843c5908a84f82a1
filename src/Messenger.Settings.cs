using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Illusion {
public partial class Messenger {
 /// <summary>
 /// Appearance settings on an AppearanceScope, which saves them, plus the buttons that open the
 /// account dialogs. Each of those closes this dialog first, so two modal windows never stack.
 /// </summary>
 void ShowSettings(){
  var scope=new AppearanceScope{owner=this,themeIds=ThemeColors.Keys.ToArray()}; var panel=new StackPanel();
  panel.Children.Add(Label("Appearance",22));
  panel.Children.Add(Label("Language",13)); scope.language=new ComboBox{ItemsSource=GetLanguageChoices(),DisplayMemberPath="Name",SelectedValuePath="Code",SelectedValue=currentLanguage}; panel.Children.Add(scope.language);
  panel.Children.Add(Label("Theme",13)); scope.themes=new ComboBox{ItemsSource=scope.themeIds,SelectedIndex=Array.IndexOf(scope.themeIds,CurrentThemeId())}; panel.Children.Add(scope.themes);
  int size; panel.Children.Add(Label("Text size",13)); scope.font=new Slider{Minimum=11,Maximum=22,TickFrequency=1,IsSnapToTickEnabled=true,Value=int.TryParse(Setting("font","14"),out size)?size:14}; panel.Children.Add(scope.font);
  // A saved font outside the offered list selects the first one, so Save never stores an empty name.
  panel.Children.Add(Label("Chat font",13)); scope.family=new ComboBox{ItemsSource=ProfileFonts,SelectedItem=Setting("chatFont","Segoe UI")}; if(scope.family.SelectedItem==null)scope.family.SelectedIndex=0; panel.Children.Add(scope.family);
  panel.Children.Add(Label("Text color",13)); scope.textColor=new ColorStudio{Hex=Setting("textColor","#F1F5FF")}; panel.Children.Add(scope.textColor);
  panel.Children.Add(Label("Bubble color (empty follows the theme)",13)); scope.bubbleColor=new ColorStudio{Hex=Setting("bubbleColor","")}; panel.Children.Add(scope.bubbleColor);
  // Hooked after the initial selection, so opening the dialog keeps a custom bubble colour.
  scope.themes.SelectionChanged+=scope.ThemeChanged;
  scope.compact=new CheckBox{Content=T("Compact layout"),IsChecked=Setting("compact","false")=="true",Foreground=Brushes.White,Margin=new Thickness(0,10,0,0)};
  scope.aura=new CheckBox{Content=T("Aura art"),IsChecked=Setting("aura","true")=="true",Foreground=Brushes.White,Margin=new Thickness(0,6,0,0)};
  scope.motion=new CheckBox{Content=T("Motion"),IsChecked=Setting("motion","true")=="true",Foreground=Brushes.White,Margin=new Thickness(0,6,0,0)};
  scope.receipts=new CheckBox{Content=T("Send read receipts"),IsChecked=Setting("receipts","true")=="true",Foreground=Brushes.White,Margin=new Thickness(0,6,0,0)};
  panel.Children.Add(scope.compact); panel.Children.Add(scope.aura); panel.Children.Add(scope.motion); panel.Children.Add(scope.receipts);
  var save=new Button{Content=T("Save"),Background=(Brush)Window.Resources["Accent"],Margin=new Thickness(0,15,0,0)}; save.Click+=scope.Save; panel.Children.Add(save);
  panel.Children.Add(Label("Account and privacy",16));
  foreach(var item in new[]{Tuple.Create("Signed-in devices",(RoutedEventHandler)(async(s,e)=>await Guard(ShowDevices))),Tuple.Create("Privacy and data",(RoutedEventHandler)((s,e)=>ShowPrivacyAndData())),Tuple.Create("Account recovery",(RoutedEventHandler)((s,e)=>ShowRecoverySettings())),Tuple.Create("Back up encryption key",(RoutedEventHandler)ExportKeyClick),Tuple.Create("Profile designer",(RoutedEventHandler)((s,e)=>ShowProfile(me,true)))}){
   var b=new Button{Content=T(item.Item1),Margin=new Thickness(0,0,0,7)}; b.Click+=delegate{scope.dialog.Close();}; b.Click+=item.Item2; panel.Children.Add(b); }
  var signOut=new Button{Content=T("Sign out"),Margin=new Thickness(0,8,0,0)}; signOut.Click+=scope.SignOut; panel.Children.Add(signOut);
  scope.dialog=Dialog("Settings",panel); scope.dialog.ShowDialog();
 }
 /// <summary>
 /// A hex colour box with a swatch. Changed fires when the text is a full #RRGGBB or empty (no
 /// custom colour).
 /// </summary>
 sealed class ColorStudio:StackPanel{
  readonly TextBox box=new TextBox{MaxLength=7,Width=110,VerticalContentAlignment=VerticalAlignment.Center};
  readonly Border swatch=new Border{Width=26,Height=26,CornerRadius=new CornerRadius(4),BorderThickness=new Thickness(1),BorderBrush=Brush("#526989"),Margin=new Thickness(0,0,8,0)};
  string hex="";
  public event EventHandler Changed;
  public ColorStudio(){ Orientation=Orientation.Horizontal; Margin=new Thickness(0,0,0,6); Children.Add(swatch); Children.Add(box);
   box.TextChanged+=delegate{ if(box.Text!=""&&!Regex.IsMatch(box.Text,@"\A#[0-9A-Fa-f]{6}\z"))return; hex=box.Text; swatch.Background=hex==""?Brushes.Transparent:Brush(hex); if(Changed!=null)Changed(this,EventArgs.Empty); }; }
  // Half-typed text is never handed out: Hex is the last complete colour, or empty.
  public string Hex{get{return hex;}set{box.Text=value??"";}}
 }
 string CurrentThemeId(){ string theme=Setting("theme",""); return ThemeColors.ContainsKey(theme)?theme:"blue"; }
 /// <summary>
 /// The theme's colours go into the window resources in ThemeColors order; ApplyTheme then sets
 /// Accent from the saved accent.
 /// </summary>
 void ApplyPalette(){ string[] colors=ThemeColors[CurrentThemeId()], keys={"WindowBackground","PanelBackground","CardBrush","LineBrush","Accent","AccentText","MutedText","ThemeHighlight"};
  for(int i=0;i<keys.Length;i++) Window.Resources[keys[i]]=Brush(colors[i]); Window.Background=Brush(colors[0]); }
 static string[] LoadFonts(){ return new[]{"Segoe UI","Arial","Times New Roman","Courier New"}; }
 /// <summary>
 /// A copy of the user's profile, so edits stay local until published; missing keys get the
 /// defaults DecorateProfile draws with.
 /// </summary>
 Dictionary<string,object> ProfileOf(Dictionary<string,object> user){ var p=new Dictionary<string,object>(UserProfile(user)??new Dictionary<string,object>());
  foreach(var d in new Dictionary<string,object>{{"bio",""},{"accent","#467AFF"},{"textColor","#F1F5FF"},{"font","Segoe UI"},{"effect","Orbit"},{"avatar",""},{"banner",""}}) if(!p.ContainsKey(d.Key)||p[d.Key]==null)p[d.Key]=d.Value;
  return p; }
 Brush Foreground(string key){ return (Brush)Window.Resources[key]; }
 string TimerLabel(string name){ return T(name); }
 /// <summary>
 /// Modal password prompt; null when cancelled or closed. The password box is cleared on close.
 /// </summary>
 string BackupPassword(string title){ var panel=new StackPanel(); panel.Children.Add(Label("Password",13)); var box=new PasswordBox(); panel.Children.Add(box);
  var ok=new Button{Content=T("OK"),IsDefault=true,Background=(Brush)Window.Resources["Accent"],Margin=new Thickness(0,12,0,0)}; var cancel=new Button{Content=T("Cancel"),IsCancel=true,Margin=new Thickness(0,8,0,0)}; panel.Children.Add(ok); panel.Children.Add(cancel);
  string password=null; var dialog=Dialog(title,panel); ok.Click+=delegate{password=box.Password;dialog.Close();}; dialog.ShowDialog(); box.Clear(); return password; }
 /// <summary>
 /// Password reset for a signed-out user: by an emailed code, or by signing a challenge with the
 /// key saved on this device. The buttons run the AccountDialogScope handlers.
 /// </summary>
 void ShowAccountRecovery(){
  var scope=new AccountDialogScope{owner=this,username=new TextBox{MaxLength=24},email=new TextBox{MaxLength=254},code=new TextBox{MaxLength=6},password=new PasswordBox()}; var panel=new StackPanel();
  panel.Children.Add(Label("Reset your password with a code sent to your verified recovery email, or with the encryption key saved on this device.",13));
  panel.Children.Add(Label("Username",13)); panel.Children.Add(scope.username); panel.Children.Add(Label("Recovery email",13)); panel.Children.Add(scope.email);
  var send=new Button{Content=T("Send recovery code"),Margin=new Thickness(0,10,0,0)}; send.Click+=scope.DoRecover; panel.Children.Add(send);
  panel.Children.Add(Label("Code",13)); panel.Children.Add(scope.code); panel.Children.Add(Label("New password",13)); panel.Children.Add(scope.password);
  var reset=new Button{Content=T("Reset password with code"),Background=(Brush)Window.Resources["Accent"],Margin=new Thickness(0,12,0,0)}; reset.Click+=scope.DoReset; panel.Children.Add(reset);
  var keyReset=new Button{Content=T("Reset password with device key"),Margin=new Thickness(0,8,0,0)}; keyReset.Click+=scope.DoKeyReset; panel.Children.Add(keyReset);
  scope.dialog=Dialog("Account recovery",panel); scope.dialog.ShowDialog(); scope.password.Clear();
 }
 TextBlock Caption(string text){ return LabelRaw(text,12); }
 Button Button(string text,Brush background=null,Brush foreground=null){ var b=new Button{Content=text,Margin=new Thickness(0,8,0,0)}; if(background!=null)b.Background=background; if(foreground!=null)b.Foreground=foreground; return b; }
 Brush Accent{get{return (Brush)Window.Resources["Accent"];}}
 Brush Dark{get{return (Brush)Window.Resources["AccentText"];}}
 Dictionary<string,object> EmbeddedLegal(){ using(var s=typeof(Messenger).Assembly.GetManifestResourceStream("legal.json")) using(var reader=new StreamReader(s)) return json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()); }
 /// <summary>
 /// Runs one signed-in request and returns null on success or the error text, worded as Guard
 /// words it, so a dialog can show the failure in place.
 /// </summary>
 async Task<string> RelayResult(string path,string method,object body){
  try{ await Api(method,path,body,true); return null; }
  catch(TaskCanceledException){ return "The server took too long to respond. Check its address and connection."; }
  catch(HttpRequestException){ return "Cannot reach the server. Make sure it is running and the address is correct."; }
  catch(Exception e){ return e.Message; }
 }
}
}
