/*
 * Keeps the chat list and open conversation in step with the server, and marks messages read as
 * they come into view. RunSession reopens the last peer and then hands off to SyncLoop. SyncLoop
 * first tries CloudLiveLoopAsync; otherwise it long-polls an events endpoint by cursor and calls
 * Refresh when the server reports a change or the session was disconnected. Refresh is serialized
 * by refreshGate and reloads chats, contacts and the current conversation. The session number gen,
 * captured at the start, is compared with generation throughout so that work from a replaced
 * session stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Illusion
{
    public partial class Messenger
    {
        async void JumpToNewest()
        {
            Get<ScrollViewer>("MessageScroll").ScrollToEnd();
            Get<Button>("NewMessagesButton").Visibility = Visibility.Collapsed;
            await Guard(MarkVisibleRead);
        }

        async void MessageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Counts only scrolls where the content and viewport sizes stayed the same; movement
            // caused by new content or resizing also raises this event but is not counted.
            if (e.VerticalChange != 0 && e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
            {
                scrollIntent++;
            }
            if (!AtBottom())
            {
                return;
            }
            Get<Button>("NewMessagesButton").Visibility = Visibility.Collapsed;
            // While a conversation is still loading, reaching the bottom only hides the button;
            // marking as read is left until loading ends.
            if (loadingConversation)
            {
                return;
            }
            await Guard(MarkVisibleRead);
        }

        async void NewMessagesButton_Click(object sender, RoutedEventArgs e)
        {
            await Guard(MarkVisibleRead);
        }

        async Task RunSession(CancellationToken cancellation, int gen)
        {
            try
            {
                // lastPeer of "" means no remembered peer, and ContainsKey skips a peer that is no
                // longer among the contacts.
                if (peer == null && lastPeer != "" && contacts.ContainsKey(lastPeer))
                {
                    await SelectPeer(contacts[lastPeer]);
                }
            }
            catch (Exception error)
            {
                // An error is shown only if this session is still current and not cancelled;
                // failures from a replaced session are dropped silently.
                if (gen == generation && !cancellation.IsCancellationRequested)
                {
                    ShowNotice(error.Message, true);
                }
            }

            if (!cancellation.IsCancellationRequested && gen == generation)
            {
                await SyncLoop(cancellation, gen);
            }
        }

        async Task SyncLoop(CancellationToken cancellation, int gen)
        {
            // A true result means the live loop handled the session, so the polling fallback below
            // does not run.
            if (await CloudLiveLoopAsync(cancellation, gen))
            {
                return;
            }
            string cursor = "";
            // Retry wait in milliseconds, doubled after each disconnected pass and capped. For
            // example 1000, 2000, 4000, 8000, then 15000 instead of 16000. A successful pass
            // resets it.
            int delay = 1000;
            bool legacyServer = false;
            while (!cancellation.IsCancellationRequested && gen == generation && !closing)
            {
                try
                {
                    if (legacyServer)
                    {
                        await Task.Delay(2000, cancellation);
                        await Refresh();
                    }
                    else
                    {
                        Dictionary<string, object> events = await Api("GET", "/v1/events?cursor=" + Uri.EscapeDataString(cursor), null, true);
                        if (gen != generation || cancellation.IsCancellationRequested)
                        {
                            break;
                        }
                        cursor = (string)events["cursor"];
                        // A refresh also runs after a disconnect, even if nothing changed, so
                        // state missed while offline is reloaded.
                        if ((bool)events["changed"] || !sessionConnected)
                        {
                            await Refresh();
                        }
                    }
                    if (gen != generation || cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    Connection(true);
                    delay = 1000;
                    if (peer == null && lastPeer != "" && contacts.ContainsKey(lastPeer))
                    {
                        await SelectPeer(contacts[lastPeer]);
                    }
                    await FlushOutbox();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of this session ends the loop; any other cancellation, such as
                    // a timed-out request, counts as a lost connection.
                    if (cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    Connection(false);
                }
                catch (ApiException failed)
                {
                    if (gen != generation || cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    // A 401 signs out locally and stops syncing for good instead of retrying.
                    if (failed.Status == 401)
                    {
                        SignOutLocal();
                        Get<TextBlock>("AuthError").Text = "Your session expired. Sign in again.";
                        break;
                    }
                    if (failed.Status == 404)
                    {
                        // A 404 switches this loop to plain polling every 2 seconds. The continue
                        // skips the backoff wait, because the legacy branch delays on its own.
                        legacyServer = true;
                        continue;
                    }
                    Connection(false);
                }
                catch
                {
                    if (cancellation.IsCancellationRequested || gen != generation || closing)
                    {
                        break;
                    }
                    Connection(false);
                }
                // The backoff wait applies only while disconnected; a connected pass goes straight
                // into the next long-poll.
                if (!sessionConnected)
                {
                    ShowNotice("Connection interrupted. Retrying automatically; you can keep writing and queue messages.", false);
                    try
                    {
                        await Task.Delay(delay, cancellation);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    delay = Math.Min(delay * 2, 15000);
                }
            }
        }

        async Task ReadTimerTick()
        {
            if (me == null)
            {
                return;
            }
            ExpireLocal();
            // Local state is saved only after drafts have been unchanged for 600 ms. If the last
            // keystroke was at t, the first tick after t+600 ms saves.
            if (dirtyLocal && DateTime.UtcNow - changedDraftAt > TimeSpan.FromMilliseconds(600))
            {
                SaveLocalState();
                UpdateChats(latestChats);
            }
            if (sessionConnected)
            {
                await MarkVisibleRead();
            }
        }

        async Task Refresh()
        {
            // Captured before waiting on the gate, so a sign-out or new session that starts during
            // the wait makes this call return early.
            int gen = generation;
            await refreshGate.WaitAsync();
            try
            {
                if (me == null || closing || gen != generation)
                {
                    return;
                }
                Dictionary<string, object> chatsData = await Api("GET", "/v1/chats", null, true);
                if (gen != generation || me == null)
                {
                    return;
                }
                Dictionary<string, object>[] chats = ((IEnumerable)chatsData["chats"]).Cast<Dictionary<string, object>>().ToArray();
                // Every chat is pinned and stored in contacts before any last message is decoded.
                foreach (Dictionary<string, object> chat in chats)
                {
                    Pin(chat);
                    contacts[(string)chat["id"]] = chat;
                }
                foreach (Dictionary<string, object> chat in chats)
                {
                    if (chat.ContainsKey("lastMessage"))
                    {
                        await DecodeMessages(new [] { (Dictionary<string,object>)chat["lastMessage"] }, chat);
                    }
                }
                if (gen != generation || me == null)
                {
                    return;
                }
                latestChats = chats;
                UpdateChats(chats);
                if (peer != null)
                {
                    // The open peer is swapped for the fresh server copy; if the chat is missing
                    // from the list, the old copy is kept.
                    Dictionary<string, object> current = chats.FirstOrDefault(m => (string)m["id"] == (string)peer["id"]);
                    if (current != null)
                    {
                        peer = current;
                    }
                    await FetchConversation(false);
                }
                if (gen == generation)
                {
                    Connection(true);
                }
            }
            finally
            {
                // Released in finally so that a failed request does not leave later Refresh calls
                // waiting forever.
                refreshGate.Release();
            }
        }
    }
}
