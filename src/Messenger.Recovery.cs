/*
 * Drives account recovery from the sign-in screen by sending recovery requests and showing their
 * outcome in the owner window's labels. Recovery takes one of two paths: an emailed code checked
 * by the server, or a challenge signed with an encryption key saved on this device. Each handler
 * runs its body inside owner.Guard and calls owner.SetServer before its first request. Verify2FA
 * builds a separate dialog that sends and confirms a recovery email address.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Illusion {
    public partial class Messenger {
    sealed partial class AccountDialogScope {

    public async void DoRecover(object s, RoutedEventArgs e) {
      await owner.Guard(async delegate {
        owner.SetServer();
        // The confirmation text below is shown whenever this call returns, so it does not reveal
        // whether the details matched an account.
        await owner.Api("POST","/v1/recovery/start",new { username=username.Text, email=email.Text },false);
        owner.Get<TextBlock>("AuthError").Text = "If these details match a verified account, a code will arrive shortly.";
      });
    }

    public async void DoReset(object s, RoutedEventArgs e) {
      await owner.Guard(async delegate {
        // Length limits are checked before any request is sent: a 9-character password throws here
        // and the server is never contacted.
        if (password.Password.Length < 10 || password.Password.Length > 128) throw new Exception("Use a password of 10–128 characters.");
        owner.SetServer();
        await owner.Api("POST","/v1/recovery/finish",new { username=username.Text, email=email.Text, code=code.Text, password=password.Password },false);
        // The password box is cleared before the dialog closes, and only the username is copied
        // back to the sign-in form.
        password.Clear(); dialog.Close();
        owner.Get<TextBox>("UsernameInput").Text = username.Text; owner.Get<PasswordBox>("PasswordInput").Clear();
        owner.Get<TextBlock>("AuthError").Text = "Password reset. Sign in with the new password and restore your key if needed.";
      });
    }

    public async void DoKeyReset(object s, RoutedEventArgs e) {
      await owner.Guard(async delegate {
        if (password.Password.Length < 10 || password.Password.Length > 128) throw new Exception("Use a password of 10–128 characters.");
        owner.SetServer();
        // The name is normalised once, so " Alice " becomes "alice", and that same value picks the
        // key file, is sent in both requests and fills UsernameInput.
        string login=username.Text.Trim().ToLowerInvariant(), path=owner.KeyPath(login);
        if (!File.Exists(path)) throw new Exception("No saved encryption key for this username. Restore its .illusionkey backup first.");
        string secret=Crypto.Unprotect(File.ReadAllText(path));
        var record=await owner.Api("POST","/v1/recovery/key/challenge",new { username=login },false);
        string challengeId=(string)record["challengeId"], nonce=(string)record["challenge"];
        // The signature covers challengeId, login, nonce and expiresAt from the challenge
        // response, so the challenge request must come before the finish request.
        string signature=Crypto.SignRecovery(challengeId,login,nonce,Convert.ToInt64(record["expiresAt"]),secret);
        await owner.Api("POST","/v1/recovery/key/finish",new { username=login, challengeId=challengeId, signature=signature, password=password.Password },false);
        password.Clear(); dialog.Close();
        owner.Get<TextBox>("UsernameInput").Text=login; owner.Get<PasswordBox>("PasswordInput").Clear();
        owner.Get<TextBlock>("AuthError").Text="Password reset using your device key. Sign in with the new password.";
      });
    }

    }

    /// <summary>
    /// Unlike the recovery handlers, these email calls pass true as the last Api argument and
    /// report to StatusLabel instead of AuthError.
    /// </summary>
    void Verify2FA() {
      var dlg=new Window(){Title=T("Two-Step Verification"),Width=440,Height=370,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=(System.Windows.Media.Brush)Window.Resources["CardBrush"]};
      var panel=new StackPanel();panel.Children.Add(Caption(T("Enter your email")));var email=new TextBox();panel.Children.Add(email);panel.Children.Add(Caption(T("Verification code")));var code=new TextBox();panel.Children.Add(code);var send=Button(T("Send Code"),null,null);var verify=Button(T("Verify"),Accent,Dark);var close=Button(T("Close"));panel.Children.Add(send);panel.Children.Add(verify);panel.Children.Add(close);dlg.Content=panel;send.Click+=async delegate{await Guard(async delegate{await Api("POST","/v1/email/start",new { email=email.Text },true);Get<TextBlock>("StatusLabel").Text="Verification code sent if the address is eligible.";});};verify.Click+=async delegate{await Guard(async delegate{var record=await Api("POST","/v1/email/verify",new { email=email.Text,code=code.Text },true);dlg.Close();Get<TextBlock>("StatusLabel").Text=T("Recovery email verified: ")+Convert.ToString(record["email"]);});};close.Click+=delegate{dlg.Close();};dlg.ShowDialog();
    }
  }
}
