// A stand-in for the Illusion relay server, all in memory, for running the client locally; its "email" service is a plain stand-in that prints codes on the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace IllusionRelay
{
    sealed class HttpError : Exception { public readonly int Status; public HttpError(int status, string message) : base(message) { Status = status; } }

    sealed class User {
        public string Id, Username, DisplayName, PublicKey, Email = "", PendingEmail, EmailCode, RecoveryCode;
        public byte[] Salt, Hash;
        public Dictionary<string, object> Profile = new Dictionary<string, object>();
        public long EmailCodeExpires, RecoveryExpires, Rev = 1;
        public int EmailTries, RecoveryTries;
        public readonly HashSet<string> Blocked = new HashSet<string>();
    }
    sealed class Session { public string Id, Token, UserId; public long CreatedAt, LastSeenAt; }
    sealed class Msg { public long Id, CreatedAt, ExpiresAt; public int Size; public string SenderId, RecipientId, ClientId; public object Envelope, Media; public bool ViewOnce; }
    sealed class Pair { public string A, B; public int Ttl; public long Last; public readonly List<Msg> Messages = new List<Msg>(); public readonly List<long> Removed = new List<long>(); }
    sealed class Challenge { public string UserId, Nonce; public long ExpiresAt; }
    sealed class Call {
        public HttpListenerRequest Request; public Dictionary<string, object> Body; public Session Session; public User Me; public string Arg;
        public string Q(string key) { return Request.QueryString[key]; }
    }

    static class RelayServer {
        static readonly object Gate = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly string Boot = Hex(4), RegistrationCode = Environment.GetEnvironmentVariable("ILLUSION_REGISTRATION_CODE");
        static readonly Dictionary<string, User> Users = new Dictionary<string, User>(), ByName = new Dictionary<string, User>();
        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();   // by token
        static readonly Dictionary<string, Pair> Pairs = new Dictionary<string, Pair>();
        static readonly Dictionary<long, Msg> ById = new Dictionary<long, Msg>();
        static readonly Dictionary<string, Msg> ByClient = new Dictionary<string, Msg>();        // senderId|clientId, kept after removal
        static readonly Dictionary<string, long> LastRead = new Dictionary<string, long>(), Receipts = new Dictionary<string, long>(); // reader|peer
        static readonly Dictionary<string, Challenge> Challenges = new Dictionary<string, Challenge>();
        static readonly List<Dictionary<string, object>> Reports = new List<Dictionary<string, object>>();
        static long nextMessage = 1, nextRequest = 1;
        const int PageSize = 50, Budget = 9000000, MaxBody = 16 * 1024 * 1024, MaxMediaData = 5600008, PollMs = 8000;
        static readonly int[] Timers = { 0, 60, 3600, 86400, 604800, 2592000 };
        static readonly string[] ReportReasons = { "spam", "harassment", "threats", "sexual-content", "other" };
        static readonly Dictionary<string, int> ProfileLimits = new Dictionary<string, int> {
            { "bio", 180 }, { "accent", 32 }, { "textColor", 32 }, { "font", 64 }, { "effect", 32 }, { "avatar", 400000 }, { "banner", 400000 } };
        static readonly Dictionary<string, Func<Call, object>> Open = new Dictionary<string, Func<Call, object>> {
            { "POST /v1/register", Register }, { "POST /v1/login", Login }, { "GET /v1/public", Public },
            { "POST /v1/recovery/start", RecoveryStart }, { "POST /v1/recovery/finish", RecoveryFinish },
            { "POST /v1/recovery/key/challenge", KeyChallenge }, { "POST /v1/recovery/key/finish", KeyFinish } };
        static readonly Dictionary<string, Func<Call, object>> Authed = new Dictionary<string, Func<Call, object>> {
            { "GET /v1/me", c => new Dictionary<string, object> { { "user", Wire(c.Me, true) } } }, { "POST /v1/logout", Logout },
            { "GET /v1/sessions", ListSessions }, { "DELETE /v1/sessions", EndOtherSessions }, { "DELETE /v1/sessions/*", EndSession },
            { "GET /v1/users", FindUser }, { "GET /v1/chats", Chats }, { "GET /v1/messages", Messages }, { "POST /v1/messages", SendMessage },
            { "POST /v1/read", Read }, { "POST /v1/open", OpenOnce }, { "GET /v1/events", Events }, { "POST /v1/reports", Report },
            { "GET /v1/email/status", EmailStatus }, { "POST /v1/email/verification/start", EmailStart }, { "POST /v1/email/verification/complete", EmailComplete },
            { "PUT /v1/profile", Profile }, { "GET /v1/chat-settings", GetChatSettings }, { "PUT /v1/chat-settings", PutChatSettings },
            { "PUT /v1/block", Block }, { "POST /account/delete/request", DeletionRequest } };

        static int Main(string[] args) {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:3789/";
            if (!prefix.EndsWith("/")) prefix += "/";
            Uri uri;
            if (!Uri.TryCreate(prefix, UriKind.Absolute, out uri) || uri.Scheme != "http" || !uri.IsLoopback || uri.AbsolutePath != "/") {
                Console.Error.WriteLine("Give a loopback prefix such as http://127.0.0.1:3789/ (this stand-in never listens beyond this computer).");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try { listener.Start(); }
            catch (HttpListenerException e) {
                Console.Error.WriteLine("Cannot listen on " + prefix + ": " + e.Message);
                Console.Error.WriteLine("On Windows try http://localhost:3789/ or reserve the address: netsh http add urlacl url=" + prefix + " user=%USERNAME%");
                return 1;
            }
            Console.WriteLine("Illusion relay stand-in (in memory) listening on " + prefix + (RegistrationCode != null ? " (registration code required)" : ""));
            new Thread(() => { while (true) { Thread.Sleep(1000); lock (Gate) Sweep(); } }) { IsBackground = true }.Start();
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception e) { Console.Error.WriteLine("listener: " + e.Message); continue; }
                new Thread(() => Handle(context)) { IsBackground = true }.Start();   // one thread per request: /v1/events waits
            }
        }

        static void Handle(HttpListenerContext context) {
            var clock = Stopwatch.StartNew();
            var request = context.Request;
            string method = request.HttpMethod, path = request.Url.AbsolutePath;
            int status = 200; object reply;
            try { reply = Route(method, path, request); }
            catch (HttpError e) { status = e.Status; reply = Error(e.Message); }
            catch (Exception e) { status = 500; reply = Error("The relay stand-in failed: " + e.Message); Console.Error.WriteLine(e); }
            try {
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                var response = context.Response;
                response.StatusCode = status; response.ContentType = "application/json; charset=utf-8"; response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length); response.Close();
            } catch (Exception e) { Console.Error.WriteLine("reply failed: " + e.Message); }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + method + " " + path + " -> " + status + " (" + clock.ElapsedMilliseconds + " ms)");
        }

        static object Route(string method, string path, HttpListenerRequest request) {
            var call = new Call { Request = request };
            string key = method + " " + path;
            if (path.StartsWith("/v1/sessions/") && path.Length > 13) { call.Arg = Uri.UnescapeDataString(path.Substring(13)); key = method + " /v1/sessions/*"; }
            Func<Call, object> handler;
            bool auth = Authed.TryGetValue(key, out handler);
            if (!auth && !Open.TryGetValue(key, out handler)) {
                bool known = Authed.Keys.Concat(Open.Keys).Any(k => k.Substring(k.IndexOf(' ') + 1) == key.Substring(key.IndexOf(' ') + 1));
                throw known ? new HttpError(405, "Method " + method + " is not allowed here.") : new HttpError(404, "No such endpoint: " + path);
            }
            call.Body = ReadBody(request);   // read before taking the lock
            lock (Gate) {
                Sweep();
                if (auth) {
                    string header = request.Headers["Authorization"] ?? "";
                    if (!header.StartsWith("Bearer ")) throw new HttpError(401, "Sign in first.");
                    if (!Sessions.TryGetValue(header.Substring(7).Trim(), out call.Session)) throw new HttpError(401, "This session has ended. Sign in again.");
                    call.Me = Users[call.Session.UserId];
                    call.Session.LastSeenAt = Now();
                }
                return handler(call);
            }
        }

        static Dictionary<string, object> ReadBody(HttpListenerRequest request) {
            if (!request.HasEntityBody) return new Dictionary<string, object>();
            if (request.ContentLength64 > MaxBody) throw new HttpError(413, "The request is too large.");
            var buffer = new MemoryStream(); var chunk = new byte[65536]; int n;
            while ((n = request.InputStream.Read(chunk, 0, chunk.Length)) > 0)
                if (buffer.Length + n > MaxBody) throw new HttpError(413, "The request is too large."); else buffer.Write(chunk, 0, n);
            string text = Encoding.UTF8.GetString(buffer.ToArray());
            if (text.Trim() == "") return new Dictionary<string, object>();
            try { return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
            catch { throw new HttpError(400, "The body must be a JSON object."); }
        }

        // ---- helpers -------------------------------------------------------------------------
        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        static Dictionary<string, object> Error(string text) { return new Dictionary<string, object> { { "error", text } }; }
        static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        static byte[] Random(int size) { var b = new byte[size]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        static string Hex(int size) { return BitConverter.ToString(Random(size)).Replace("-", "").ToLowerInvariant(); }
        static string Letters() { const string a = "ABCDEFGHJKLMNPQRSTUVWXYZ"; return new string(Random(6).Select(b => a[b % a.Length]).ToArray()); }
        static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) ? v as string : null; }
        static bool Bool(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v is bool && (bool)v; }
        static long Lng(object v, string what) {
            if (v == null) return 0;
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); } catch { throw new HttpError(400, what + " must be a number."); }
        }
        static string PairKey(string a, string b) { return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a; }
        static Pair GetPair(string a, string b, bool create) {
            Pair p; string key = PairKey(a, b);
            if (!Pairs.TryGetValue(key, out p) && create) Pairs[key] = p = new Pair { A = a, B = b };
            return p;
        }
        static User UserById(string id) { User u; if (id == null || !Users.TryGetValue(id, out u)) throw new HttpError(404, "No such user."); return u; }
        static void Bump(string userId) { User u; if (Users.TryGetValue(userId, out u)) u.Rev++; Monitor.PulseAll(Gate); }
        static bool Same(string a, string b) { return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase); }
        // PBKDF2 is slow on purpose (most of a second under mono), so the state lock is let go while it runs;
        // callers re-check anything that could change meanwhile.
        static byte[] Derive(string password, byte[] salt) {
            Monitor.Exit(Gate);
            try { using (var k = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256)) return k.GetBytes(32); }
            finally { Monitor.Enter(Gate); }
        }
        static void SetPassword(User u, string password) { var salt = Random(16); var hash = Derive(password, salt); u.Salt = salt; u.Hash = hash; }
        static bool CheckPassword(User u, string password) {
            if (password == null) return false;
            byte[] stored = u.Hash, h = Derive(password, u.Salt); int d = 0;
            for (int i = 0; i < h.Length; i++) d |= h[i] ^ stored[i];
            return d == 0;
        }
        static string NewPassword(Dictionary<string, object> body, int max) {
            string p = Str(body, "password");
            if (p == null || p.Length < 10 || p.Length > max) throw new HttpError(400, "Use a password of 10–" + max + " characters.");
            return p;
        }
        static Dictionary<string, object> Wire(User u, bool self) {
            var d = new Dictionary<string, object> { { "id", u.Id }, { "username", u.Username }, { "displayName", u.DisplayName }, { "publicKey", u.PublicKey }, { "profile", new Dictionary<string, object>(u.Profile) } };
            if (self) d["email"] = u.Email;
            return d;
        }
        // A view-once message is listed without its envelope and media: only /v1/open hands them out, once.
        static Dictionary<string, object> Wire(Msg m, bool full) {
            var d = new Dictionary<string, object> { { "id", m.Id }, { "senderId", m.SenderId }, { "recipientId", m.RecipientId }, { "clientId", m.ClientId },
                { "viewOnce", m.ViewOnce }, { "createdAt", m.CreatedAt }, { "expiresAt", m.ExpiresAt } };
            if (full || !m.ViewOnce) { d["envelope"] = m.Envelope; d["media"] = m.Media; }
            return d;
        }
        static Session NewSession(User u) {
            var s = new Session { Id = Hex(8), Token = Hex(32), UserId = u.Id, CreatedAt = Now() };
            s.LastSeenAt = s.CreatedAt; Sessions[s.Token] = s; return s;
        }
        static int EndSessions(Func<Session, bool> which) {
            var ended = Sessions.Values.Where(which).ToList();
            foreach (var s in ended) Sessions.Remove(s.Token);
            Monitor.PulseAll(Gate);   // waiting /v1/events calls of an ended session answer 401
            return ended.Count;
        }
        static void Remove(Pair p, Msg m) {
            p.Messages.Remove(m); ById.Remove(m.Id); p.Removed.Add(m.Id);
            if (p.Removed.Count > 5000) p.Removed.RemoveRange(0, p.Removed.Count - 5000);
            Bump(m.SenderId); Bump(m.RecipientId);
        }
        static void Sweep() {
            long now = Now();
            foreach (var p in Pairs.Values) foreach (var m in p.Messages.Where(m => m.ExpiresAt > 0 && m.ExpiresAt <= now).ToList()) Remove(p, m);
            foreach (var id in Challenges.Where(c => c.Value.ExpiresAt <= now).Select(c => c.Key).ToList()) Challenges.Remove(id);
        }
        // Takes up to PageSize messages (and at most Budget bytes, since the client buffers 12 MB per reply) from
        // the start (forward) or the end of the list; the result is in ascending id order.
        static List<Msg> Page(List<Msg> source, bool forward, out bool more) {
            var page = new List<Msg>(); long size = 0;
            for (int i = 0; i < source.Count && page.Count < PageSize; i++) {
                var m = source[forward ? i : source.Count - 1 - i];
                if (page.Count > 0 && size + m.Size > Budget) break;
                page.Add(m); size += m.Size;
            }
            more = page.Count < source.Count;
            if (!forward) page.Reverse();
            return page;
        }

        // ---- accounts and sessions -----------------------------------------------------------
        static object Register(Call c) {
            string username = Str(c.Body, "username") ?? "", publicKey = Str(c.Body, "publicKey");
            if (!Regex.IsMatch(username, @"\A[A-Za-z0-9_-]{2,24}\z")) throw new HttpError(400, "Usernames must be 2–24 characters: Latin letters (A–Z), numbers, _ or -.");
            username = username.ToLowerInvariant();
            string password = NewPassword(c.Body, 1024);
            if (Str(c.Body, "ageBand") != "18+" || !Bool(c.Body, "acceptTerms") || !Bool(c.Body, "acknowledgePrivacy"))
                throw new HttpError(400, "Registration needs the 18+ age band and both policy acknowledgements.");
            if (RegistrationCode != null && Str(c.Body, "registrationCode") != RegistrationCode) throw new HttpError(403, "Registration needs a valid invitation code.");
            if (!PublicKeyOk(publicKey)) throw new HttpError(400, "A 3072-bit RSA public key (XML) is required.");
            string display = (Str(c.Body, "displayName") ?? "").Trim();
            if (display.Length > 64) throw new HttpError(400, "Keep the display name to 64 characters.");
            if (ByName.ContainsKey(username)) throw new HttpError(409, "That username is taken.");
            var u = new User { Id = "u" + Hex(8), Username = username, DisplayName = display == "" ? username : display, PublicKey = publicKey };
            SetPassword(u, password);
            if (ByName.ContainsKey(username)) throw new HttpError(409, "That username is taken.");   // taken while hashing
            Users[u.Id] = u; ByName[username] = u;
            Console.WriteLine("registered @" + username + " as " + u.Id);
            return new Dictionary<string, object> { { "token", NewSession(u).Token }, { "user", Wire(u, true) } };
        }
        static bool PublicKeyOk(string xml) {
            if (xml == null || xml.Length > 8192 || xml.Contains("<!") || xml.Contains("<?") || xml.Contains("&") || xml.Contains("<D>")) return false;
            try { using (var r = new RSACryptoServiceProvider()) { r.PersistKeyInCsp = false; r.FromXmlString(xml); return r.KeySize == 3072; } } catch { return false; }
        }
        static object Login(Call c) {
            User u;
            if (!ByName.TryGetValue((Str(c.Body, "username") ?? "").Trim().ToLowerInvariant(), out u) || !CheckPassword(u, Str(c.Body, "password")))
                throw new HttpError(401, "Wrong username or password.");
            return new Dictionary<string, object> { { "token", NewSession(u).Token }, { "user", Wire(u, true) } };
        }
        static object Logout(Call c) { EndSessions(s => s == c.Session); return Ok(); }
        static object Public(Call c) {
            return new Dictionary<string, object> { { "service", "illusion-relay (local stand-in)" }, { "api", "v1" }, { "liveTransport", "poll" },
                { "registrationCodeRequired", RegistrationCode != null }, { "emailRecovery", true } };
        }
        static object ListSessions(Call c) {
            var list = Sessions.Values.Where(s => s.UserId == c.Me.Id).OrderBy(s => s.CreatedAt).Select(s => new Dictionary<string, object> {
                { "id", s.Id }, { "current", s == c.Session }, { "createdAt", s.CreatedAt }, { "lastSeenAt", s.LastSeenAt } }).ToList();
            return new Dictionary<string, object> { { "sessions", list } };
        }
        static object EndSession(Call c) {
            var s = Sessions.Values.FirstOrDefault(x => x.UserId == c.Me.Id && x.Id == c.Arg);
            if (s == null) throw new HttpError(404, "No such session.");
            EndSessions(x => x == s);
            return new Dictionary<string, object> { { "current", s == c.Session } };
        }
        static object EndOtherSessions(Call c) {
            return new Dictionary<string, object> { { "ended", EndSessions(s => s.UserId == c.Me.Id && s != c.Session) }, { "current", false } };
        }
        static object FindUser(Call c) {
            User u;
            if (!ByName.TryGetValue((c.Q("username") ?? "").Trim().TrimStart('@').ToLowerInvariant(), out u)) throw new HttpError(404, "No user with that username.");
            return new Dictionary<string, object> { { "user", Wire(u, u == c.Me) } };
        }
        static object Profile(Call c) {
            string name = (Str(c.Body, "displayName") ?? "").Trim();
            if (name.Length < 1 || name.Length > 64) throw new HttpError(400, "Enter a display name of 1–64 characters.");
            object raw; c.Body.TryGetValue("profile", out raw);
            if (raw != null && !(raw is Dictionary<string, object>)) throw new HttpError(400, "profile must be an object.");
            var profile = new Dictionary<string, object>();
            foreach (var pair in (raw as Dictionary<string, object>) ?? profile) {
                int limit;
                if (!ProfileLimits.TryGetValue(pair.Key, out limit) || pair.Value == null) continue;   // unknown keys are dropped
                if (!(pair.Value is string) || ((string)pair.Value).Length > limit) throw new HttpError(400, "Profile field '" + pair.Key + "' must be text of at most " + limit + " characters.");
                profile[pair.Key] = pair.Value;
            }
            c.Me.DisplayName = name; c.Me.Profile = profile; Bump(c.Me.Id);
            foreach (var p in Pairs.Values.Where(p => p.A == c.Me.Id || p.B == c.Me.Id)) { Bump(p.A); Bump(p.B); }   // their chat lists show it
            return new Dictionary<string, object> { { "user", Wire(c.Me, true) } };
        }
        static object DeletionRequest(Call c) {
            string token = Str(c.Body, "token");
            if (!string.IsNullOrEmpty(token) && token != c.Session.Token) throw new HttpError(403, "The token does not match this session.");
            if ((Str(c.Body, "username") ?? "").Trim().ToLowerInvariant() != c.Me.Username) throw new HttpError(400, "Type your own username to confirm.");
            if (!CheckPassword(c.Me, Str(c.Body, "password"))) throw new HttpError(403, "Wrong password.");
            long id = nextRequest++;
            Console.WriteLine("deletion request #" + id + " from @" + c.Me.Username + " (for host review; nothing is deleted)");
            return new Dictionary<string, object> { { "ok", true }, { "requestId", id } };
        }

        // ---- chats and messages --------------------------------------------------------------
        static object Chats(Call c) {
            var chats = new List<Dictionary<string, object>>(); long size = 0;
            foreach (var p in Pairs.Values.Where(p => (p.A == c.Me.Id || p.B == c.Me.Id) && p.Last > 0).OrderByDescending(p => p.Last)) {
                string other = p.A == c.Me.Id ? p.B : p.A;
                var chat = Wire(Users[other], other == c.Me.Id);
                var last = p.Messages.LastOrDefault();
                // The newest message rides along for the preview while the reply stays under the client's buffer.
                if (last != null && size + last.Size <= Budget) { chat["lastMessage"] = Wire(last, false); size += last.Size; }
                long read; LastRead.TryGetValue(c.Me.Id + "|" + other, out read);
                chat["unread"] = other == c.Me.Id ? 0 : p.Messages.Count(m => m.SenderId == other && m.Id > read);
                chats.Add(chat);
            }
            return new Dictionary<string, object> { { "chats", chats } };
        }
        static object Messages(Call c) {
            var peer = UserById(c.Q("peer")); var p = GetPair(c.Me.Id, peer.Id, false);
            var all = p == null ? new List<Msg>() : p.Messages;
            long after = Lng(c.Q("after"), "after"), before = Lng(c.Q("before"), "before"); bool more;
            var page = after > 0 ? Page(all.Where(m => m.Id > after).ToList(), true, out more)
                : Page(before > 0 ? all.Where(m => m.Id < before).ToList() : all, false, out more);
            long receipt; Receipts.TryGetValue(peer.Id + "|" + c.Me.Id, out receipt);
            long readThrough = all.Where(m => m.SenderId == c.Me.Id && m.RecipientId == peer.Id && m.Id <= receipt).Select(m => m.Id).DefaultIfEmpty(0).Max();
            return new Dictionary<string, object> { { "messages", page.Select(m => Wire(m, false)).ToList() }, { "hasMore", more }, { "readThrough", readThrough },
                { "ttlSeconds", p == null ? 0 : p.Ttl }, { "removedIds", p == null ? new List<long>() : p.Removed.ToList() } };
        }
        static object SendMessage(Call c) {
            string to = Str(c.Body, "recipientId"), clientId = Str(c.Body, "clientId");
            if (to == null || string.IsNullOrEmpty(clientId) || clientId.Length > 100) throw new HttpError(400, "recipientId and clientId are required.");
            var recipient = UserById(to);
            Msg known;
            if (ByClient.TryGetValue(c.Me.Id + "|" + clientId, out known)) {   // a retried delivery gets the stored copy back
                if (known.RecipientId != to) throw new HttpError(409, "That clientId was already used for another chat.");
                return new Dictionary<string, object> { { "message", Wire(known, true) } };
            }
            if (c.Me.Blocked.Contains(to)) throw new HttpError(403, "You blocked this user. Unblock them to send messages.");
            if (recipient.Blocked.Contains(c.Me.Id)) throw new HttpError(403, "This user is not accepting your messages.");
            var envelope = c.Body.ContainsKey("envelope") ? c.Body["envelope"] as Dictionary<string, object> : null;
            bool viewOnce = CheckEnvelope(envelope, c.Me.Id, to);
            if (viewOnce && to == c.Me.Id) throw new HttpError(400, "View once is for messages to someone else.");
            object media; c.Body.TryGetValue("media", out media);
            var md = media as Dictionary<string, object>;
            if (media != null && (md == null || Str(md, "kind") == null || Str(md, "mime") == null || Str(md, "data") == null || Str(md, "data").Length > MaxMediaData))
                throw new HttpError(400, "media must be {kind, mime, data} with at most " + MaxMediaData + " characters of data.");
            var p = GetPair(c.Me.Id, to, true); long now = Now();
            var m = new Msg { Id = nextMessage++, SenderId = c.Me.Id, RecipientId = to, ClientId = clientId, Envelope = envelope, Media = media, ViewOnce = viewOnce,
                CreatedAt = now, ExpiresAt = p.Ttl > 0 ? now + p.Ttl * 1000L : 0 };
            var wire = Wire(m, true); m.Size = Json.Serialize(wire).Length;
            p.Messages.Add(m); p.Last = m.Id; ById[m.Id] = m; ByClient[c.Me.Id + "|" + clientId] = m;
            Bump(c.Me.Id); Bump(to);
            return new Dictionary<string, object> { { "message", wire } };
        }
        // The relay cannot read the envelope; it checks the shape Crypto.Encrypt writes and returns policy.viewOnce.
        static bool CheckEnvelope(Dictionary<string, object> e, string sender, string recipient) {
            const string bad = "envelope must be an Illusion v1/v2 envelope for this sender and recipient.";
            if (e == null || Json.Serialize(e).Length > 262144) throw new HttpError(400, bad);
            int v; try { v = Convert.ToInt32(e.ContainsKey("v") ? e["v"] : null); } catch { throw new HttpError(400, bad); }
            var keys = e.ContainsKey("keys") ? e["keys"] as Dictionary<string, object> : null;
            if ((v != 1 && v != 2) || keys == null || !(new[] { "iv", "ciphertext", "mac", "signature" }.All(k => Str(e, k) != null)) || Str(keys, sender) == null || Str(keys, recipient) == null)
                throw new HttpError(400, bad);
            if (v == 1) return false;
            var policy = e.ContainsKey("policy") ? e["policy"] as Dictionary<string, object> : null;
            if (policy == null || !(policy.ContainsKey("viewOnce") && policy["viewOnce"] is bool) || !policy.ContainsKey("ttlSeconds")) throw new HttpError(400, bad);
            return (bool)policy["viewOnce"];
        }
        static object Read(Call c) {
            var peer = UserById(Str(c.Body, "peerId"));
            long upTo = Lng(c.Body.ContainsKey("upTo") ? c.Body["upTo"] : null, "upTo");
            string key = c.Me.Id + "|" + peer.Id; long old;
            if (!LastRead.TryGetValue(key, out old) || upTo > old) { LastRead[key] = upTo; Bump(c.Me.Id); }
            if (Bool(c.Body, "sendReceipts") && (!Receipts.TryGetValue(key, out old) || upTo > old)) { Receipts[key] = upTo; Bump(peer.Id); }
            return Ok();
        }
        static object OpenOnce(Call c) {
            Msg m;
            if (!ById.TryGetValue(Lng(c.Body.ContainsKey("id") ? c.Body["id"] : null, "id"), out m) || (m.SenderId != c.Me.Id && m.RecipientId != c.Me.Id))
                throw new HttpError(404, "This message is no longer available.");
            if (!m.ViewOnce) throw new HttpError(400, "This is not a view-once message.");
            if (m.RecipientId != c.Me.Id) throw new HttpError(403, "Only the recipient can open a view-once message.");
            var wire = Wire(m, true);
            Remove(GetPair(m.SenderId, m.RecipientId, false), m);
            return new Dictionary<string, object> { { "message", wire } };
        }
        // Long poll: waits up to PollMs while nothing changed for this user; the cursor is "<boot>.<change counter>".
        static object Events(Call c) {
            string cursor = c.Q("cursor") ?? ""; long seen = -1;
            if (cursor.StartsWith(Boot + ".")) long.TryParse(cursor.Substring(Boot.Length + 1), out seen);
            for (long deadline = Now() + PollMs, left; c.Me.Rev == seen && (left = deadline - Now()) > 0; ) {
                Monitor.Wait(Gate, (int)left);
                if (!Sessions.ContainsKey(c.Session.Token)) throw new HttpError(401, "This session has ended. Sign in again.");
            }
            return new Dictionary<string, object> { { "cursor", Boot + "." + c.Me.Rev }, { "changed", c.Me.Rev != seen } };
        }
        static object GetChatSettings(Call c) { return ChatSettings(c.Me, UserById(c.Q("peer"))); }
        static object ChatSettings(User me, User peer) {
            var p = GetPair(me.Id, peer.Id, false);
            return new Dictionary<string, object> { { "ttlSeconds", p == null ? 0 : p.Ttl }, { "blocked", me.Blocked.Contains(peer.Id) } };
        }
        static object PutChatSettings(Call c) {
            var peer = UserById(Str(c.Body, "peer"));
            long ttl = Lng(c.Body.ContainsKey("ttlSeconds") ? c.Body["ttlSeconds"] : null, "ttlSeconds");
            if (!Timers.Contains((int)ttl) || ttl != (int)ttl) throw new HttpError(400, "Choose one of the offered timers: " + string.Join(", ", Timers) + " seconds.");
            GetPair(c.Me.Id, peer.Id, true).Ttl = (int)ttl;
            Bump(c.Me.Id); Bump(peer.Id);
            Console.WriteLine("chat timer @" + c.Me.Username + " / @" + peer.Username + ": " + ttl + " s");
            return ChatSettings(c.Me, peer);
        }
        static object Block(Call c) {
            var peer = UserById(Str(c.Body, "peer"));
            if (peer == c.Me) throw new HttpError(400, "You can't block yourself.");
            if (!c.Body.ContainsKey("blocked") || !(c.Body["blocked"] is bool)) throw new HttpError(400, "blocked must be true or false.");
            if (Bool(c.Body, "blocked")) c.Me.Blocked.Add(peer.Id); else c.Me.Blocked.Remove(peer.Id);
            Bump(c.Me.Id); Bump(peer.Id);
            return new Dictionary<string, object> { { "blocked", c.Me.Blocked.Contains(peer.Id) } };
        }
        static object Report(Call c) {
            var target = UserById(Str(c.Body, "targetId"));
            if (target == c.Me) throw new HttpError(400, "You can't report yourself.");
            string reason = Str(c.Body, "reason"), note = Str(c.Body, "note") ?? "";
            if (!ReportReasons.Contains(reason)) throw new HttpError(400, "reason must be one of: " + string.Join(", ", ReportReasons) + ".");
            if (note.Length > 2000) throw new HttpError(400, "Keep the note to 2,000 characters.");
            object messageId = c.Body.ContainsKey("messageId") ? c.Body["messageId"] : null; Msg m;
            if (messageId != null && ById.TryGetValue(Lng(messageId, "messageId"), out m) && PairKey(m.SenderId, m.RecipientId) != PairKey(c.Me.Id, target.Id))
                throw new HttpError(400, "That message is not part of your chat with this user.");
            object evidence = c.Body.ContainsKey("evidence") ? c.Body["evidence"] : null;
            if (evidence != null && !(evidence is Dictionary<string, object>)) throw new HttpError(400, "evidence must be an object.");
            var report = new Dictionary<string, object> { { "reportId", Reports.Count + 1 }, { "by", c.Me.Id }, { "targetId", target.Id }, { "reason", reason }, { "note", note },
                { "messageId", messageId }, { "evidence", evidence }, { "createdAt", Now() } };
            Reports.Add(report);
            Console.WriteLine("report #" + report["reportId"] + " by @" + c.Me.Username + " about @" + target.Username + ": " + reason
                + (messageId != null ? " (message " + messageId + (evidence != null ? ", with evidence" : "") + ")" : ""));
            return new Dictionary<string, object> { { "reportId", report["reportId"] } };
        }

        // ---- email and recovery (the mail service prints to this console) ---------------------
        static object EmailStatus(Call c) {
            return new Dictionary<string, object> { { "available", true }, { "verified", c.Me.Email != "" }, { "email", c.Me.Email } };
        }
        static object EmailStart(Call c) {
            string email = (Str(c.Body, "email") ?? "").Trim();
            if (email.Length > 254 || !Regex.IsMatch(email, @"\A[^@\s]+@[^@\s]+\.[^@\s]+\z")) throw new HttpError(400, "Enter a valid email address.");
            c.Me.PendingEmail = email; c.Me.EmailCode = Letters(); c.Me.EmailCodeExpires = Now() + 15 * 60000; c.Me.EmailTries = 0;
            Console.WriteLine("[mail stand-in] verification code for @" + c.Me.Username + " <" + email + ">: " + c.Me.EmailCode);
            return Ok();
        }
        static object EmailComplete(Call c) {
            var u = c.Me;
            bool good = u.EmailCode != null && Now() < u.EmailCodeExpires && u.EmailTries < 5 && Same(Str(c.Body, "email"), u.PendingEmail) && Same(Str(c.Body, "code"), u.EmailCode);
            if (!good) { u.EmailTries++; throw new HttpError(400, "The code is wrong or has expired. Send a new one."); }
            u.Email = u.PendingEmail; u.PendingEmail = u.EmailCode = null;
            Bump(u.Id);
            return new Dictionary<string, object> { { "user", Wire(u, true) } };
        }
        static object RecoveryStart(Call c) {
            User u; string name = (Str(c.Body, "username") ?? "").Trim().ToLowerInvariant();
            // The same answer whether or not the details match, so the call does not reveal accounts.
            if (ByName.TryGetValue(name, out u) && u.Email != "" && Same(Str(c.Body, "email"), u.Email)) {
                u.RecoveryCode = Letters(); u.RecoveryExpires = Now() + 15 * 60000; u.RecoveryTries = 0;
                Console.WriteLine("[mail stand-in] recovery code for @" + name + " <" + u.Email + ">: " + u.RecoveryCode);
            } else Console.WriteLine("[mail stand-in] recovery asked for '" + name + "': no verified account with that email, nothing sent");
            return Ok();
        }
        static object RecoveryFinish(Call c) {
            string password = NewPassword(c.Body, 128);
            User u; ByName.TryGetValue((Str(c.Body, "username") ?? "").Trim().ToLowerInvariant(), out u);
            bool good = u != null && u.RecoveryCode != null && Now() < u.RecoveryExpires && u.RecoveryTries < 5 && Same(Str(c.Body, "email"), u.Email) && Same(Str(c.Body, "code"), u.RecoveryCode);
            if (!good) { if (u != null) u.RecoveryTries++; throw new HttpError(400, "The code is wrong or has expired. Ask for a new one."); }
            u.RecoveryCode = null; SetPassword(u, password);
            EndSessions(s => s.UserId == u.Id);
            Console.WriteLine("password of @" + u.Username + " reset by email code; its sessions ended");
            return Ok();
        }
        static object KeyChallenge(Call c) {
            User u;
            if (!ByName.TryGetValue((Str(c.Body, "username") ?? "").Trim().ToLowerInvariant(), out u)) throw new HttpError(404, "No account with that username.");
            var ch = new Challenge { UserId = u.Id, Nonce = Convert.ToBase64String(Random(32)), ExpiresAt = Now() + 5 * 60000 };
            string id = Hex(16); Challenges[id] = ch;
            return new Dictionary<string, object> { { "challengeId", id }, { "challenge", ch.Nonce }, { "expiresAt", ch.ExpiresAt } };
        }
        static object KeyFinish(Call c) {
            string password = NewPassword(c.Body, 128), id = Str(c.Body, "challengeId") ?? "", name = (Str(c.Body, "username") ?? "").Trim().ToLowerInvariant();
            Challenge ch; User u;
            if (Challenges.TryGetValue(id, out ch)) Challenges.Remove(id);   // single use, whatever the outcome
            if (ch == null || !ByName.TryGetValue(name, out u) || ch.UserId != u.Id || ch.ExpiresAt <= Now())
                throw new HttpError(400, "This recovery challenge is unknown, used or expired. Start again.");
            string text = "illusion:account-recovery:v1\n" + id + "\n" + u.Username + "\n" + ch.Nonce + "\n" + ch.ExpiresAt.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool valid;
            try {
                byte[] signature = Convert.FromBase64String(Str(c.Body, "signature") ?? "");
                using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(u.PublicKey); valid = rsa.VerifyData(Encoding.UTF8.GetBytes(text), "SHA256", signature); }
            } catch (FormatException) { throw new HttpError(400, "signature must be base64."); } catch (CryptographicException) { valid = false; }
            if (!valid) throw new HttpError(403, "The signature does not match this account's key.");
            SetPassword(u, password);
            EndSessions(s => s.UserId == u.Id);
            Console.WriteLine("password of @" + u.Username + " reset with the account key; its sessions ended");
            return Ok();
        }
    }
}
