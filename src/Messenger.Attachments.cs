/*
 * Prepares attachments for the chat window and runs the per-conversation settings dialog.
 * AttachMedia reads a picked file on a worker thread, checks its extension and leading bytes, and
 * stores a kind, MIME type and Base64 payload in pendingMedia. It stores that payload only if
 * conversationVersion has not changed while the work ran. VideoPoster writes MP4 bytes to a
 * temporary file, opens it with a MediaPlayer, renders one early frame into a bitmap at most 320
 * pixels wide, and then deletes the file. ChatOptions loads the shared timer and block state and
 * builds a modal dialog whose handlers compare generation before each request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using KeyConverter = System.Windows.Input.KeyConverter;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace Illusion {
    public partial class Messenger {
        /// <summary>
        /// Returns null when the video does not open within five seconds, reports MediaFailed, or
        /// throws while rendering, so callers must handle a missing poster.
        /// </summary>
        async Task<ImageSource> VideoPoster(byte[] bytes) {
            string dir = Path.Combine(ProfileDir, "playback");
            Directory.CreateDirectory(dir);
            // The GUID in "N" format gives each call its own temporary file, so overlapping calls
            // never write to the same path.
            string file = Path.Combine(dir, "thumb-" + Guid.NewGuid().ToString("N") + ".mp4");
            MediaPlayer player = new MediaPlayer();
            player.ScrubbingEnabled = true;
            player.Volume = 0;
            try {
                File.WriteAllBytes(file, bytes);
                var opened = new TaskCompletionSource<bool>();
                player.MediaOpened += delegate { opened.TrySetResult(true); };
                player.MediaFailed += delegate(object sender, ExceptionEventArgs e) { opened.TrySetResult(false); };
                player.Open(new Uri(file));
                // Whichever finishes first wins: the open signal or a 5000 ms timer.
                var first = await Task.WhenAny(opened.Task, Task.Delay(5000));
                if (first != opened.Task || !opened.Task.Result) {
                    return null;
                }
                // With ScrubbingEnabled set, seeking to 40 ms shows a frame without playback, and
                // the 120 ms pause gives the player time to present it before it is drawn.
                player.Position = TimeSpan.FromMilliseconds(40);
                await Task.Delay(120);
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext draw = visual.RenderOpen()) {
                    // The drawing rectangle keeps the aspect ratio at a width of no more than 320;
                    // a 1920x1080 video draws at 320x180.
                    draw.DrawVideo(player, new Rect(0, 0, Math.Min(320, player.NaturalVideoWidth), Math.Max(1, Math.Min(320, player.NaturalVideoWidth) * (double)player.NaturalVideoHeight / Math.Max(1, player.NaturalVideoWidth))));
                }
                int width = Math.Min(320, player.NaturalVideoWidth == 0 ? 320 : player.NaturalVideoWidth);
                // Zero natural sizes fall back to 320x180; a 640x480 video gives 320 by
                // 320*480/640 = 240, and the height never drops below 1.
                int height = (int)Math.Max(1d, width * (double)(player.NaturalVideoHeight == 0 ? 180 : player.NaturalVideoHeight) / (player.NaturalVideoWidth == 0 ? 320 : player.NaturalVideoWidth));
                RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                target.Render(visual);
                // Freezing makes the bitmap read-only so it can be shared across threads.
                target.Freeze();
                return target;
            } catch {
                return null;
            } finally {
                // Cleanup errors are swallowed so they never replace the returned poster or the
                // null result.
                try { player.Close(); } catch {}
                try { File.Delete(file); } catch { }
            }
        }

        async void AttachFile() {
            await Guard(AttachMedia);
        }
        async Task AttachMedia() {
            // Nothing happens unless both a current user and a chat partner are set.
            if (me == null || peer == null) {
                return;
            }
            OpenFileDialog picker = new OpenFileDialog();
            picker.Filter = "Supported files|*.png;*.jpg;*.jpeg;*.mp4;*.wav;*.mp3;*.txt;*.md|All files|*.*";
            if (picker.ShowDialog(Window) != true) {
                return;
            }
            // The 4 MB cap (4,194,304 bytes) is checked before any bytes are read.
            if (new FileInfo(picker.FileName).Length > 4 * 1024 * 1024) {
                throw new Exception("Choose a file up to 4 MB.");
            }
            // The conversation counter is captured here so a result prepared for an earlier
            // conversation can be thrown away after the await.
            int selected = conversationVersion;
            string chosenFile = picker.FileName;
            Dictionary<string, object> prepared = await Task.Run(delegate {
                string extension = Path.GetExtension(chosenFile).ToLowerInvariant();
                if (extension == ".mp4") {
                    byte[] bytes = File.ReadAllBytes(chosenFile);
                    // An MP4 file carries the box type "ftyp" in bytes 4 to 7, so files shorter
                    // than 12 bytes or with other bytes there are rejected.
                    if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 4, 4) != "ftyp") {
                        throw new Exception("Choose a valid MP4 video.");
                    }
                    return new Dictionary<string, object> { {"kind", "video"}, {"mime", "video/mp4"}, {"data", Convert.ToBase64String(bytes)} };
                }
                if (extension == ".wav" || extension == ".mp3") {
                    byte[] bytes = File.ReadAllBytes(chosenFile);
                    // A WAV file must start with "RIFF" and carry "WAVE" at offset 8.
                    bool wav = extension == ".wav" && bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WAVE";
                    // An MP3 file is accepted if it begins with an ID3 tag or with a frame sync:
                    // 0xFF followed by a byte whose top three bits are set.
                    bool mp3 = extension == ".mp3" && ((bytes.Length >= 3 && Encoding.ASCII.GetString(bytes, 0, 3) == "ID3") || (bytes.Length >= 2 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0));
                    if (!wav && !mp3) {
                        throw new Exception("Choose a valid WAV or MP3 audio file.");
                    }
                    return new Dictionary<string, object> { {"kind", "audio"}, {"mime", wav ? "audio/wav" : "audio/mpeg"}, {"data", Convert.ToBase64String(bytes)} };
                }
                if (extension == ".txt" || extension == ".md") {
                    // Text and Markdown have a tighter cap of 200 KB (204,800 bytes).
                    if (new FileInfo(chosenFile).Length > 200 * 1024) {
                        throw new Exception("Choose a text or Markdown file up to 200 KB.");
                    }
                    byte[] bytes = File.ReadAllBytes(chosenFile);
                    string text;
                    // This decoder throws on invalid UTF-8, and that error is turned into the
                    // user-facing message.
                    try { text = new UTF8Encoding(false, true).GetString(bytes); }
                    catch { throw new Exception("Choose a valid text or Markdown file."); }
                    // Because && binds tighter than ||, this rejects any control character other
                    // than newline, carriage return or tab, and separately rejects DEL (127).
                    foreach (char c in text) { if (c < ' ' && c != '\n' && c != '\r' && c != '\t' || c == 127) { throw new Exception("Choose a valid text or Markdown file."); } }
                    return new Dictionary<string, object> { {"kind", "file"}, {"mime", extension == ".md" ? "text/markdown" : "text/plain"}, {"data", Convert.ToBase64String(bytes)} };
                }
                // Every other extension is treated as an image. PrepareImage's result is split at
                // its first comma, like a data URL, and the payload is labelled image/jpeg
                // whatever the source format.
                string url = PrepareImage(chosenFile, 1600, 1600, 4 * 1024 * 1024);
                byte[] imageBytes = Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1));
                return new Dictionary<string, object> { {"kind", "photo"}, {"mime", "image/jpeg"}, {"data", Convert.ToBase64String(imageBytes)} };
            });
            // If the user switched conversations or signed out while the file was being prepared,
            // the result is dropped.
            if (selected != conversationVersion || me == null) {
                return;
            }
            // A new attachment replaces any pending one rather than adding to it.
            pendingMedia = prepared;
            UpdateAttachment();
        }
        async void OpenChatOptions() {
            await Guard(ChatOptions);
        }
        async Task ChatOptions() {
            if (peer == null || me == null) {
                return;
            }
            Dictionary<string, object> user = peer;
            string id = (string)user["id"];
            // The generation snapshot lets the method and its button handlers detect that the
            // session changed while a request was in flight.
            int gen = generation;
            Dictionary<string, object> response = await Api("GET", "/v1/chat-settings?peer=" + id, null, true);
            if (gen != generation) {
                return;
            }
            // The server's timer is cached per peer id before the dialog is built.
            chatTimers[id] = Convert.ToInt32(response["ttlSeconds"]);
            StackPanel panel = new StackPanel();
            panel.Children.Add(Label(T("Conversation with") + " @" + user["username"], 18));
            Button profile = new Button();
            profile.Content = T("View profile");
            panel.Children.Add(profile);
            profile.Click += delegate { ShowProfile(user, false); };
            panel.Children.Add(Label("Automatically delete new messages", 13));
            ComboBox timerChoice = new ComboBox();
            timerChoice.ItemsSource = Array.ConvertAll(TimerNames, delegate(string name) { return TimerLabel(name); });
            // IndexOf gives -1 when the server's value is not in ChatTimers, which leaves the
            // combo box with nothing selected.
            timerChoice.SelectedIndex = Array.IndexOf(ChatTimers, chatTimers[id]);
            timerChoice.Margin = new Thickness(0, 0, 0, 10);
            panel.Children.Add(timerChoice);
            panel.Children.Add(Label("Either participant can change this shared timer. It applies to messages sent afterward, starting when the relay accepts them. Expired content is removed from the relay and this app's cache. Copies, screenshots and backups cannot be recalled.", 13));
            Button save = new Button();
            save.Content = T("Save chat timer");
            panel.Children.Add(save);
            TextBlock status = Label("", 13);
            panel.Children.Add(status);
            Button block = new Button();
            block.Content = (bool)response["blocked"] ? "Unblock this user" : "Block this user";
            // Blocking and reporting are disabled when the conversation is with the user's own
            // account.
            block.IsEnabled = id != (string)me["id"];
            block.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(block);
            Button report = new Button();
            report.Content = T("Report profile");
            report.IsEnabled = id != (string)me["id"];
            report.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(report);
            Window dialog = Dialog("Chat settings", panel);
            report.Click += delegate { ReportDialog(user, null, null); };
            save.Click += async delegate {
                save.IsEnabled = false;
                try {
                    // A stale generation closes the dialog without sending anything.
                    if (gen != generation) {
                        dialog.Close();
                        return;
                    }
                    await Api("PUT", "/v1/chat-settings", new { peer = id, ttlSeconds = ChatTimers[timerChoice.SelectedIndex] }, true);
                    // The local cache changes only after the PUT succeeds, so a failed save leaves
                    // the earlier timer in place.
                    chatTimers[id] = ChatTimers[timerChoice.SelectedIndex];
                    UpdateTimerHint();
                    dialog.Close();
                } catch (Exception error) {
                    status.Text = error.Message;
                } finally {
                    save.IsEnabled = true;
                }
            };
            block.Click += async delegate {
                block.IsEnabled = false;
                try {
                    if (gen != generation) {
                        dialog.Close();
                        return;
                    }
                    // This sends the opposite of the blocked state read when the dialog opened;
                    // the dialog closes on success, so the stale label is never shown again.
                    await Api("PUT", "/v1/block", new { peer = id, blocked = !(bool)response["blocked"] }, true);
                    dialog.Close();
                } catch (Exception error) {
                    status.Text = error.Message;
                    // The button is re-enabled only on failure, because success closes the dialog.
                    block.IsEnabled = true;
                }
            };
            // All handlers are attached before this modal call, which returns only when the dialog
            // closes.
            dialog.ShowDialog();
        }
    }
}
