/*
 * Turns the composer's text and optional attachment into an encrypted envelope, queues it in a
 * persisted outbox, then posts queued entries to the server in order. Send validates the input and
 * seals any attachment with its own keys. It encrypts the body off the UI thread, appends and
 * saves the entry, clears the composer and calls FlushOutbox. FlushOutbox skips if its gate is
 * already held and always posts the oldest entry first. Both methods capture the shared generation
 * counter before awaiting and stop without changing the outbox if it has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO.IsolatedStorage;
using System.Net.Security;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Illusion {
    public partial class Messenger {
        /// <summary>
        /// The limit checks throw before sending is set, so a rejected message leaves the button
        /// usable.
        /// </summary>
        private async Task Send() {
            if (peer == null || me == null || sending) return;
            string text = Get<TextBox>("Composer").Text;
            string trimmed = text.Trim();
            if (trimmed == "" && pendingMedia == null) return;
            if (trimmed.Length > 2000) throw new Exception("Keep each message under 2,000 characters.");
            if (outbox.Count >= 100) throw new Exception("Your outbox has 100 messages. Reconnect to deliver them before adding more.");

            sending = true;
            Get<Button>("SendButton").IsEnabled = false;
            int gen = generation;
            var senderId = (string)me["id"];
            var recipientId = (string)peer["id"];
            var peerKey = (string)peer["publicKey"];
            var ownKey = privateKey;
            const int maxOutboxBytes = 8000000;
            var clientId = Guid.NewGuid().ToString();
            var localReply = reply;
            var localMedia = pendingMedia; var attachedMedia = localMedia;
            var viewOnce = Get<CheckBox>("ViewOnceCheck").IsChecked == true;
            Dictionary<string, object> localMediaPreview = null;
            if (localMedia != null) {
                // The attachment's key, IV, MAC key and MAC go only into the preview, which is
                // encrypted inside the envelope. The outbox entry carries just the sealed
                // ciphertext, so the posted media field holds no keys.
                byte[] source = Convert.FromBase64String(Str(localMedia, "data"));
                string mediaKey, iv, macKey, mac;
                byte[] cipher = Crypto.SealMedia(source, out mediaKey, out iv, out macKey, out mac);
                localMediaPreview = new Dictionary<string, object>() {
                    { "kind", "sealed" }, { "mime", Str(localMedia, "mime") }, { "key", mediaKey }, { "iv", iv }, { "macKey", macKey }, { "mac", mac }
                };
                localMedia = new Dictionary<string, object>() {
                    { "kind", "sealed" }, { "mime", Str(localMedia, "mime") }, { "data", Convert.ToBase64String(cipher) }
                };
            }
            // This throw sits outside the try/finally, so the flag and button have to be restored
            // by hand here.
            if (viewOnce && senderId == recipientId) {
                sending = false; Get<Button>("SendButton").IsEnabled = true;
                throw new Exception("View once is for messages to someone else.");
            }
            // With no timer stored for this chat, ttl falls back to 0.
            int ttl = chatTimers.TryGetValue(recipientId, out ttl) ? ttl : 0;
            var policy = new Dictionary<string, object>() { { "viewOnce", viewOnce }, { "ttlSeconds", ttl } };
            var content = json.Serialize(new Dictionary<string, object>() {
                { "format", "illusion.message.v2" }, { "text", trimmed }, { "reply", localReply }, { "media", localMediaPreview }
            });
            Dictionary<string, object> envelope;
            try {
                // Encryption runs on a worker thread using values copied out before the await, so
                // later UI changes cannot alter what is sealed.
                envelope = await Task.Run(() => Crypto.Encrypt(content, senderId, recipientId, clientId, ownKey, peerKey, policy));
                // Returning here skips adding to the outbox and skips the final flush; the finally
                // still resets sending.
                if (gen != generation || me == null) return;
                var entry = new Dictionary<string, object>() {
                    { "senderId", senderId }, { "recipientId", recipientId }, { "clientId", clientId }, { "envelope", envelope }, { "media", localMedia }, { "viewOnce", viewOnce }, { "createdAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
                };
                // The limit is measured on serialized string lengths. For example, 7,990,000
                // already queued plus a 20,000 entry gives 8,010,000, which is over 8,000,000 and
                // rejected.
                if (outbox.Sum(m => json.Serialize(m).Length) + json.Serialize(entry).Length > maxOutboxBytes)
                    throw new Exception("Your encrypted outbox is full (8 MB). Reconnect before adding another attachment.");
                outbox.Add(entry);
                // If saving fails, the entry is removed again so the in-memory outbox matches what
                // was persisted.
                try { SaveLocalState(); }
                catch { outbox.Remove(entry); throw; }
                // Caching under sender and client id lets the sender's own copy display before the
                // server assigns an id. View-once messages show only a placeholder.
                decoded[senderId + "|" + clientId] = new Content { Text = viewOnce ? "View-once message" : trimmed, Reply = viewOnce ? null : localReply, Media = viewOnce ? null : LocalMedia(localMediaPreview, localMedia) };
                // A draft is dropped only if it still equals the sent text, so edits made during
                // encryption survive.
                if (drafts.ContainsKey(recipientId) && drafts[recipientId] == text) drafts.Remove(recipientId);
                replyDrafts.Remove(recipientId);
                // The composer is cleared only when the same chat is open and its text is
                // unchanged since sending began.
                if (peer != null && (string)peer["id"] == recipientId && Get<TextBox>("Composer").Text == text) {
                    Get<TextBox>("Composer").Clear();
                    reply = null;
                    // The reference check keeps an attachment picked during encryption instead of
                    // discarding it.
                    if (ReferenceEquals(pendingMedia, attachedMedia)) pendingMedia = null;
                    UpdateAttachment();
                    Get<CheckBox>("ViewOnceCheck").IsChecked = false;
                    UpdateReply(); UpdateMessageViews(true, false, true);
                }
                SaveLocalState();
                Get<TextBlock>("ComposerHint").Text = sessionConnected ? "◇  Sending securely…" : "◇  Queued safely · sends when reconnected";
            } finally {
                sending = false;
                Get<Button>("SendButton").IsEnabled = true;
            }
            // Flushing starts after the finally, so the send button is usable again while delivery
            // runs.
            await FlushOutbox();
        }

        private async Task FlushOutbox() {
            // WaitAsync(0) does not wait. A second caller returns at once, and the running loop
            // picks up new entries because it rereads the outbox count each pass.
            if (me == null || !await outboxGate.WaitAsync(0)) return;
            int gen = generation;
            try {
                while (outbox.Count > 0 && gen == generation && me != null && !closing) {
                    // Always taking the head keeps delivery in queue order; any failure breaks out
                    // and leaves that entry first.
                    var item = outbox[0];
                    activeSend = (string)item["clientId"];
                    try {
                        var sent = await Api("POST", "/v1/messages", new { recipientId = item["recipientId"], clientId = item["clientId"], envelope = item["envelope"], media = item.ContainsKey("media") ? item["media"] : null }, true);
                        // Returning before Remove keeps the entry queued for a later flush; the
                        // finally still frees the gate.
                        if (gen != generation || me == null) return;
                        var saved = (Dictionary<string, object>)sent["message"];
                        outbox.Remove(item);
                        // Otherwise the server's expiresAt, or 0 when absent, becomes the cached
                        // content's deadline.
                        if (Once(saved)) decoded[ContentKey(saved)] = new Content { Text = "View-once message" };
                        else if (decoded.ContainsKey(ContentKey(saved))) decoded[ContentKey(saved)].Deadline = saved.ContainsKey("expiresAt") ? Convert.ToInt64(saved["expiresAt"]) : 0;
                        var friendId = (string)item["recipientId"];
                        // The id check stops a message already present in history from being
                        // appended twice.
                        if (!history.ContainsKey(friendId)) history[friendId] = new List<Dictionary<string, object>>();
                        // Keep one copy per server id.
                        if (!history[friendId].Any(m => Convert.ToInt64(m["id"]) == Convert.ToInt64(saved["id"])))
                            history[friendId].Add(saved);
                        // The visible message list is updated only when this recipient's chat is
                        // open.
                        if (peer != null && (string)peer["id"] == friendId) {
                            messages[Convert.ToInt64(saved["id"])] = saved;
                            UpdateMessageViews(AtBottom(), false, true);
                        }
                        Get<TextBlock>("ComposerHint").Text = "◇  " + T("Encrypted attachment");
                    }
                    catch (ApiException e) {
                        // A 401 propagates to the caller; the finally still clears activeSend and
                        // releases the gate.
                        if (e.Status == 401) throw;
                        // Server errors and 429 mark the connection down; other statuses only show
                        // a notice and keep the entry.
                        if (e.Status >= 500 || e.Status == 429) Connection(false);
                        ShowNotice("Message remains in your outbox: " + e.Message);
                        break;
                    }
                    catch (OperationCanceledException) { if (gen == generation && !closing && sessionStop != null) { Connection(false); break; } else break; }
                    catch { if (gen == generation && !closing) { Connection(false); ShowNotice("Your message is queued safely. It will retry after the connection returns."); } break; }
                }
            } finally { activeSend = ""; outboxGate.Release(); }
        }
    }
}
