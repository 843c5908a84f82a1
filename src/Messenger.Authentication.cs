/*
 * Handles registration and sign-in against a local encryption key, resumes a saved session with an
 * offline fallback, and searches users, with small scope classes holding dialog state.
 * AuthenticateAsync checks the input, loads or creates a protected private key, posts to the API,
 * then requires the server's public key to match the local one before storing the token and
 * account. The generation value is captured before each await and compared after it, so results
 * that arrive after the generation field changes are dropped. Buttons disabled during the work are
 * re-enabled in finally blocks, even when an exception escapes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows.Media.Effects;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Shell;
using System.Windows.Threading;
namespace Illusion
{
public partial class Messenger
{
async Task AuthenticateAsync()
{
 // The method disables this button itself, so this return blocks a second attempt while one is
 // still running.
 if(!Get<Button>("AuthButton").IsEnabled) return;
 var authGeneration=generation; Get<Button>("AuthButton").IsEnabled=false; Get<Button>("SwitchAuthButton").IsEnabled=false; Get<Button>("ImportKeyButton").IsEnabled=false; Get<Button>("ImportConnectionButton").IsEnabled=false; try{
SetServer();
var username=Get<TextBox>("UsernameInput").Text.Trim();
var pass=Get<PasswordBox>("PasswordInput").Password;
// The anchors \A and \z make the pattern match the whole string: "ab" and "a_b-9" pass, while "a"
// and "ab c" fail.
if(!Regex.IsMatch(username,@"\A[A-Za-z0-9_-]{2,24}\z"))throw new Exception("Usernames must be 2–24 characters: Latin letters (A–Z), numbers, _ or -.");
if(pass.Length<10)throw new Exception("Use a password of at least 10 characters.");
// Registration needs the age selection at index 4 and both checkboxes ticked; sign-in skips this
// check.
if(register && (Get<ComboBox>("AgeBand").SelectedIndex!=4 || Get<CheckBox>("AcceptTerms").IsChecked!=true || Get<CheckBox>("AcknowledgePrivacy").IsChecked!=true)) throw new Exception("This preview is for adults 18+. Read the policies and select both acknowledgements before registering.");
// The name is lowercased before the key path is built, so "Alice" and "alice" share one key file.
// A new key is made only when registering, and it is generated off the UI thread. If the attempt
// was abandoned during that await, no key file is written.
username=username.ToLowerInvariant(); var path=KeyPath(username); string privateKey; if(File.Exists(path)) privateKey=Crypto.Unprotect(File.ReadAllText(path)); else if(register) { Get<TextBlock>("AuthError").Text="Creating your encryption key…"; privateKey=await Task.Run(()=>Crypto.NewKey()); if(authGeneration!=generation||closing)return; File.WriteAllText(path,Crypto.Protect(privateKey)); }
else throw new Exception("This device needs your encryption key. Restore a .illusionkey backup, or sign in on the device where you created the account.");
// The public key sent at registration is derived from the private key loaded or created above.
var body=new Dictionary<string,object>{{"username",username},{"password",pass}}; if(register){body["ageBand"]="18+";body["acceptTerms"]=true;body["acknowledgePrivacy"]=true;body["policyVersion"]=PolicyVersion;body["displayName"]=Get<TextBox>("DisplayNameInput").Text.Trim();body["publicKey"]=Crypto.Public(privateKey);body["registrationCode"]=Get<PasswordBox>("InviteInput").Password;}
var result=await Api("POST",register?"/v1/register":"/v1/login",body,false);
// The key check runs before any field is assigned, so a mismatch leaves the session state
// unchanged. The token and account are encrypted with Crypto.Protect before they are saved. The
// password and invite boxes are cleared only on success.
var user=(Dictionary<string,object>)result["user"]; if(authGeneration!=generation||closing)return; if(Crypto.Public(privateKey)!=(string)user["publicKey"]) throw new Exception("Your local encryption key doesn't match this account. Restore the correct backup."); this.privateKey=privateKey; me=user; token=(string)result["token"]; Pin(me); settings["server"]=server;settings["username"]=username;settings["token"]=Crypto.Protect(token);settings["account"]=Crypto.Protect(json.Serialize(me));settings["lan"]=Get<CheckBox>("LanConsent").IsChecked==true?"true":"false";SaveSettings(); Get<PasswordBox>("PasswordInput").Clear(); Get<PasswordBox>("InviteInput").Clear(); Enter(); await Refresh();
 } finally { Get<Button>("AuthButton").IsEnabled=true; Get<Button>("SwitchAuthButton").IsEnabled=true; Get<Button>("ImportKeyButton").IsEnabled=true; Get<Button>("ImportConnectionButton").IsEnabled=true; }
}
/// <summary>
/// Any failure is treated as offline if it is an HttpRequestException, a TaskCanceledException, or
/// an ApiException with status 500 or above or 429. In that case the cached account is used,
/// provided the local key still matches it. Any other error, or any failure inside that fallback
/// (its catch is empty), stops the timer, cancels sessionStop, clears the session and shows the
/// sign-in overlay.
/// </summary>
async Task LaunchSessionAsync()
{
 if(Setting("token","")=="")return;
 // The key file is chosen by the username the server reports, not by the saved setting.
 Get<Button>("AuthButton").IsEnabled=false;Get<Button>("SwitchAuthButton").IsEnabled=false;Get<Button>("ImportConnectionButton").IsEnabled=false; try{SetServer();token=Crypto.Unprotect(settings["token"]);var profile=(Dictionary<string,object>)(await Api("GET","/v1/me",null,true))["user"];privateKey=Crypto.Unprotect(File.ReadAllText(KeyPath((string)profile["username"])));if(Crypto.Public(privateKey)!=(string)profile["publicKey"])throw new Exception("Restore the correct encryption key for this account.");Pin(profile);me=profile;settings["account"]=Crypto.Protect(json.Serialize(profile));SaveSettings();Enter(); }
 catch(Exception exception) { var apiError=exception as ApiException; bool offline=exception is HttpRequestException || exception is TaskCanceledException || apiError!=null && (apiError.Status>=500 || apiError.Status==429); if(offline && Setting("account","")!=""){try{var cached=json.Deserialize<Dictionary<string,object>>(Crypto.Unprotect(settings["account"]));privateKey=Crypto.Unprotect(File.ReadAllText(KeyPath((string)cached["username"])));if(Crypto.Public(privateKey)!=(string)cached["publicKey"])throw new Exception("Encryption key mismatch.");token=Crypto.Unprotect(settings["token"]);Pin(cached);me=cached;Enter();Connection(false);ShowNotice("Offline workspace · Your recent messages, drafts, and outbox are available. Reconnecting automatically.",false);return;}catch{}} timer.Stop();if(sessionStop!=null)sessionStop.Cancel();token="";me=null;peer=null;Get<Border>("AuthOverlay").Visibility=Visibility.Visible;Get<TextBlock>("AuthError").Text="Sign in to reconnect. Your local encryption key is safe."; }
 finally{Get<Button>("AuthButton").IsEnabled=true;Get<Button>("SwitchAuthButton").IsEnabled=true;Get<Button>("ImportConnectionButton").IsEnabled=true;}
}
async Task SearchUsersAsync()
{
 // A null me means no one is signed in.
 if(me==null)return;
 var authGeneration=generation;
 // A leading "@" is stripped, so "@alice" searches for "alice". The name is then escaped for the
 // query string.
 var nameText=Get<TextBox>("SearchInput").Text.Trim().TrimStart('@');
 var result=await Api("GET","/v1/users?username="+Uri.EscapeDataString(nameText),null,true);
 // The lookup is discarded if the user signed out or the generation changed while the request was
 // in flight.
 if(authGeneration!=generation||me==null)return; await SelectPeer((Dictionary<string,object>)result["user"]);
}
async void ExportKeyClick(object sender,RoutedEventArgs e)
{
 await Guard(BackupKey);
}
/// <summary>
/// Carries the peer fingerprint and the owning window, shared by the fingerprint and mark-verified
/// scopes.
/// </summary>
sealed class VerificationScope
{
 public string peerPrint;
 public Messenger owner;
}
sealed class FingerprintScope
{
 public VerificationScope scope;
 public string fp;
 /// <summary>
 /// Returns the i-th 8-character block: i=2 gives characters 16–23. It throws if fp is shorter than
 /// (i+1)*8.
 /// </summary>
 public string Group(int i){return fp.Substring(i*8,8);}
}
sealed class MarkVerifiedScope
{
 public VerificationScope scope;
 public Button markVerified;
 public void OnMarkVerified(object s,RoutedEventArgs e){scope.owner.Guard(MarkVerifiedAsync);}
 public async Task MarkVerifiedAsync()
 {
 var owner=scope.owner;
 // The current owner.peer is read at click time, and its fingerprint file is overwritten. The
 // button is then disabled so this runs once per dialog.
 File.WriteAllText(owner.VerifiedPath((string)owner.peer["id"]),scope.peerPrint);
 markVerified.Content=owner.T("Verified contact");
 markVerified.IsEnabled=false;
 owner.Get<TextBlock>("ChatSubtitle").Text=owner.ChatSubtitleText(owner.peer);
 }
}
sealed class AppearanceScope
{
 public ComboBox language;
 public string[] themeIds;
 public ComboBox themes;
 public Slider font;
 public ComboBox family;
 public ColorStudio textColor;
 public ColorStudio bubbleColor;
 public CheckBox compact;
 public CheckBox aura;
 public CheckBox motion;
 public CheckBox receipts;
 public Window dialog;
 public Messenger owner;
 public void ThemeChanged(object s,SelectionChangedEventArgs e)
 {
 // The bubble colour resets to the fifth colour of the chosen theme, the same value Save stores as
 // the accent.
 bubbleColor.Hex=ThemeColors[themeIds[themes.SelectedIndex]][4];
 }
 public void Save(object s,RoutedEventArgs e)
 {
 // Falls back to "en" when no language is selected. currentLanguage is set before
 // RelocalizeEverything runs below.
 owner.settings["language"]=Convert.ToString(language.SelectedValue??"en");
 owner.currentLanguage=owner.settings["language"];
 owner.settings["theme"]=themeIds[themes.SelectedIndex];
 owner.settings["chatFont"]=Convert.ToString(family.SelectedItem);
 owner.settings["textColor"]=textColor.Hex;
 // An empty hex removes the key instead of storing an empty value.
 if(bubbleColor.Hex=="")owner.settings.Remove("bubbleColor");else owner.settings["bubbleColor"]=bubbleColor.Hex;
 owner.settings["accent"]=ThemeColors[themeIds[themes.SelectedIndex]][4];
 // The slider value is truncated, so 14.7 is saved as "14".
 owner.settings["font"]=((int)font.Value).ToString();
 owner.settings["compact"]=compact.IsChecked==true?"true":"false";
 owner.settings["aura"]=aura.IsChecked==true?"true":"false";
 owner.settings["motion"]=motion.IsChecked==true?"true":"false";
 owner.settings["receipts"]=receipts.IsChecked==true?"true":"false";
 owner.lastReadSent=0;
 owner.SaveSettings();
 owner.ApplyTheme();
 owner.DrawAura();
 owner.RelocalizeEverything();
 dialog.Close();
 }
 public async void SignOut(object s,RoutedEventArgs e)
 {
 // Sign-out is ignored while a send is in progress.
 if(owner.sending)return;
 dialog.Close();
 await owner.Guard(SignOutAsync);
 }
 async Task SignOutAsync()
 {
 // The local sign-out runs in finally, so it happens even if the server call fails; that exception
 // still reaches Guard.
 try{await owner.Api("POST","/v1/logout",new object(),true);}finally{owner.SignOutLocal();}
 }
}
sealed partial class AccountDialogScope
{
 /// <summary>
 /// Holds the account dialog's controls and its owning window.
 /// </summary>
 public TextBox username;
 public TextBox email;
 public TextBox code;
 public PasswordBox password;
 public Window dialog;
 public Messenger owner;
}
} }
