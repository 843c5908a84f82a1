/*
 * Account dialogs for the messenger window: Gmail recovery verification, saving and restoring a
 * password-protected encryption key backup, and a live-preview profile editor. Each dialog is
 * built in code from StackPanels and opened modally through Dialog. Server calls go through Api,
 * and the updated user dictionary replaces the shared me field. That dictionary is then written
 * into settings["account"] through Crypto.Protect and persisted with SaveSettings. The restore
 * path writes the key to KeyPath(username) so that a later sign-in can use it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
namespace Illusion {
    public partial class Messenger {
        /// <summary>
        /// Being async void, exceptions in the button handlers below are not caught here; only the
        /// failure of the initial status request is reported, in StatusLabel.
        /// </summary>
        async void ShowRecoverySettings() {
            if (me == null) return;
            Dictionary<string, object> emailStatus;
            try {
                emailStatus = await Api("GET", "/v1/email/status", null, true);
            } catch (Exception ex) { Get<TextBlock>("StatusLabel").Text = ex.Message; return; }
            var box = new StackPanel();
            // A missing "verified" key counts as unverified, so the flow falls through to the
            // availability check.
            bool verified = emailStatus.ContainsKey("verified") && Convert.ToBoolean(emailStatus["verified"]);
            box.Children.Add(Label(verified ? "Recovery Gmail is already verified: " + Convert.ToString(emailStatus["email"]) : "Verify a Gmail address to enable password recovery. It is used only for account security codes.", 13));
            if (verified) { Dialog("Account recovery", box).ShowDialog(); return; }
            // Without an "available" flag set to true, the dialog only explains the device-key and
            // backup alternatives and offers no input.
            if (!emailStatus.ContainsKey("available") || !Convert.ToBoolean(emailStatus["available"])) {
                box.Children.Add(Label("Gmail recovery is not configured on this Illusion server yet. You can reset your password with the device key saved on this device or restore a .illusionkey backup.", 13));
                Dialog("Account recovery", box).ShowDialog(); return;
            }
            var dialog = default(Window); var email = new TextBox { MaxLength = 254 }; var code = new TextBox { MaxLength = 6 };
            box.Children.Add(Label("Gmail address", 13)); box.Children.Add(email);
            var send = new Button { Content = T("Send verification code"), Margin = new Thickness(0, 10, 0, 6) };
            box.Children.Add(send); box.Children.Add(Label("Six-letter code", 13)); box.Children.Add(code);
            var verify = new Button { Content = T("Verify Gmail"), Background = (Brush)Window.Resources["Accent"], Margin = new Thickness(0, 12, 0, 0) };
            box.Children.Add(verify); dialog = Dialog("Connect Gmail for account recovery", box);
            // The confirmation wording is the same whatever the server does with the address, so
            // the dialog does not reveal whether it is usable.
            send.Click += async (s, e) => { await Api("POST", "/v1/email/verification/start", new { email = email.Text }, true); MessageBox.Show(dialog, T("If the Gmail address can be used, a six-letter code has been sent.")); };
            verify.Click += async (s, e) => {
                var result = await Api("POST", "/v1/email/verification/complete", new { email = email.Text, code = code.Text }, true);
                // The returned user replaces me, and the serialized copy in settings is refreshed
                // so the stored account matches the verified state.
                me = (Dictionary<string, object>)result["user"]; settings["account"] = Crypto.Protect(json.Serialize(me)); SaveSettings(); UpdateSelfProfile(); MessageBox.Show(dialog, T("Gmail verified and account recovery is ready.")); dialog.Close();
            }; dialog.ShowDialog();
        }
        /// <summary>
        /// The backup file holds the Crypto.Backup output plus username and server, which
        /// RestoreKeyWithPassword reads back.
        /// </summary>
        async Task BackupKey() {
            if (me == null) return;
            string password = BackupPassword("Protect your key backup"); if (password == null) return;
            var picker = new SaveFileDialog { Filter = "Illusion key backup|*.illusionkey", FileName = "Illusion-" + me["username"] + ".illusionkey" };
            if (picker.ShowDialog(Window) != true) return;
            // Copies privateKey, the username and server into locals before the background task so
            // the task does not read the fields while it runs.
            string key = privateKey, who = (string)me["username"], address = server;
            var value = await Task.Run(() => Crypto.Backup(key, password));
            value["username"] = who; value["server"] = address; File.WriteAllText(picker.FileName, json.Serialize(value));
            Get<TextBlock>("StatusLabel").Text = "Encryption key backup saved. Keep the file and password safe.";
        }
        /// <summary>
        /// Exceptions are thrown to the caller as user-facing messages. Success is reported in
        /// AuthError, which suggests this runs from the sign-in screen.
        /// </summary>
        async Task RestoreKeyWithPassword() {
            SetServer();
            // The username is trimmed and lower-cased before comparison, so "Alice " matches a
            // backup stored as "alice".
            string who = Get<TextBox>("UsernameInput").Text.Trim().ToLowerInvariant();
            if (who == "") throw new Exception("Enter your server address and username before restoring a key.");
            var picker = new OpenFileDialog { Filter = "Illusion key backup|*.illusionkey" };
            if (picker.ShowDialog(Window) != true) return;
            // Files larger than 20000 bytes are rejected before any parsing.
            if (new FileInfo(picker.FileName).Length > 20000) throw new Exception("Invalid key file.");
            var backup = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(picker.FileName));
            if ((string)backup["username"] != who) throw new Exception("This backup belongs to a different username.");
            // A server mismatch is not fatal; the user can confirm, and any other answer cancels
            // without asking for the password.
            if ((string)backup["server"] != server && MessageBox.Show(Window, T("Restore this key backup for this address? Sign-in will check that it matches the account."), T("Restore for a different address"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            string password = BackupPassword("Restore your encryption key"); if (password == null) return;
            string restored = await Task.Run(() => Crypto.Restore(backup, password));
            // Overwrites any existing key file for this username with the protected restored key.
            File.WriteAllText(KeyPath(who), Crypto.Protect(restored));
            Get<TextBlock>("AuthError").Text = T("Key restored. You can sign in.");
        }
        /// <summary>
        /// The editor writes every control change into the profile dictionary p and rebuilds the
        /// preview. Nothing is sent until Publish profile is clicked.
        /// </summary>
        void EditProfile() {
            if (me == null) return;
            // Snapshot of generation; the save handler compares against it before and after the
            // request and abandons the save if it has changed.
            int gen = generation;
            var user = me;
            var p = ProfileOf(me);
            var box = new StackPanel();
            var name = new TextBox { Text = Convert.ToString(me["displayName"]), MaxLength = 64 };
            var bio = new TextBox { Text = Convert.ToString(p["bio"]), MaxLength = 180, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
            var accent = new ColorStudio();
            var color = new ColorStudio();
            accent.Hex = Convert.ToString(p["accent"]);
            color.Hex = Convert.ToString(p["textColor"]);
            var font = new ComboBox();
            foreach (string value in new[] { "Segoe UI", "Arial", "Times New Roman", "Courier New" }) {
                font.Items.Add(value);
            }
            font.SelectedItem = Convert.ToString(p["font"]);
            if (font.SelectedItem == null) font.SelectedIndex = 0;
            var effect = new ComboBox();
            foreach (string value in ProfileEffects) {
                effect.Items.Add(value);
            }
            effect.SelectedItem = Convert.ToString(p["effect"]);
            if (effect.SelectedItem == null) effect.SelectedIndex = 0;

            var preview = new StackPanel();
            var status = new TextBlock { Foreground = Foreground("MutedText"), Margin = new Thickness(0, 0, 0, 8) };
            var save = new Button { Content = T("Publish profile"), Background = (Brush)Window.Resources["Accent"], Margin = new Thickness(0, 12, 0, 0) };
            Window dialog = null;
            // Rebuilds the whole preview on each call. The displayed name falls back to "Your
            // name" when blank, but only in the preview copy; the upload sends name.Text as typed.
            Action render = () => {
                p["bio"] = bio.Text;
                p["accent"] = accent.Hex;
                p["textColor"] = color.Hex;
                // A null selection stores the first listed default rather than null.
                p["font"] = font.SelectedItem ?? "Segoe UI";
                p["effect"] = effect.SelectedItem ?? "None";
                // Copies the user dictionary so that changing displayName and profile for the
                // preview leaves user untouched.
                var source = new Dictionary<string, object>(user);
                source["displayName"] = string.IsNullOrWhiteSpace(name.Text) ? "Your name" : name.Text;
                source["profile"] = p;
                preview.Children.Clear();
                preview.Children.Add(Label("LIVE PREVIEW", 11));
                DecorateProfile(preview, source);
                preview.Children.Add(Label(T("This is how signed-in people see your public profile. No changes are uploaded until you choose Publish profile."), 13));
            };
            // Every edit re-renders immediately, giving the live preview.
            name.TextChanged += (s, e) => render(); bio.TextChanged += (s, e) => render(); accent.Changed += (s, e) => render();
            color.Changed += (s, e) => render(); font.SelectionChanged += (s, e) => render(); effect.SelectionChanged += (s, e) => render();

            var avatar = new Button { Content = T("Choose profile photo"), Margin = new Thickness(0, 6, 0, 0) };
            avatar.Click += async (s, e) => {
                try {
                    var picker = new OpenFileDialog { Filter = "Picture|*.png;*.jpg;*.jpeg" };
                    if (picker.ShowDialog(dialog) != true) return;
                    // Image preparation runs off the UI thread. Its result replaces p["avatar"],
                    // and errors appear in the dialog's status line.
                    p["avatar"] = await Task.Run(() => PrepareImage(picker.FileName, 256, 256, 256000));
                    render();
                } catch (Exception ex) { status.Text = ex.Message; }
            };
            var banner = new Button { Content = T("Choose profile banner"), Margin = new Thickness(0, 6, 0, 0) };
            banner.Click += async (s, e) => {
                try {
                    var picker = new OpenFileDialog { Filter = "Picture|*.png;*.jpg;*.jpeg" };
                    if (picker.ShowDialog(dialog) != true) return;
                    p["banner"] = await Task.Run(() => PrepareImage(picker.FileName, 1000, 400, 256000));
                    render();
                } catch (Exception ex) { status.Text = ex.Message; }
            };
            var clear = new Button { Content = T("Remove photos"), Margin = new Thickness(0, 6, 0, 0) };
            // Clearing stores empty strings rather than removing the keys, so both fields are
            // still present when the profile is sent.
            clear.Click += (s, e) => { p["avatar"] = ""; p["banner"] = ""; render(); };
            save.Click += async (s, e) => {
                // The button stays disabled while a save is in flight to block duplicate requests;
                // finally re-enables it on success, failure or early return.
                save.IsEnabled = false;
                try {
                    // If generation changed or the user signed out after the dialog opened, the
                    // dialog closes without uploading.
                    if (gen != generation || me == null) { dialog.Close(); return; }
                    // Syncs p with the current control values before sending.
                    render();
                    var r = await Api("PUT", "/v1/profile", new { displayName = name.Text, profile = p }, true);
                    // A generation change during the request drops the response instead of
                    // applying it.
                    if (gen != generation) return;
                    me = (Dictionary<string, object>)r["user"];
                    UpdateSelfProfile();
                    // The contacts entry for the user's own id is replaced so chat views show the
                    // new profile, and UpdateChats then redraws the list from latestChats.
                    contacts[(string)me["id"]] = me;
                    settings["account"] = Crypto.Protect(json.Serialize(me));
                    SaveSettings();
                    UpdateChats(latestChats);
                    dialog.Close();
                } catch (Exception ex) { status.Text = ex.Message; }
                finally { save.IsEnabled = true; }
            };
            dialog = Dialog("Profile designer (Sims - add some creative flair)", box);
            // Clears the preview children when the dialog closes.
            dialog.Closed += (s, e) => preview.Children.Clear();
            box.Children.Add(Label("Name and public bio", 12)); box.Children.Add(name); box.Children.Add(bio);
            box.Children.Add(Label("Accent and post-text colors", 12)); box.Children.Add(accent); box.Children.Add(color);
            box.Children.Add(Label("Font and effect", 12)); box.Children.Add(font); box.Children.Add(effect);
            box.Children.Add(Label("Global banner and photo", 12)); box.Children.Add(avatar); box.Children.Add(banner); box.Children.Add(clear);
            box.Children.Add(status); box.Children.Add(preview); box.Children.Add(save);
            // Renders once before opening so the preview is populated from the start; ShowDialog
            // blocks until the dialog closes.
            render(); dialog.ShowDialog();
        }
    }
}
