/*
 * Opens a conversation, pulls newer messages, pages in older ones, reports reads and decrypts rows
 * off the UI thread. SwitchPeer resets the per-chat state, restores the draft and reply, shows
 * saved history and pending outbox items, then calls FetchConversation. FetchConversation and
 * LoadOlder both decode rows through DecodeMessages before merging them into messages by id, then
 * copy the result into history and set dirtyLocal. After each await, the captured generation and
 * conversationVersion are compared with the current values, so a reply that arrives after a chat
 * or session switch is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Web.Script.Serialization;

namespace Illusion
{
    public partial class Messenger
    {
        async Task SwitchPeer(Dictionary<string, object> user)
        {
            // Re-selecting the open peer returns early, so its draft, scroll position and loaded
            // rows are left alone.
            if (me == null || peer != null && (string)peer["id"] == (string)user["id"]) return;
            // The outgoing chat's draft must be captured and saved before peer changes; otherwise
            // the text would be filed under the new peer.
            CaptureDraft();
            SaveLocalState();
            Pin(user);
            peer = user; string peerId = (string)user["id"];
            contacts[peerId] = user;
            lastPeer = peerId;
            // Bumping conversationVersion makes any fetch, older load or read request still
            // running for the previous chat discard its result.
            conversationVersion++;
            lastReadSent = 0;
            readThrough = 0;
            pendingMedia = null;
            UpdateAttachment();
            Get<CheckBox>("ViewOnceCheck").IsChecked = false;
            messages.Clear(); views.Clear(); emptyMessage = null;
            var list = Get<StackPanel>("MessageList");
            while (list.Children.Count > 1) list.Children.RemoveAt(1);
            restoringDraft = true;
            Get<TextBox>("Composer").Text = drafts.ContainsKey(peerId) ? drafts[peerId] : "";
            restoringDraft = false;
            reply = replyDrafts.ContainsKey(peerId) ? replyDrafts[peerId] : null;
            UpdateReply();
            // When the peer id equals the user's own id, the chat is titled Saved messages instead
            // of by display name.
            Get<TextBlock>("ChatTitle").Text = peerId == (string)me["id"] ? T("Saved messages") : (string)user["displayName"];
            Get<TextBlock>("ChatSubtitle").Text = ChatSubtitleText(user);
            Get<StackPanel>("EmptyState").Visibility = Visibility.Collapsed;
            Get<ScrollViewer>("MessageScroll").Visibility = Visibility.Visible;
            Get<Border>("ComposerPanel").Visibility = Visibility.Visible;
            Get<Button>("VerifyButton").Visibility = Visibility.Visible;
            Get<Button>("NewMessagesButton").Visibility = Visibility.Collapsed;
            CloseSearch();
            if (history.ContainsKey(peerId)) {
                foreach (var row in history[peerId]) messages[Convert.ToInt64(row["id"])] = row;
                await DecodeMessages(history[peerId], user);
            }
            // Saved history may not reach back to the first message, so it offers older ones until
            // an older load finds nothing more; with nothing saved, the full fetch below decides.
            Get<Button>("OlderButton").Visibility = messages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Outbox entries for this peer are decoded so unsent messages can be shown, but they
            // are not added to messages.
            await DecodeMessages(outbox.Where(m => (string)m["recipientId"] == peerId).ToArray(), user);
            UpdateMessageViews(true);
            SaveLocalState();
            UpdateChats(latestChats);
            try {
                // With nothing cached, initial is true, so the fetch starts from the beginning and
                // its hasMore sets the older button.
                await FetchConversation(messages.Count == 0);
            } catch (Exception ex) {
                // A 401 goes up to the caller, while other failures mark the connection down and
                // keep the cached view.
                if (ex is ApiException && ((ApiException)ex).Status == 401) throw;
                Connection(false);
                ShowNotice("Showing messages saved on this device. Reconnecting automatically.");
            }
            Get<TextBox>("Composer").Focus();
        }

        async Task FetchConversation(bool initial)
        {
            if (peer == null || me == null) return;
            string peerId = (string)peer["id"];
            var user = peer;
            int generation = this.generation, version = conversationVersion;
            // Example: with cached ids up to 42 and initial false, after is 42 and only newer rows
            // are requested.
            long after = initial || messages.Count == 0 ? 0 : messages.Keys.Last();
            var data = await Api("GET", "/v1/messages?peer=" + peerId + (after > 0 ? "&after=" + after : ""));
            if (generation != this.generation || version != conversationVersion || peer == null) return;
            if (data.ContainsKey("ttlSeconds")) { chatTimers[peerId] = Convert.ToInt32(data["ttlSeconds"]); UpdateTimerHint(); }
            // Ids the server reports as removed are pruned from the cache before new rows are
            // merged.
            if (data.ContainsKey("removedIds")) RemoveFromCache((data["removedIds"] as IEnumerable).Cast<object>().Select(Convert.ToInt64));
            var rows = ((IEnumerable)data["messages"]).Cast<Dictionary<string, object>>().Where(m => !Removed(m)).ToArray();
            await DecodeMessages(rows, user);
            if (generation != this.generation || version != conversationVersion || peer == null) return;
            bool atBottom = AtBottom();
            foreach (var row in rows) {
                messages[Convert.ToInt64(row["id"])] = row;
                // A confirmed row replaces its outbox entry when sender, recipient and clientId
                // match and the envelope signatures match; view-once rows skip the signature
                // check.
                var pending = outbox.FirstOrDefault(m => (string)m["senderId"] == (string)row["senderId"] && (string)m["recipientId"] == (string)row["recipientId"] && (string)m["clientId"] == (string)row["clientId"] && (Once(row) || (string)((Dictionary<string, object>)m["envelope"])["signature"] == (string)((Dictionary<string, object>)row["envelope"])["signature"]));
                // For a matched view-once row, its decoded text is replaced with a placeholder.
                if (pending != null) { outbox.Remove(pending); if (Once(row)) decoded[ContentKey(row)] = new Content { Text = "View-once message" }; }
            }
            // A response without readThrough resets it to 0.
            readThrough = data.ContainsKey("readThrough") ? Convert.ToInt64(data["readThrough"]) : 0;
            if (initial || after == 0)
                Get<Button>("OlderButton").Visibility = (bool)data["hasMore"] ? Visibility.Visible : Visibility.Collapsed;
            TrimConversation(false);
            UpdateMessageViews(initial || atBottom);
            // The new-messages button appears only on a follow-up fetch that brings rows from the
            // peer while the user is scrolled up.
            if (rows.Any(m => (string)m["senderId"] != (string)me["id"]) && !atBottom && !initial)
                Get<Button>("NewMessagesButton").Visibility = Visibility.Visible;
            history[peerId] = messages.Values.ToList(); dirtyLocal = true; await MarkVisibleRead();
            // The fetch repeats while the server reports more rows past the newest id. The
            // rows.Length check stops the loop when a page comes back empty, and each call
            // recomputes after from the last key.
            if (after > 0 && (bool)data["hasMore"] && rows.Length > 0) await FetchConversation(false);
        }
        async Task LoadOlder()
        {
            if (peer == null || messages.Count == 0) return;
            string peerId = (string)peer["id"];
            var user = peer;
            int generation = this.generation, version = conversationVersion;
            Get<Button>("OlderButton").IsEnabled = false;
            try {
            // The oldest loaded id is sent as before, so the server returns the page just above
            // it.
            var data = await Api("GET", "/v1/messages?peer=" + peerId + "&before=" + messages.Keys.First());
            if (generation != this.generation || version != conversationVersion) return;
            var rows = ((IEnumerable)data["messages"]).Cast<Dictionary<string, object>>().Where(m => !Removed(m)).ToArray();
            await DecodeMessages(rows, user);
            if (generation != this.generation || version != conversationVersion) return;
            var scroll = Get<ScrollViewer>("MessageScroll");
            double oldOffset = scroll.VerticalOffset, oldExtent = scroll.ExtentHeight;
            // The finally block clears loadingConversation and re-enables the button, even after
            // an early return or a failed request.
            loadingConversation = true;
            foreach (var row in rows) messages[Convert.ToInt64(row["id"])] = row;
            Get<Button>("OlderButton").Visibility = (bool)data["hasMore"] ? Visibility.Visible : Visibility.Collapsed;
            TrimConversation(true);
            UpdateMessageViews(false, false, false);
            // Example: offset 0 with extent 1000 that grows to 1600 scrolls to 600, so the same
            // message stays in view.
            scroll.UpdateLayout(); scroll.ScrollToVerticalOffset(oldOffset + scroll.ExtentHeight - oldExtent);
            history[peerId] = messages.Values.ToList(); dirtyLocal = true;
            } finally { loadingConversation = false; Get<Button>("OlderButton").IsEnabled = true; }
        }
        async Task MarkVisibleRead()
        {
            if (me == null || peer == null || !sessionConnected || !Window.IsActive || !AtBottom() || messages.Count == 0) return;
            long last = messages.Keys.Last();
            // A read is sent only for an id newer than the last one reported.
            if (last <= lastReadSent) return;
            string peerId = (string)peer["id"];
            int version = conversationVersion;
            // lastReadSent is set before the await so overlapping calls don't repeat the request.
            // On failure it goes back to 0 if the chat is unchanged, so a later call retries.
            lastReadSent = last;
            try {
            await Api("POST", "/v1/read", new { peerId, upTo = last, sendReceipts = Setting("receipts", "true") == "true" });
            } catch {
                if (version == conversationVersion) lastReadSent = 0;
                throw;
            }
        }
        async Task DecodeMessages(IEnumerable<Dictionary<string, object>> source, Dictionary<string, object> other)
        {
            if (me == null) return;
            // Rows whose content key is already in decoded are skipped, so repeated calls over the
            // same rows do no work.
            var rows = source.Where(m => !decoded.ContainsKey(ContentKey(m))).ToArray();
            if (rows.Length == 0) return;
            // These values are copied before Task.Run so the background work does not read fields
            // that may change. Messages the user sent are decoded with their own public key, and
            // all others with the peer's.
            string myId = (string)me["id"], key = privateKey, own = (string)me["publicKey"], pub = (string)other["publicKey"];
            int generation = this.generation;
            var pairs = await Task.Run(() => rows.Select(m => new KeyValuePair<string, Content>(ContentKey(m), Decode(m, myId, key, (string)m["senderId"] == myId ? own : pub, false))).ToArray());
            // If the session generation changed during decoding, the results are discarded and not
            // stored.
            if (generation != this.generation) return;
            foreach (var pair in pairs) decoded[pair.Key] = pair.Value;
        }
    }
}
