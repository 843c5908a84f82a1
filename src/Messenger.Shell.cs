/*
 * Handles the messenger window's shell work: localizing static and dynamic text, saving settings,
 * deriving key and pin file paths for the current server, validating the server address, signing
 * in or resuming a session, a find-a-peer dialog, theme and decorative "aura" drawing, and a
 * fingerprint safety dialog. Localization first walks the logical tree with
 * CaptureLocalizedElements, which stores one setter per translatable string in languageBindings;
 * ApplyWindowLanguage replays them and RelocalizeEverything then rewrites state-dependent labels.
 * Sign-in runs SetServer, the Api call, pinning, a local key file check and then Enter, all
 * sharing the me, peer, server and register fields. Both aura canvases pick a shape set through
 * MotifFor and build it from the Aura* primitives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Illusion
{
    public partial class Messenger
    {
        /// <summary>
        /// Builds normalizedIndex lazily on first call and never rebuilds it while it is non-null.
        /// Each English string is whitespace-collapsed, trimmed and has right single quotes turned
        /// into apostrophes, so "Don’t   stop " is stored as "Don't stop". The lookup only converts
        /// quotes in core, so callers must pass text that is already collapsed and trimmed; any
        /// miss returns -1.
        /// </summary>
        int NormalizedIndex(string core)
        {
            if (normalizedIndex == null)
            {
                normalizedIndex = new Dictionary<string, int>();
                for (int index = 0; index < translationEnglish.Count; index++)
                {
                    string source = System.Text.RegularExpressions.Regex.Replace(
                        Convert.ToString(translationEnglish[index]), @"\s+", " ").Trim().Replace('\u2019', '\'');
                    // With duplicate normalized strings the first index wins and later ones are
                    // ignored.
                    if (!normalizedIndex.ContainsKey(source))
                        normalizedIndex[source] = index;
                }
            }

            int found;
            return normalizedIndex.TryGetValue(core.Replace('\u2019', '\''), out found) ? found : -1;
        }

        /// <summary>
        /// Nothing is applied here; the closure runs whenever ApplyWindowLanguage loops. Because it
        /// captures the original source text, every language switch translates from that text
        /// rather than from whatever translation is currently shown.
        /// </summary>
        void BindLanguage(string source, Action<string> setter)
        {
            languageBindings.Add(delegate { setter(T(source)); });
        }

        /// <summary>
        /// Recursively registers a binding for each string-valued TextBlock text, Button or
        /// CheckBox content, Expander header and tooltip it finds. Each call appends to
        /// languageBindings, so walking the same tree twice registers every setter twice.
        /// </summary>
        void CaptureLocalizedElements(DependencyObject root, bool excluded)
        {
            if (root == null)
                return;

            FrameworkElement element = root as FrameworkElement;
            // Listed names skip only the element itself; a node that is not a FrameworkElement
            // yields a null name, which matches nothing in the list.
            bool skip = excluded || new[] {
                "ChatList", "MessageList", "ChatTitle", "ChatSubtitle",
                "IdentityLabel", "ConnectionLabel", "StatusLabel", "AuthError",
                "AuthHeading", "AuthButton", "SwitchAuthButton",
                "TermsLink", "PrivacyLink", "ComposerHint", "CharacterCount",
                "AttachmentLabel", "ReplyText", "NoticeText", "SearchCount",
                "NetworkDescription",
                "Avatar", "Composer", "UsernameInput", "PasswordInput",
                "InviteInput", "ServerInput", "SearchInput", "ChatSearchInput"
            }.Contains(element == null ? null : element.Name);
            if (element != null && !skip)
            {
                // One element can register several bindings, for example a Button with string
                // content and a string tooltip gets two.
                TextBlock text = element as TextBlock;
                if (text != null && !string.IsNullOrEmpty(text.Text))
                {
                    string source = text.Text;
                    BindLanguage(source, delegate(string value) { text.Text = value; });
                }

                Button button = element as Button;
                // Only plain string content is captured; element content is left to the child walk
                // below.
                if (button != null && button.Content is string)
                {
                    string source = (string)button.Content;
                    BindLanguage(source, delegate(string value) { button.Content = value; });
                }

                CheckBox check = element as CheckBox;
                if (check != null && check.Content is string)
                {
                    string source = (string)check.Content;
                    BindLanguage(source, delegate(string value) { check.Content = value; });
                }

                Expander expander = element as Expander;
                if (expander != null && expander.Header is string)
                {
                    string source = (string)expander.Header;
                    BindLanguage(source, delegate(string value) { expander.Header = value; });
                }

                if (element.ToolTip is string)
                {
                    string source = (string)element.ToolTip;
                    BindLanguage(source, delegate(string value) { element.ToolTip = value; });
                }
            }

            // Once excluded is true it stays true for the whole subtree, and only ChatList and
            // MessageList switch it on, so their descendants are never captured while other listed
            // names exclude just themselves.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject)
                    CaptureLocalizedElements((DependencyObject)child,
                        excluded || (element != null && (element.Name == "ChatList" || element.Name == "MessageList")));
            }
        }

        /// <summary>
        /// ApplyWindowLanguage runs first so the explicit assignments that follow override any
        /// captured bindings for the same controls. The early return when me is null leaves chat,
        /// message and connection views untouched while signed out.
        /// </summary>
        void RelocalizeEverything()
        {
            ApplyWindowLanguage();
            Get<Button>("FindButton").Content = "+  " + T("Start a conversation");
            Get<Button>("AuthButton").Content = T(register ? "Create an account" : "Sign in");
            Get<Button>("SwitchAuthButton").Content = T(register ? "Sign in" : "Create an account");
            UpdateAttachment();

            if (me == null)
                return;
            UpdateChats(latestChats);
            if (peer != null)
            {
                // A peer whose id equals the signed-in user's id is the user's own chat and is
                // titled "Saved messages"; every other peer shows its displayName.
                Get<TextBlock>("ChatTitle").Text = ((string)peer["id"] == (string)me["id"])
                    ? T("Saved messages") : Convert.ToString(peer["displayName"]);
                Get<TextBlock>("ChatSubtitle").Text = ChatSubtitleText(peer);
                UpdateTimerHint();
            }
            UpdateMessageViews(false, true, true);
            Connection(sessionConnected);
        }

        /// <summary>
        /// Runs the stored setters in capture order, then sets OlderButton and FindButton
        /// explicitly; FindButton carries a "+  " prefix that a plain translation of its text would
        /// not include, and assigning after the loop makes these values win.
        /// </summary>
        void ApplyWindowLanguage()
        {
            foreach (Action update in languageBindings)
                update();
            Get<Button>("OlderButton").Content = T("Load earlier messages");
            Get<Button>("FindButton").Content = "+  " + T("Start a conversation");
        }

        /// <summary>
        /// Each row of translationLanguages supplies a code at index 0 and a display name at index
        /// 1; rows with fewer than two entries are skipped, and a null table gives an empty list.
        /// </summary>
        List<LanguageChoice> GetLanguageChoices()
        {
            List<LanguageChoice> choices = new List<LanguageChoice>();
            if (translationLanguages != null)
            {
                foreach (ArrayList row in translationLanguages)
                    if (row.Count >= 2)
                        choices.Add(new LanguageChoice
                        {
                            Code = Convert.ToString(row[0]),
                            Name = Convert.ToString(row[1])
                        });
            }
            return choices;
        }

        void SaveSettings()
        {
            // Writes to a temporary file first and then swaps it in, so a failure while writing
            // leaves the previous settings file intact; Replace is used when a file exists and
            // Move when it does not, with no backup copy kept.
            System.IO.File.WriteAllText(ConfigPath + ".tmp", json.Serialize(settings));
            if (System.IO.File.Exists(ConfigPath))
                System.IO.File.Replace(ConfigPath + ".tmp", ConfigPath, null);
            else
                System.IO.File.Move(ConfigPath + ".tmp", ConfigPath);
        }

        string KeyPath(string username)
        {
            // The file name is a fingerprint of server plus the lowercased username, so key files
            // are per server and case-insensitive in the username; changing the server string
            // points to a different file.
            string key = Crypto.Fingerprint(server + "/" + username.ToLowerInvariant());
            return System.IO.Path.Combine(ProfileDir, "key-" + key + ".dat");
        }

        string PinPath(string id)
        {
            // Unlike KeyPath, the id is used as-is, without lowercasing.
            string key = Crypto.Fingerprint(server + "/" + id);
            return System.IO.Path.Combine(ProfileDir, "pin-" + key + ".txt");
        }

        /// <summary>
        /// Records the first fingerprint seen for a user id and afterwards only compares: a match
        /// does nothing, a different fingerprint throws before anything is overwritten.
        /// </summary>
        void Pin(Dictionary<string, object> user)
        {
            string path = PinPath((string)user["id"]);
            string key = Crypto.Fingerprint((string)user["publicKey"]);
            if (System.IO.File.Exists(path) && System.IO.File.ReadAllText(path) != key)
                throw new Exception("This account's encryption key changed. Connection stopped. Verify the key directly with your contact.");
            if (!System.IO.File.Exists(path))
                System.IO.File.WriteAllText(path, key);
        }

        void SetServer()
        {
            string value = Get<TextBox>("ServerInput").Text.Trim().TrimEnd('/');
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https") ||
                uri.AbsolutePath != "/" || uri.Query != "" ||
                uri.Fragment != "" || uri.UserInfo != "")
                throw new Exception("Enter a server address such as https://your-server:3789.");
            // Plain HTTP is accepted for loopback hosts, or for a literal private IPv4 address
            // when LanConsent is checked. Host names never qualify because IPAddress.TryParse
            // fails on them, and IPv6 addresses give 16 bytes, so they are not private here.
            if (uri.Scheme == "http" && !uri.IsLoopback)
            {
                System.Net.IPAddress address;
                bool isPrivate = false;
                if (System.Net.IPAddress.TryParse(uri.Host, out address))
                {
                    byte[] bytes = address.GetAddressBytes();
                    isPrivate = bytes.Length == 4 && (
                        bytes[0] == 10 ||
                        (bytes[0] == 192 && bytes[1] == 168) ||
                        (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31));
                }
                if (!isPrivate || Get<CheckBox>("LanConsent").IsChecked != true)
                    throw new Exception("Use HTTPS for internet servers. For a trusted LAN, use its private IPv4 address and allow local HTTP.");
            }
            // Only scheme, host and port are kept, and this value is what KeyPath and PinPath
            // hash.
            server = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            System.Net.ServicePointManager.FindServicePoint(uri).ConnectionLimit = 12;
        }

        void ToggleAuth()
        {
            // Flipping register shows or hides RegisterFields and swaps the texts of the two auth
            // buttons, so each button always names the mode the other one is not.
            register = !register;
            Get<StackPanel>("RegisterFields").Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            Get<TextBlock>("AuthHeading").Text = T(register ? "Your people. Your space." : "Sign in");
            Get<Button>("AuthButton").Content = T(register ? "Create an account" : "Sign in");
            Get<Button>("SwitchAuthButton").Content = T(register ? "Sign in" : "Create an account");
            Get<TextBlock>("AuthError").Text = "";
        }

        async Task SignIn()
        {
            // SetServer runs inside the guarded block so an invalid address surfaces as an error
            // like any failed request.
            await Guard(async delegate
            {
                SetServer();
                // Registration also sends displayName and invite; both forms send the raw
                // ServerInput text as link, not the normalized server value.
                Dictionary<string, object> result = await Api("POST", register ? "/api/register" : "/api/login",
                    register
                        ? (object)new { username = GetAuth("UsernameInput"), displayName = GetAuth("DisplayNameInput"),
                            password = Get<PasswordBox>("PasswordInput").Password, invite = GetAuth("InviteInput"),
                            link = GetAuth("ServerInput") }
                        : new { username = GetAuth("UsernameInput"), password = Get<PasswordBox>("PasswordInput").Password,
                            link = GetAuth("ServerInput") }, false);
                // The session token from the response is stored on the user dictionary itself.
                me = (Dictionary<string, object>)result["user"];
                me["token"] = result["token"];
                try { if (me.ContainsKey("display")) Pin((Dictionary<string, object>)me["display"]); }
                catch { me = null; throw; }
                // A missing local key file means there is no key on this device. A new account
                // must save a backup first. An existing account must restore one. If a pin, backup or
                // restore fails, me is cleared before Enter, so the user stays on the sign-in screen
                // signed out.
                if (!System.IO.File.Exists(KeyPath((string)me["username"])))
                    if (register)
                    {
                        // Set before awaiting BackupKey so the prompt is visible while the backup
                        // runs.
                        Get<TextBlock>("AuthError").Text = "Save your recovery backup before continuing.";
                        try { await BackupKey(); } catch { me = null; throw; }
                    }
                    else
                    {
                        // A failed restore is shown as a translated message and the method returns
                        // normally instead of rethrowing, so Enter and Refresh are skipped.
                        try { await RestoreKeyWithPassword(); }
                        catch (Exception caught) {
                            me = null;
                            Get<TextBlock>("AuthError").Text = T(caught.Message);
                            return;
                        }
                    }
                // Enter loads local state and reveals the main UI before Refresh fetches data.
                Enter();
                await Refresh();
            });
        }

        /// <summary>
        /// Not wrapped in Guard, so every failure, including SetServer rejecting the address,
        /// propagates to the caller. Without a local key file it logs the session out on the server
        /// before throwing; with one it calls Enter but not Refresh.
        /// </summary>
        async Task Resume()
        {
            SetServer();
            Dictionary<string, object> result = await Api("GET", "/api/session", null, false);
            me=(Dictionary<string,object>)result["user"];
            if(System.IO.File.Exists(KeyPath((string)me["username"]))) Enter();
            else {
                await Api("POST","/api/logout");
                throw new Exception("This browser has no local message key. Restore your backup or sign in on a trusted device.");
            }
        }

        /// <summary>
        /// LoadLocalState runs before any UI is shown, and the timer starts last. The avatar letter
        /// uses Substring(0, 1), which throws on an empty displayName.
        /// </summary>
        void Enter()
        {
            LoadLocalState();
            Get<Border>("AuthOverlay").Visibility = Visibility.Collapsed;
            Get<TextBlock>("IdentityLabel").Text = "@" + (string)me["username"];
            Get<TextBlock>("Avatar").Text = ((string)me["displayName"]).Substring(0, 1).ToUpperInvariant();
            UpdateSelfProfile();
            Get<TextBlock>("StatusLabel").Text = T("Connected · Message text encrypted on your device.");
            Get<TextBlock>("AuthError").Text = "";
            StartExperience();
            timer.Start();
        }

        async Task FindPeer()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(Label("Find someone by username and send an invitation. No phone number required.", 14));
            TextBox search = new TextBox { Width = 300, Margin = new Thickness(0, 8, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(search);
            // DisplayMemberPath "[username]" uses the dictionary indexer, so each result row shows
            // its username entry.
            ListBox box = new ListBox { DisplayMemberPath = "[username]", Height = 240, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(box);
            Window dialog = Dialog("Find or invite", panel);
            // Debounces typing: each change captures the text, waits 220 ms and drops the query if
            // the box changed meanwhile, so a fast burst of keystrokes sends only the last one.
            search.TextChanged += async delegate {
                string typed = search.Text;
                await Task.Delay(220);
                if (typed != search.Text) return;
                await Guard(async delegate {
                    // The typed text is URL-escaped so spaces and symbols reach the server as one
                    // query value.
                    Dictionary<string, object> result = await Api("GET", "/api/users?q=" + Uri.EscapeDataString(typed));
                    box.ItemsSource = (IEnumerable)result["users"];
                });
            };
            box.MouseDoubleClick += async delegate {
                Dictionary<string, object> user = box.SelectedItem as Dictionary<string, object>;
                if (user == null) return;
                // The modal dialog is closed before switching peers, so SelectPeer runs after the
                // dialog is gone.
                dialog.Close();
                await SelectPeer(user);
            };
            dialog.ShowDialog();
        }

        public Task SelectPeer(Dictionary<string, object> user)
        {
            return SwitchPeer(user);
        }

        Task LoadMessages(bool initial)
        {
            return FetchConversation(initial);
        }

        /// <summary>
        /// Each call creates a new brush from a color string; a string ColorConverter cannot parse
        /// throws.
        /// </summary>
        static SolidColorBrush Brush(string color)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        void RenderMessages(bool bottom)
        {
            UpdateMessageViews(bottom, false, true);
        }

        void ApplyTheme()
        {
            ApplyPalette();
            string accent = Setting("accent", "#467AFF");
            // With no theme setting saved, the accent values #297C91 and #56657C are replaced by
            // the default #467AFF; any other accent is kept.
            if (string.IsNullOrEmpty(Setting("theme", "")))
            {
                if (accent == "#297C91" || accent == "#56657C")
                    accent = "#467AFF";
            }
            Window.Resources["Accent"] = Brush(accent);
            Window.FontFamily = new FontFamily(Setting("chatFont", "Segoe UI"));
        }

        /// <summary>
        /// Maps theme ids to motif names used by DrawAuraMotif; eden and oblivion share "void", and
        /// any unknown id gets "orbit", which is drawn by the default branch.
        /// </summary>
        static string MotifFor(string theme)
        {
            switch (theme)
            {
                case "astraios": return "stars";
                case "crimson-moon": return "moon";
                case "dreammetric": return "swirl";
                case "eden": return "void";
                case "hellborn": return "flames";
                case "monarch": return "crown";
                case "oblivion": return "void";
                case "oppression": return "cracks";
                case "tomorrow": return "dawn";
                default: return "orbit";
            }
        }

        /// <summary>
        /// Every aura primitive is created with IsHitTestVisible false so decorations never take
        /// mouse input from controls beneath them.
        /// </summary>
        void AuraLine(Canvas c, double x1, double y1, double x2, double y2, double opacity, string color, double thickness = 1.5)
        {
            c.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Brush(color), StrokeThickness = thickness, Opacity = opacity, IsHitTestVisible = false });
        }

        /// <summary>
        /// cx and cy are the ellipse center: for cx 160 and w 260 the left edge is 30. The rotation
        /// pivots on the ellipse's own center.
        /// </summary>
        void AuraEllipse(Canvas c, double cx, double cy, double w, double h, double angle, double opacity, string color, double thickness = 1.5)
        {
            Ellipse ellipse = new Ellipse { Width = w, Height = h, Stroke = Brush(color), StrokeThickness = thickness, Opacity = opacity,
                RenderTransform = new RotateTransform(angle, w / 2, h / 2), IsHitTestVisible = false };
            Canvas.SetLeft(ellipse, cx - w / 2);
            Canvas.SetTop(ellipse, cy - h / 2);
            c.Children.Add(ellipse);
        }

        /// <summary>
        /// r is a radius, so the dot's size is 2r by 2r and it is centered on x, y.
        /// </summary>
        void AuraDot(Canvas c, double x, double y, double r, double opacity, string color)
        {
            Ellipse dot = new Ellipse { Width = r * 2, Height = r * 2, Fill = Brush(color), Opacity = opacity, IsHitTestVisible = false };
            Canvas.SetLeft(dot, x - r);
            Canvas.SetTop(dot, y - r);
            c.Children.Add(dot);
        }

        void AuraCaption(Canvas c, string text, double x, double y, double size, double opacity)
        {
            TextBlock caption = new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = size,
                Foreground = Brush("#8CA5D6"), Opacity = opacity, IsHitTestVisible = false };
            Canvas.SetLeft(caption, x);
            Canvas.SetTop(caption, y);
            c.Children.Add(caption);
        }

        string AuraAccent()
        {
            return Setting("accent", "#467AFF");
        }

        /// <summary>
        /// Shapes are laid out in design coordinates about 300 wide and 210 tall, each multiplied
        /// by scale and shifted by ox, oy. Every case returns once its shapes are added, and any
        /// unlisted motif falls through to the default orbit drawing.
        /// </summary>
        void DrawAuraMotif(Canvas c, string motif, double ox, double oy, double scale, double opacity)
        {
            string accent = AuraAccent();
            string muted = "#8CA5D6";
            switch (motif)
            {
                case "stars":
                    foreach (Point star in new[] {
                        new Point(40, 30), new Point(95, 70), new Point(170, 40), new Point(230, 90), new Point(120, 130),
                        new Point(205, 150), new Point(60, 165), new Point(150, 20), new Point(250, 40) })
                        AuraDot(c, ox + star.X * scale, oy + star.Y * scale, 2.4 * scale, opacity, accent);
                    // Three lines link some of the stars at half the given opacity.
                    AuraLine(c, ox + 40 * scale, oy + 30 * scale, ox + 170 * scale, oy + 40 * scale, opacity * 0.5, accent, 1.5);
                    AuraLine(c, ox + 170 * scale, oy + 40 * scale, ox + 120 * scale, oy + 130 * scale, opacity * 0.5, accent, 1.5);
                    AuraLine(c, ox + 230 * scale, oy + 90 * scale, ox + 205 * scale, oy + 150 * scale, opacity * 0.5, accent, 1.5);
                    return;
                case "moon":
                    AuraEllipse(c, ox + 180 * scale, oy + 100 * scale, 190 * scale, 190 * scale, 0, opacity, accent, 2.5);
                    // A second circle of equal size is shifted 35 right and 15 up at 60% opacity
                    // over the first.
                    AuraEllipse(c, ox + 215 * scale, oy + 85 * scale, 190 * scale, 190 * scale, 0, opacity * 0.6, accent, 2.5);
                    AuraDot(c, ox + 180 * scale, oy + 100 * scale, 40 * scale, opacity * 0.15, accent);
                    return;
                case "swirl":
                    // Rings shrink by 44 by 16 and fade by 0.15 each: ring 0 is 300 by 120 at 0.9
                    // times opacity, ring 4 is 124 by 56 at 0.3 times; all share a -24 degree
                    // tilt.
                    for (int ring = 0; ring < 5; ring++)
                        AuraEllipse(c, ox + 150 * scale, oy + 90 * scale, (300 - ring * 44) * scale, (120 - ring * 16) * scale,
                            -24, opacity * (0.9 - ring * 0.15), accent, 1.5);
                    return;
                case "void":
                    AuraEllipse(c, ox + 160 * scale, oy + 100 * scale, 260 * scale, 260 * scale, 0, opacity * 0.9, accent, 2);
                    AuraEllipse(c, ox + 160 * scale, oy + 100 * scale, 190 * scale, 190 * scale, 0, opacity * 0.6, accent, 1.5);
                    AuraEllipse(c, ox + 160 * scale, oy + 100 * scale, 120 * scale, 120 * scale, 0, opacity * 0.4, accent, 1);
                    // The center dot's opacity is capped at 1, unlike the other shapes in this
                    // motif.
                    AuraDot(c, ox + 160 * scale, oy + 100 * scale, 34 * scale, Math.Min(1, opacity), AuraAccent());
                    return;
                case "flames":
                    // Five triangles 58 units apart; flame % 3 sets peak height and opacity. Flame
                    // 4 starts at x 262, has remainder 1, so its tip is at y 46 and its opacity
                    // factor is 0.67.
                    for (int flame = 0; flame < 5; flame++)
                    {
                        double left = ox + (30 + flame * 58) * scale;
                        PointCollection points = new PointCollection {
                            new Point(left, oy + 170 * scale),
                            new Point(left + 22 * scale, oy + (60 - flame % 3 * 14) * scale),
                            new Point(left + 44 * scale, oy + 170 * scale) };
                        c.Children.Add(new Polygon { Points = points, Fill = Brush(accent),
                            Opacity = opacity * (0.55 + flame % 3 * 0.12), IsHitTestVisible = false });
                    }
                    return;
                case "crown":
                    Polyline crown = new Polyline { Stroke = Brush(accent), StrokeThickness = 3 * scale, Opacity = opacity, IsHitTestVisible = false };
                    // Seven points form a three-peaked zigzag, and the dots below sit on the peaks
                    // at 60, 50 and 60.
                    foreach (Point point in new[] {
                        new Point(30, 110), new Point(70, 60), new Point(110, 110), new Point(150, 50),
                        new Point(190, 110), new Point(230, 60), new Point(270, 110) })
                        crown.Points.Add(new Point(ox + point.X * scale, oy + point.Y * scale));
                    c.Children.Add(crown);
                    AuraDot(c, ox + 70 * scale, oy + 60 * scale, 5 * scale, opacity, accent);
                    AuraDot(c, ox + 150 * scale, oy + 50 * scale, 6 * scale, opacity, accent);
                    AuraDot(c, ox + 230 * scale, oy + 60 * scale, 5 * scale, opacity, accent);
                    return;
                case "cracks":
                    // Six segments radiate from the shared point 150, 90, two of them bending
                    // once, with a dot at the center.
                    AuraLine(c, ox + 150 * scale, oy + 90 * scale, ox + 110 * scale, oy + 160 * scale, opacity, accent, 2);
                    AuraLine(c, ox + 110 * scale, oy + 160 * scale, ox + 100 * scale, oy + 210 * scale, opacity, accent, 2);
                    AuraLine(c, ox + 150 * scale, oy + 90 * scale, ox + 210 * scale, oy + 140 * scale, opacity, accent, 2);
                    AuraLine(c, ox + 210 * scale, oy + 140 * scale, ox + 265 * scale, oy + 170 * scale, opacity, accent, 2);
                    AuraLine(c, ox + 150 * scale, oy + 90 * scale, ox + 175 * scale, oy + 30 * scale, opacity, accent, 2);
                    AuraLine(c, ox + 150 * scale, oy + 90 * scale, ox + 90 * scale, oy + 65 * scale, opacity, accent, 2);
                    AuraDot(c, ox + 150 * scale, oy + 90 * scale, 6 * scale, opacity, accent);
                    return;
                case "dawn":
                    Polyline sun = new Polyline { Stroke = Brush(accent), StrokeThickness = 2 * scale, Opacity = opacity, IsHitTestVisible = false };
                    // Twenty-one points sweep the angle from pi down to 0; multiplying the sine by
                    // -80 draws the half ellipse above y 200, 110 wide on each side and 80 tall.
                    for (int step = 0; step <= 20; step++)
                    {
                        double angle = Math.PI - Math.PI * step / 20.0;
                        sun.Points.Add(new Point(ox + (150 + Math.Cos(angle) * 110) * scale, oy + (200 + Math.Sin(angle) * -80) * scale));
                    }
                    c.Children.Add(sun);
                    AuraLine(c, ox + 20 * scale, oy + 200 * scale, ox + 280 * scale, oy + 200 * scale, opacity * 0.7, accent, 1.5);
                    // Ray angles run from -90 to 60 degrees in 30-degree steps; ray 0 goes from
                    // 150, 155 to 150, 128 before scaling and offset.
                    for (int ray = 0; ray < 6; ray++)
                    {
                        double angle = (ray * 30 - 90) * Math.PI / 180.0;
                        AuraLine(c, ox + (150 + Math.Cos(angle) * 60) * scale, oy + (200 + Math.Sin(angle) * 45) * scale,
                            ox + (150 + Math.Cos(angle) * 95) * scale, oy + (200 + Math.Sin(angle) * 72) * scale, opacity * 0.4, accent, 1.5);
                    }
                    AuraDot(c, ox + 150 * scale, oy + 200 * scale, 22 * scale, opacity * 0.35, accent);
                    return;
                default:
                    for (int ring = 0; ring < 3; ring++)
                        AuraEllipse(c, ox + 110 * scale, oy + 70 * scale, (240 - ring * 56) * scale, (90 - ring * 20) * scale,
                            -25, opacity * (0.85 - ring * 0.15), accent, 1.5);
                    // A 3 by 5 checkerboard: tiles whose row plus column is even use the accent at
                    // 0.45 times opacity, odd ones the muted color at 0.70 times.
                    for (int row = 0; row < 3; row++)
                    {
                        for (int column = 0; column < 5; column++)
                        {
                            Rectangle tile = new Rectangle { Width = 24 * scale, Height = 13 * scale,
                                Fill = Brush((column + row) % 2 == 0 ? accent : muted),
                                Opacity = opacity * (0.45 + (column + row) % 2 * 0.25), IsHitTestVisible = false };
                            Canvas.SetLeft(tile, ox + (30 + column * 30) * scale);
                            Canvas.SetTop(tile, oy + (120 + row * 17) * scale);
                            c.Children.Add(tile);
                        }
                    }
                    AuraEllipse(c, ox + 140 * scale, oy + 70 * scale, 50 * scale, 50 * scale, 45, opacity * 0.8, muted, 2);
                    return;
            }
        }

        void DrawAura()
        {
            // The chat wallpaper is redrawn first, then AuraCanvas is cleared and rebuilt.
            DrawWallpaper();
            Canvas canvas = Get<Canvas>("AuraCanvas");
            canvas.Children.Clear();
            string theme = CurrentThemeId();
            string caption;
            // Unknown theme ids fall back to the "blue" caption, so AuraCaptions must contain
            // "blue" or the indexer throws.
            AuraCaptions.TryGetValue(theme, out caption);
            if (caption == null)
                caption = AuraCaptions["blue"];
            TextBlock stamp = Window.FindName("AuraStamp") as TextBlock;
            if (stamp != null)
                stamp.Text = caption;
            // The stamp text is set before this check, so it updates even when the aura setting is
            // "false".
            if (Setting("aura", "true") == "false")
                return;
            DrawAuraMotif(canvas, MotifFor(theme), 10, 10, 0.95, 0.9);
            AuraCaption(canvas, caption, 18, 232, 10, 0.95);
        }

        void DrawWallpaper()
        {
            Canvas canvas = Get<Canvas>("ChatWallpaper");
            canvas.Children.Clear();
            if (Setting("aura", "true") == "false")
                return;
            // The motif is anchored to the canvas's bottom-right from its laid-out size; with
            // width 1000 and height 700 the motif origin is 670, 400 and the caption sits at 700,
            // 662. Before layout both sizes are 0 and the offsets go negative.
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            string theme = CurrentThemeId();
            string caption;
            AuraCaptions.TryGetValue(theme, out caption);
            if (caption == null)
                caption = AuraCaptions["blue"];
            DrawAuraMotif(canvas, MotifFor(theme), width - 330, height - 300, 1.35, 0.5);
            AuraCaption(canvas, caption, width - 300, height - 38, 10, 0.55);
        }

        /// <summary>
        /// The dialog is owned by and centered on the main window, sized to content up to 30 pixels
        /// less than the main window's height, and shares its resources so keys such as
        /// PanelBackground resolve. The panel is wrapped in a ScrollViewer so content taller than
        /// that cap scrolls; callers show it themselves.
        /// </summary>
        Window Dialog(string title, StackPanel panel)
        {
            Window dialog = new Window
            {
                Title = T(title),
                Width = 470,
                SizeToContent = SizeToContent.Height,
                MaxHeight = Window.ActualHeight - 30,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window,
                Background = (Brush)Window.Resources["PanelBackground"],
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Resources = Window.Resources;
            panel.Margin = new Thickness(26);
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return dialog;
        }

        /// <summary>
        /// Label translates its text; LabelRaw shows text unchanged.
        /// </summary>
        TextBlock Label(string text, int size = 13)
        {
            return LabelRaw(T(text), size);
        }

        TextBlock LabelRaw(string text, int size = 13)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Brush("#A8B9D2"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 12)
            };
        }

        /// <summary>
        /// Does nothing without a selected peer. Shows both users' key fingerprints split into
        /// eight groups, the verification state, and a fixed note about what the server can see.
        /// </summary>
        void ShowSafety()
        {
            if (peer == null)
                return;
            StackPanel panel = new StackPanel();
            panel.Children.Add(Label("Compare these fingerprints with your contact using another channel. They identify the encryption keys stored on your devices.", 14));
            foreach (Dictionary<string, object> user in new[] { me, peer })
            {
                panel.Children.Add(Label("@" + user["username"], 16));
                string fp = Crypto.Fingerprint((string)user["publicKey"]);
                panel.Children.Add(Label(string.Join(" ", Enumerable.Range(0, 8).Select(delegate(int group)
                {
                    // Group size is the length divided by eight, rounded up, and both Math.Min
                    // calls keep Substring in range. For a 20-character fingerprint size is 3,
                    // group 6 takes the last 2 characters and group 7 starts at 20 and yields an
                    // empty string.
                    int size = (fp.Length + 7) / 8;
                    int start = Math.Min(fp.Length, group * size);
                    return fp.Substring(start, Math.Min(size, fp.Length - start));
                })), 13));
            }
            string peerPrint = Crypto.Fingerprint((string)peer["publicKey"]);
            // A verified peer gets a label; otherwise a button is added whose handler object holds
            // the fingerprint and the button itself.
            if (IsVerified(peer))
            {
                panel.Children.Add(Label(T("Verified contact"), 14));
            }
            else
            {
                Button markVerified = new Button { Content = T("Mark as verified"), Margin = new Thickness(0, 10, 0, 8) };
                // The fingerprint read above is written to the file IsVerified reads.
                markVerified.Click += new MarkVerifiedScope { scope = new VerificationScope { peerPrint = peerPrint, owner = this }, markVerified = markVerified }.OnMarkVerified;
                panel.Children.Add(markVerified);
            }
            panel.Children.Add(Label("The server sees account names, message times, and who talks to whom. Message bodies are encrypted. First contact still trusts the server's key directory; compare fingerprints for stronger assurance. This prototype has not had an independent security audit.", 13));
            // Shown modally, so this call returns only after the dialog closes.
            Dialog("Verify your connection", panel).ShowDialog();
        }
    }
}
