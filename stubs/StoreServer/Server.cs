// Stand-in for the store's server: answers every route of the API client stand-in's route table
// (stubs/PublicApi/Routes.cs) over HTTP from a data folder (store.json and builds/), and serves
// the build packages and loose build files as the CDN under /cdn/<mirror>/<build>/. Sessions,
// ownership and EULA acceptance live in memory; only MarkOwned makes a game owned. /ws and /login
// stand in for the store's sign-in site that the launcher's LoginListener uses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using _belraDex.Public;
using API.Base;
using Newtonsoft.Json;

namespace StoreServer
{
    public sealed class Server : IDisposable
    {
        // The two download regions the launcher tells apart by these host suffixes in a link.
        static readonly string[] Mirrors = { "yandexcloud.net", "core.windows.net" };

        readonly string dataFolder;
        readonly object sync = new object();
        readonly Dictionary<string, Func<HttpListenerRequest, object>> routes;
        readonly Dictionary<int, Build> builds = new Dictionary<int, Build>();
        readonly Dictionary<string, UserData> sessions = new Dictionary<string, UserData>();
        readonly Dictionary<string, UserData> longTerm = new Dictionary<string, UserData>();
        readonly HashSet<string> remembered = new HashSet<string>();
        readonly HashSet<(int user, int project)> owned = new HashSet<(int, int)>();
        readonly HashSet<(int user, int project, int eula)> accepted = new HashSet<(int, int, int)>();
        readonly Dictionary<string, WebSocket> sockets = new Dictionary<string, WebSocket>();
        readonly int httpsPort;
        StoreData store;
        HttpListener listener;
        string cdnFolder;

        public int Port { get; private set; }
        public string Domain => "localhost:" + Port;
        public string BaseAddress => "http://" + Domain + "/";

        // dataFolder null: the Data folder beside this assembly (its original place, also when a
        // test runner shadow-copies it); port 0: any free port; httpsPort 0: no https.
        public Server(string dataFolder = null, int port = 0, int httpsPort = 0)
        {
            this.dataFolder = dataFolder ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "Data");
            Port = port;
            this.httpsPort = httpsPort;
            routes = new Dictionary<string, Func<HttpListenerRequest, object>>
            {
                [Routes.PreAuthorize] = PreAuthorize,
                [Routes.LogIn] = LogIn,
                [Routes.LogOut] = LogOut,
                [Routes.KeepAlive] = KeepAlive,
                [Routes.UserInfo] = r => { var u = Session(r); return new UserInfoResponse { id = u.id, login = u.login, tag = u.tag, region_id = u.region_id, download = u.download }; },
                [Routes.PreLoginByToken] = r => new PreLoginResponse { AccountId = store.users.FirstOrDefault(u => u.portal_tokens.Contains(Arg(r, "token")))?.id ?? 0 },
                [Routes.LoginByToken] = LoginByToken,
                [Routes.UserProjects] = UserProjects,
                [Routes.SystemSettings] = r => new List<SystemSettings> { FindProject(r, true).system_settings },
                [Routes.StartSettings] = r => FindProject(r, true).start_settings,
                [Routes.Maintenance] = r => FindProject(r, true).maintenance,
                [Routes.Banners] = r => FindProject(r, true).banners,
                [Routes.Redistributable] = r => new RedistResponse { redist = FindProject(r, true).redist },
                [Routes.GameToken] = GameToken,
                [Routes.PatchNotes] = r => Int(r, "project") == store.launcher.project ? store.launcher.patch_notes : FindProject(r, false).patch_notes,
                [Routes.History] = r => new LauncherHistoryResponse { version = Arg(r, "app") == store.launcher.app ? store.launcher.history : new List<_belraDex.Public.Version>() },
                [Routes.BuyPackage] = BuyPackage,
                [Routes.ComponentsVersion] = ComponentsVersion,
                [Routes.ComponentBuildItem] = r => { Session(r); return new BuildItem { json = JsonConvert.SerializeObject(FindBuild(r).Manifest) }; },
                [Routes.ComponentBuildDistrib] = BuildDistrib,
                [Routes.EulaList] = EulaList,
                [Routes.EulaContent] = EulaContent,
                [Routes.EulaAccept] = EulaAccept,
                [Routes.StatLogin] = Stat,
                [Routes.StatLogout] = Stat,
                [Routes.StatInstallStage] = Stat,
                [Routes.StatGameStart] = Stat,
                [Routes.StatGameEnd] = Stat,
            };
        }

