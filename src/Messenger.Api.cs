/*
 * Button, key, selection and timer handlers pass their async work to Guard, which turns any
 * failure into status, notice and sign-in error text. Api sends JSON requests to the server with
 * an optional bearer token and returns the parsed reply as a dictionary. Both methods read
 * generation before awaiting, so replies and errors from a session that has since changed are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace Illusion {
	public partial class Messenger {
		async void Find_Click (object sender, RoutedEventArgs e)
		{
			await Guard(FindPeer);
		}

		async void Find_KeyDown (object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				await Guard(FindPeer);
		}

		async void ChatList_SelectionChanged (object sender, SelectionChangedEventArgs e)
		{
			var item = Get<ListBox>("ChatList").SelectedItem as ListBoxItem;
			// Ignores selection changes raised while updatingChats is set, and items that have no
			// Tag.
			if (!updatingChats && item != null && item.Tag != null)
				await Guard(() => SelectPeer((Dictionary<string, object>)item.Tag));
		}

		async void Tick_Tick (object sender, EventArgs e)
		{
			if (me != null) await Guard(Refresh);
		}

		async void Send_Click (object sender, RoutedEventArgs e)
		{
			await Guard(Send);
		}

		async void Composer_KeyDown (object sender, KeyEventArgs e)
		{
			// Shift+Return is left unhandled so the composer gets it, and only plain Return sends.
			if (e.Key != Key.Return || (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
				return;
			// Marks the key handled before the await, so the composer does not also act on this
			// Return.
			e.Handled = true;
			await Guard(Send);
		}

		async void LoadOlder_Click (object sender, RoutedEventArgs e)
		{
			await Guard(LoadOlder);
		}

		async void Import_Click (object sender, RoutedEventArgs e)
		{
			await Guard(RestoreKeyWithPassword);
		}

		async void ExperienceTimer_Tick (object sender, EventArgs e)
		{
			await Guard(Refresh);
		}

		async void ResumeTick_Tick (object sender, EventArgs e)
		{
			await Guard(LaunchSessionAsync);
		}

		async Task Guard (Func<Task> task)
		{
			int attempt = generation;
			try {
				await task();
			} catch (Exception e) {
				// Failures after closing starts, or after generation moved during the await, are
				// dropped so an old request cannot overwrite the current screen.
				if (closing || attempt != generation) return;
				string note = e is TaskCanceledException ? "The server took too long to respond. Check its address and connection."
					: e is HttpRequestException ? "Cannot reach the server. Make sure it is running and the address is correct."
					: e.Message;
				Get<TextBlock>("StatusLabel").Text = note;
				ShowNotice(note, true);
				Get<TextBlock>("AuthError").Text = note;
				var api = e as ApiException;
				// A 401 signs out only if a user is signed in.
				if (api != null && api.Status == 401 && me != null) {
					SignOutLocal();
					Get<TextBlock>("AuthError").Text = "Your session expired. Sign in again.";
				}
			}
		}

		async Task<Dictionary<string, object>> Api (string method, string path, object body = null, bool auth = true)
		{
			int attempt = generation;
			using (var request = new HttpRequestMessage(new HttpMethod(method), server + path)) {
				if (auth && token != "")
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
				if (body != null)
					request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
				// Only authenticated calls use the session's cancellation token, so calls made
				// without auth cannot be stopped by it.
				using (var response = await http.SendAsync(request, auth && sessionStop != null ? sessionStop.Token : CancellationToken.None)) {
					string text = await response.Content.ReadAsStringAsync();
					// Guard sees the changed generation and shows nothing for this exception.
					if (attempt != generation) throw new OperationCanceledException("Session changed.");
					Dictionary<string, object> data;
					try {
						data = json.Deserialize<Dictionary<string, object>>(text);
						// A null result is treated the same as text that cannot be parsed.
						if (data == null) throw new Exception();
					} catch {
						throw new Exception("The address did not return an Illusion response.");
					}
					// The body is parsed before the status is checked, so an error reply that is
					// not JSON gives the "not an Illusion response" message and not its status
					// code.
					if (!response.IsSuccessStatusCode)
						throw new ApiException((int)response.StatusCode, data.ContainsKey("error") ? (string)data["error"] : "Request failed.");
					return data;
				}
			}
		}
	}
}
