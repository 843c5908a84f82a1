/*
 * Keeps a websocket connection to the server open so the messenger refreshes whenever the server
 * reports a change, and reconnects with a growing delay when the connection drops.
 * CloudLiveLoopAsync connects, sends the token, starts CloudHeartbeat and reads each frame through
 * CloudReceive. After awaits it rechecks the shared generation counter and the cancellation token,
 * so a loop from an older sign-in stops before it touches UI state. The rest of the file holds
 * button handlers for an account deletion request, finishing and importing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;

namespace Illusion
{
    public partial class Messenger
    {
        /// <summary>
        /// Returns false only when live updates are unavailable, that is when the public info call
        /// fails or liveTransport isn't "websocket". Every other exit returns true, including
        /// cancellation, a generation change, closing and sign-out.
        /// </summary>
        async Task<bool> CloudLiveLoopAsync(CancellationToken cancellation, int gen)
        {
            Dictionary<string, object> publicInfo;
            try { publicInfo = await Api("GET", "/v1/public", null, true); }
            catch { return false; }
            if (!publicInfo.ContainsKey("liveTransport") || (string)publicInfo["liveTransport"] != "websocket") return false;
            // Retry delay in milliseconds. It doubles after each failed round up to a cap (1000,
            // 2000, 4000, 8000, 15000) and is reset to 1000 once the server sends ready or
            // changed.
            int delay = 1000;
            while (!cancellation.IsCancellationRequested && gen == generation && !closing)
            {
                using (ClientWebSocket socket = new ClientWebSocket())
                using (CancellationTokenSource heartbeatCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    Task heartbeat = null;
                    try
                    {
                        socket.Options.Proxy = null;
                        UriBuilder endpoint = new UriBuilder(server + "/v1/live");
                        endpoint.Scheme = endpoint.Scheme == "https" ? "wss" : "ws";
                        using (CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                        {
                            // Connecting is limited to 10 seconds. A timeout raises
                            // OperationCanceledException while the outer token is still live, so
                            // it falls through to the retry delay.
                            connect.CancelAfter(10000);
                            await socket.ConnectAsync(endpoint.Uri, connect.Token);
                        }
                        // The first frame is the JSON object {"authenticate": token}, and the
                        // server's answer arrives in the receive loop below.
                        byte[] authenticate = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, string> { { "authenticate", token } }));
                        await socket.SendAsync(new ArraySegment<byte>(authenticate), WebSocketMessageType.Text, true, cancellation);
                        // The heartbeat uses its own linked source, so the finally block can stop
                        // it without cancelling the whole loop.
                        heartbeat = CloudHeartbeat(socket, heartbeatCancellation.Token);
                        bool ready = false;
                        while (socket.State == WebSocketState.Open && !cancellation.IsCancellationRequested && gen == generation)
                        {
                            // The wait is 15 s before ready and 90 s afterwards, which spans three
                            // 30-second heartbeat intervals.
                            string text = await CloudReceive(socket, cancellation, ready ? 90000 : 15000);
                            if (gen != generation || cancellation.IsCancellationRequested) return true;
                            // Close code 4001 signs the user out and ends the loop without
                            // reconnecting. Any other close returns null and breaks out so the
                            // loop reconnects.
                            if (text == null && socket.CloseStatus == (WebSocketCloseStatus)4001)
                            {
                                SignOutLocal();
                                Get<TextBlock>("AuthError").Text = T("Your session expired. Sign in again.");
                                return true;
                            }
                            if (text == null) break;
                            if (text == "pong") continue;
                            Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(text);
                            // Both "ready" and "changed" trigger a full Refresh, and other message
                            // types are ignored.
                            if (message.ContainsKey("type") && ((string)message["type"] == "ready" || (string)message["type"] == "changed"))
                            {
                                ready = true;
                                cloudLiveActive = true;
                                await Refresh();
                                if (gen != generation || cancellation.IsCancellationRequested) return true;
                                Connection(true);
                                delay = 1000;
                                // If no peer is selected, the last peer is reselected provided it
                                // is still in contacts, and then the queued outbox is sent.
                                if (peer == null && lastPeer != "" && contacts.ContainsKey(lastPeer)) await SelectPeer(contacts[lastPeer]);
                                await FlushOutbox();
                            }
                        }
                    }
                    catch (OperationCanceledException) { if (cancellation.IsCancellationRequested) return true; }
                    catch (ApiException failure)
                    {
                        if (gen != generation || cancellation.IsCancellationRequested) return true;
                        // A 401 from the calls above signs out for good, while other statuses lead
                        // to a retry.
                        if (failure.Status == 401) { SignOutLocal(); return true; }
                    }
                    catch { if (cancellation.IsCancellationRequested || gen != generation) return true; }
                    finally
                    {
                        // Only the current generation clears the flag, so a stale loop can't reset
                        // state owned by a newer one.
                        if (gen == generation) cloudLiveActive = false;
                        // This finally block runs before the using blocks dispose the socket, so
                        // the heartbeat is stopped first.
                        heartbeatCancellation.Cancel();
                        if (heartbeat != null) ObserveCloudHeartbeat(heartbeat);
                    }
                }
                if (gen != generation || cancellation.IsCancellationRequested) return true;
                Connection(false);
                try { await Task.Delay(delay, cancellation); }
                catch (OperationCanceledException) { return true; }
                delay = Math.Min(delay * 2, 15000);
            }
            return true;
        }

        /// <summary>
        /// Sends a "ping" text frame every 30 s. Cancellation makes the delay or the send throw, so
        /// the task ends cancelled.
        /// </summary>
        async Task CloudHeartbeat(ClientWebSocket socket, CancellationToken cancellation)
        {
            ArraySegment<byte> ping = new ArraySegment<byte>(Encoding.UTF8.GetBytes("ping"));
            while (!cancellation.IsCancellationRequested)
            {
                await Task.Delay(30000, cancellation);
                await socket.SendAsync(ping, WebSocketMessageType.Text, true, cancellation);
            }
        }

        /// <summary>
        /// Rebuilds one message from 2048-byte reads. It returns null on a close frame and throws
        /// on a binary frame or on more than 4096 bytes. When the timeout fires, the pending read
        /// throws OperationCanceledException.
        /// </summary>
        async Task<string> CloudReceive(ClientWebSocket socket, CancellationToken cancellation, int timeout)
        {
            using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (MemoryStream buffer = new MemoryStream())
            {
                bounded.CancelAfter(timeout);
                byte[] chunk = new byte[2048];
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), bounded.Token);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    // Two full chunks (4096 bytes) pass the size check, but any third chunk goes
                    // over the limit.
                    if (result.MessageType != WebSocketMessageType.Text || buffer.Length + result.Count > 4096) throw new Exception("Invalid live response.");
                    buffer.Write(chunk, 0, result.Count);
                    if (result.EndOfMessage) return Encoding.UTF8.GetString(buffer.ToArray());
                }
            }
        }

        /// <summary>
        /// Sends the trimmed, lowercased name and the password. On success the button stays
        /// disabled and the request id is shown; on failure the error message is shown and the
        /// button is re-enabled for another try.
        /// </summary>
        async void DeletionClick(object s, RoutedEventArgs e)
        {
            TextBox name = Get<TextBox>("DeletionName");
            PasswordBox password = Get<PasswordBox>("DeletionPassword");
            TextBlock status = Get<TextBlock>("DeletionStatus");
            Button button = Get<Button>("SubmitDeletionButton");
            Window dialog = Window.GetWindow(name);
            int gen = generation;
            button.IsEnabled = false;
            try
            {
                if (gen != generation) { dialog.Close(); return; }
                Dictionary<string, object> result = await Api("POST", "/v1/deletion-request", new Dictionary<string, string>
                {
                    { "name",  name.Text.Trim().ToLowerInvariant()},
                    { "password",  password.Password}
                }, true);
                // The password is cleared only after success, so it is kept when the request
                // fails.
                password.Clear();
                // For example, requestId 42 produces "...request #42 is pending...".
                status.Text = T("Deletion request #1 is pending host review. Keep this reference.").Replace("#1", "#" + result["requestId"]);
                button.Content = T("Request submitted");
            }
            catch (Exception failure) { status.Text = failure.Message; button.IsEnabled = true; }
        }

        /// <summary>
        /// Refresh completes before the outbox is flushed, and Guard handles any failure from
        /// either step.
        /// </summary>
        async void FinishClick(object s, RoutedEventArgs e) { await Guard(async delegate { await Refresh(); await FlushOutbox(); }); }
        async void ImportClick(object s, RoutedEventArgs e) { await Guard(ImportConnection); }
    }
}