        public void Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            // One CDN folder per port; one left there by an earlier run on this port is stale.
            cdnFolder = Path.Combine(Path.GetTempPath(), "StoreServer-" + Port);
            DeleteCdnFolder();
            store = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(Path.Combine(dataFolder, "store.json")));
            foreach (var p in store.projects)
            {
                Build previous = null;
                foreach (var b in p.builds)
                    builds[b.id] = previous = new Build(b.id, Path.Combine(dataFolder, "builds", p.project.id.ToString(), b.id.ToString()), previous, cdnFolder);
            }
            listener = new HttpListener();
            listener.Prefixes.Add(BaseAddress);
            // Any host name (localhost, node.localhost), with the certificate bound to the port.
            if (httpsPort != 0)
                listener.Prefixes.Add($"https://+:{httpsPort}/");
            listener.Start();
            Task.Run(() => Listen(listener));
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
            DeleteCdnFolder();
        }

        void DeleteCdnFolder()
        {
            try
            {
                if (cdnFolder != null && Directory.Exists(cdnFolder))
                    Directory.Delete(cdnFolder, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        public void Dispose() => Stop();

        // The only way a game becomes owned: a test marks it for a user (e-mail or login name).
        public void MarkOwned(string user, int projectId)
        {
            lock (sync)
            {
                var u = FindUser(user) ?? throw new ArgumentException("Unknown user " + user);
                owned.Add((u.id, projectId));
            }
        }

        async Task Listen(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await l.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var r = context.Request;
            var path = r.Url.AbsolutePath;
            int code = 200;
            byte[] body = null;
            try
            {
                if (path.StartsWith("/cdn/"))
                {
                    ServeFile(context);
                    return;
                }
                if (path == "/ws")
                {
                    AcceptSocket(context).Wait();
                    return;
                }
                if (path == "/login")
                {
                    LoginPage(context);
                    return;
                }
                if (!routes.TryGetValue(path, out var route))
                    throw new HttpError(404);
                object result;
                lock (sync)
                    result = route(r);
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            }
            catch (HttpError e)
            {
                code = e.Code;
            }
            catch (Exception e)
            {
                code = 500;
                Console.WriteLine(e);
            }
            Console.WriteLine($"{r.HttpMethod} {path} -> {code}");
            try
            {
                var response = context.Response;
                response.StatusCode = code;
                response.StatusDescription = code == 200 ? "OK" : "Error " + code;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body?.Length ?? 0;
                if (body != null)
                    response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        // /cdn/<mirror>/<build>/full.zip, /inc_<previous>.zip or /files/<relative path>. HEAD and
        // single byte ranges are answered for the downloader.
        void ServeFile(HttpListenerContext context)
        {
            var r = context.Request;
            var response = context.Response;
            var parts = Uri.UnescapeDataString(r.Url.AbsolutePath).Split('/');
            string file = null;
            if (parts.Length >= 5 && int.TryParse(parts[3], out var id) && builds.TryGetValue(id, out var build))
            {
                var root = Path.GetFullPath(build.Folder) + Path.DirectorySeparatorChar;
                file = parts[4] == "files" ? Path.GetFullPath(Path.Combine(root, string.Join("/", parts.Skip(5)))) : Path.Combine(cdnFolder, parts[3], parts[4]);
                if (parts[4] == "files" && !file.StartsWith(root) || parts.Length > 5 && parts[4] != "files" || !File.Exists(file))
                    file = null;
            }
            Console.WriteLine($"{r.HttpMethod} {r.Url.AbsolutePath} -> {(file == null ? 404 : 200)}");
            if (file == null)
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            var bytes = File.ReadAllBytes(file);
            long from = 0, to = bytes.Length - 1;
            var range = r.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var ends = range.Substring(6).Split('-');
                from = ends[0] == "" ? 0 : long.Parse(ends[0], CultureInfo.InvariantCulture);
                if (ends.Length > 1 && ends[1] != "")
                    to = Math.Min(to, long.Parse(ends[1], CultureInfo.InvariantCulture));
                if (from > to)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + bytes.Length);
                    response.Close();
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{bytes.Length}");
            }
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = to - from + 1;
            if (r.HttpMethod != "HEAD")
                response.OutputStream.Write(bytes, (int)from, (int)(to - from + 1));
            response.Close();
        }

        // ---- Sign-in

        object PreAuthorize(HttpListenerRequest r)
        {
            var u = LongTermUser(r);
            return new PreAuthResponse { login = u?.email ?? "", mode = RememberedUser(r) != null ? AuthMode.Full : AuthMode.Partial };
        }

        object LogIn(HttpListenerRequest r)
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(Arg(r, "credentials")));
            }
            catch (FormatException)
            {
                throw new HttpError(615);
            }
            int colon = text.IndexOf(':');
            var u = FindUser(colon < 0 ? text : text.Substring(0, colon));
            // After a full pre-authorization the launcher signs in with a placeholder password and
            // the user's remembered long-term token; any other token does not stand in for it.
            if (u == null || (colon < 0 || text.Substring(colon + 1) != u.password) && RememberedUser(r) != u)
                throw new HttpError(615);
            return SignIn(u, Arg(r, "autosign") == "true");
        }

        // A banned account gets empty tokens, its ban's reason and end.
        LoginResponse2 SignIn(UserData u, bool remember)
        {
            if (Banned(u.ban))
                return new LoginResponse2 { l_token = "", sid = "", reason = u.ban.reason, ban_expired = u.ban.ban_expired };
            Console.WriteLine($"signed in: {u.email}");
            return Issue(u, remember);
        }

        // Ends the session and its long-term token, so the next pre-authorization is not a full one.
        object LogOut(HttpListenerRequest r)
        {
            var u = Session(r);
            sessions.Remove(r.Headers[Routes.AccessTokenHeader]);
            if (LongTermUser(r) == u)
                longTerm.Remove(r.Headers[Routes.LongTermTokenHeader]);
            Console.WriteLine($"signed out: {u.email}");
            return true;
        }

        // An unknown long-term token answers null (the launcher's "failure"), not an error status.
        object KeepAlive(HttpListenerRequest r)
        {
            var u = LongTermUser(r);
            if (u == null)
                return null;
            var token = r.Headers[Routes.LongTermTokenHeader];
            longTerm.Remove(token);
            sessions.Remove(r.Headers[Routes.AccessTokenHeader] ?? "");
            return Issue(u, remembered.Remove(token));
        }

        object LoginByToken(HttpListenerRequest r)
        {
            var token = Arg(r, "token");
            var id = Int(r, "account");
            var u = store.users.FirstOrDefault(x => x.id == id && x.portal_tokens.Contains(token));
            return u == null || Banned(u.ban) ? null : Issue(u, false);
        }

        // A remembered long-term token ("remember me") makes the next pre-authorization a full one.
        LoginResponse2 Issue(UserData u, bool remember)
        {
            var tokens = new LoginResponse2 { sid = Guid.NewGuid().ToString("N"), l_token = Guid.NewGuid().ToString("N") };
            sessions[tokens.sid] = u;
            longTerm[tokens.l_token] = u;
            if (remember)
                remembered.Add(tokens.l_token);
            return tokens;
        }

        // ---- The sign-in site (LoginListener): the launcher's WebSocket waits under a new
        // connection id, which the browser's page then signs in.

        async Task AcceptSocket(HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var id = Guid.NewGuid().ToString("N");
            await Send(socket, new { connection_id = id });
            var buffer = new byte[4096];
            var request = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Console.WriteLine($"ws {id}: {Encoding.UTF8.GetString(buffer, 0, request.Count)}");
            lock (sync)
                sockets[id] = socket;
        }

        static Task Send(WebSocket socket, object message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        // GET: the form; POST: checks the login and password as LogIn does and sends the answer
        // down the socket kept for s_id.
        void LoginPage(HttpListenerContext context)
        {
            var r = context.Request;
            var id = r.QueryString["s_id"] ?? "";
            string message = null;
            bool done = false;
            if (r.HttpMethod == "POST")
            {
                NameValueCollection form;
                using (var reader = new StreamReader(r.InputStream, Encoding.UTF8))
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                WebSocket socket = null;
                LoginResponse2 answer = null;
                lock (sync)
                {
                    var u = FindUser(form["login"] ?? "");
                    if (u == null || form["password"] != u.password)
                        message = "Wrong e-mail, login or password.";
                    else if (!sockets.TryGetValue(id, out socket))
                        message = "No launcher waits for this sign-in: start it again from the launcher.";
                    else
                    {
                        sockets.Remove(id);
                        answer = SignIn(u, false);
                    }
                }
                if (answer != null)
                {
                    Send(socket, answer).Wait();
                    message = "Done: you can go back to the launcher.";
                    done = true;
                }
            }
            var html = $@"<!DOCTYPE html><html><head><meta charset=""utf-8""><title>Sign in</title></head><body>
<p>{WebUtility.HtmlEncode(message)}</p>" + (done ? "" : $@"
<form method=""post"" action=""/login?s_id={WebUtility.UrlEncode(id)}"">
<p><label>E-mail or login <input name=""login""></label></p>
<p><label>Password <input name=""password"" type=""password""></label></p>
<p><button type=""submit"">Sign in</button></p>
</form>") + "</body></html>";
            Console.WriteLine($"{r.HttpMethod} /login -> 200");
            var body = Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // ---- Catalogue

        object UserProjects(HttpListenerRequest r)
        {
            var u = Session(r);
            return store.projects.Select(p =>
            {
                var project = JsonConvert.DeserializeObject<Project>(JsonConvert.SerializeObject(p.project));
                project.flags.owned = owned.Contains((u.id, project.id));
                return project;
            }).ToList();
        }

        // 618: the game is not owned or a EULA is not accepted.
        object GameToken(HttpListenerRequest r)
        {
            var u = Session(r);
            var p = FindProject(r, false);
            int id = p.project.id;
            if (!owned.Contains((u.id, id)) || p.eula.Any(e => !accepted.Contains((u.id, id, e.id))))
                throw new HttpError(618);
            if (u.game_bans.TryGetValue(id, out var ban) && Banned(ban))
                return new GameTokenResponse { IsBanned = true, reason = ban.reason, ban_expired = ban.ban_expired };
            var token = Guid.NewGuid().ToString("N");
            Console.WriteLine($"game token for {u.email}, project {id}: {token}");
            return new GameTokenResponse { token = token };
        }

        // Purchases are refused: the stand-in takes no payment.
        object BuyPackage(HttpListenerRequest r)
        {
            var u = Session(r);
            Console.WriteLine($"purchase of package {r.QueryString["package"]} by {u.email} refused");
            return false;
        }

        // ---- Builds (one component per game; a version's id is its component build id)

        object ComponentsVersion(HttpListenerRequest r)
        {
            Session(r);
            var p = FindProject(r, false);
            int after = Int(r, "after");
            return p.builds.Where(b => b.id > after).Select(b => new ComponentsVersion
            {
                id = b.id,
                version_no = b.version_no,
                builds = { new BuildInfo { guid = p.component, build_id = b.id } }
            }).ToList();
        }

        object BuildDistrib(HttpListenerRequest r)
        {
            Session(r);
            var b = FindBuild(r);
            if (!store.projects.Any(p => p.component == Arg(r, "component") && p.builds.Any(x => x.id == b.Id)))
                throw new HttpError(404);
            var answer = new BuildDistribResponse();
            answer.distrib.Add(new BuildDistrib { id = b.Id * 10 + 1, type = "full", file_size = b.FullSize, resources = Links(r, $"{b.Id}/full.zip", b.FullCrc), comment = $"build {b.Id}, full" });
            if (b.PreviousId != 0)
                answer.distrib.Add(new BuildDistrib { id = b.Id * 10 + 2, type = "inc", compatible_builds = { b.PreviousId }, file_size = b.IncSize, resources = Links(r, $"{b.Id}/inc_{b.PreviousId}.zip", b.IncCrc), comment = $"build {b.Id} from {b.PreviousId}", json = JsonConvert.SerializeObject(b.Patch) });
            answer.distrib.Add(new BuildDistrib { id = b.Id * 10 + 3, type = "patch", file_size = b.Manifest.Sum(f => f.Size), resources = Links(r, $"{b.Id}/files/", null), comment = $"build {b.Id}, loose files" });
            return answer;
        }

        static List<DistribResourse> Links(HttpListenerRequest r, string path, string crc) =>
            Mirrors.Select(m => new DistribResourse { type = "CDN", link = $"http://{r.Url.Authority}/cdn/{m}/{path}", crc = crc }).ToList();

        // ---- EULA (acceptance per user, in memory)

        object EulaList(HttpListenerRequest r)
        {
            var u = Session(r);
            var p = FindProject(r, false);
            return new EULAListResponse
            {
                eula = p.eula.Where(e => !accepted.Contains((u.id, p.project.id, e.id)))
                    .Select(e => new EulaItem { id = e.id, checkbox = e.checkbox, scroll = e.scroll, availableLang = e.texts.Keys.ToList() }).ToList()
            };
        }

        // A language such as "en-US" falls back to "en", then to the first text.
        object EulaContent(HttpListenerRequest r)
        {
            Session(r);
            var e = FindEula(r);
            var lang = r.QueryString["lang"] ?? "";
            lang = e.texts.ContainsKey(lang) ? lang : e.texts.ContainsKey(lang.Split('-')[0]) ? lang.Split('-')[0] : e.texts.Keys.First();
            return new EULAContentResponse { lang = lang, content = e.texts[lang] };
        }

        object EulaAccept(HttpListenerRequest r)
        {
            var u = Session(r);
            var e = FindEula(r);
            var key = (u.id, Int(r, "project"), e.id);
            bool accept = Int(r, "accept") == 1;
            if (accept)
                accepted.Add(key);
            else
                accepted.Remove(key);
            Console.WriteLine($"EULA {e.id} {(accept ? "accepted" : "declined")} by {u.email} ({r.QueryString["lang"]})");
            return new EULAAcceptResponse { result = accept };
        }

        object Stat(HttpListenerRequest r)
        {
            Console.WriteLine($"stat {r.Url.AbsolutePath}: " + string.Join(", ", r.QueryString.AllKeys.Select(k => k + "=" + r.QueryString[k])));
            return true;
        }

        // ---- Helpers

        UserData Session(HttpListenerRequest r) =>
            sessions.TryGetValue(r.Headers[Routes.AccessTokenHeader] ?? "", out var u) ? u : throw new HttpError(613);

        UserData LongTermUser(HttpListenerRequest r) =>
            longTerm.TryGetValue(r.Headers[Routes.LongTermTokenHeader] ?? "", out var u) ? u : null;

        UserData RememberedUser(HttpListenerRequest r) =>
            remembered.Contains(r.Headers[Routes.LongTermTokenHeader] ?? "") ? LongTermUser(r) : null;

        UserData FindUser(string name) =>
            store.users.FirstOrDefault(u => string.Equals(u.email, name, StringComparison.OrdinalIgnoreCase) || string.Equals(u.login, name, StringComparison.OrdinalIgnoreCase));

        ProjectData FindProject(HttpListenerRequest r, bool needsSession)
        {
            if (needsSession)
                Session(r);
            int id = Int(r, "project");
            return store.projects.FirstOrDefault(p => p.project.id == id) ?? throw new HttpError(404);
        }

        Build FindBuild(HttpListenerRequest r) => builds.TryGetValue(Int(r, "build"), out var b) ? b : throw new HttpError(404);

        EulaData FindEula(HttpListenerRequest r)
        {
            int id = Int(r, "eula");
            return FindProject(r, false).eula.FirstOrDefault(e => e.id == id) ?? throw new HttpError(404);
        }

        static bool Banned(Ban ban) => ban != null && (ban.ban_expired == null || ban.ban_expired > DateTime.UtcNow);

        static string Arg(HttpListenerRequest r, string name) => r.QueryString[name] ?? throw new HttpError(400);

        static int Int(HttpListenerRequest r, string name) =>
            int.TryParse(Arg(r, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new HttpError(400);

        class HttpError : Exception
        {
            public int Code { get; }
            public HttpError(int code) : base("HTTP " + code) => Code = code;
        }
    }

#pragma warning disable 0649 // filled by JSON
    class StoreData
    {
        public List<UserData> users;
        public List<ProjectData> projects;
        public LauncherData launcher;
    }

    class UserData
    {
        public int id, region_id;
        public string email, login, password, tag, download;
        public Ban ban;
        public Dictionary<int, Ban> game_bans = new Dictionary<int, Ban>();
        public List<string> portal_tokens = new List<string>();
    }

    class Ban
    {
        public string reason;
        public DateTime? ban_expired;
    }

    class ProjectData
    {
        public Project project;
        public SystemSettings system_settings;
        public List<StartSettings> start_settings = new List<StartSettings>();
        public List<RedistItem> redist = new List<RedistItem>();
        public MaintenanceResponse maintenance = new MaintenanceResponse { can_launch = true };
        public List<EulaData> eula = new List<EulaData>();
        public BannersResponse banners = new BannersResponse();
        public ProjectPatchNotes patch_notes = new ProjectPatchNotes();
        public string component;
        public List<BuildData> builds = new List<BuildData>();
    }

    class EulaData
    {
        public int id;
        public bool checkbox, scroll;
        public Dictionary<string, string> texts;
    }

    class BuildData
    {
        public int id;
        public string version_no;
    }

    class LauncherData
    {
        public string app;
        public int project;
        public List<_belraDex.Public.Version> history;
        public ProjectPatchNotes patch_notes;
    }
#pragma warning restore 0649
}
