// Stand-in for the hearth media server that NorviDex starts beside itself as
// `hearth.exe --listen 127.0.0.1:19473 --local-only`; not the real server. It keeps
// LocalApplicationData/Hearth/config.json and answers only the routes the library window calls.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Hearth;

internal sealed class Refused(HttpStatusCode status) : Exception(status.ToString())
{
    internal readonly HttpStatusCode Status = status;
}

internal static class Program
{
    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hearth", "config.json");
    // Folder kinds as the window names them, and the config.json list each is kept in.
    private static readonly Dictionary<string, string> Lists = new() { ["music"] = "roots", ["movies"] = "video_roots", ["photos"] = "photo_roots" };
    private static readonly Dictionary<string, string> RootRoutes = new() { ["POST api/roots"] = "roots", ["POST api/video/roots"] = "video_roots", ["POST api/archive/photos/roots"] = "photo_roots" };
    private static readonly HashSet<string> sessions = new();
    private static readonly Dictionary<string, DateTime> invitations = new();
    private static readonly List<(string Id, string Label, string Code)> pending = new();
    private static JsonObject config = new();
    private static string listen = "";
    private static bool stopping;

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    private static string Token() => BitConverter.ToString(RandomBytes(24)).Replace("-", "").ToLowerInvariant();

    private static void Save() => File.WriteAllText(ConfigPath, config.ToJsonString(), new UTF8Encoding(false));

    private static JsonArray List(string key) => config[key]!.AsArray();

    private static int Main(string[] args)
    {
        listen = args[Array.IndexOf(args, "--listen") + 1];
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        config = File.Exists(ConfigPath) ? JsonNode.Parse(File.ReadAllText(ConfigPath))!.AsObject() : new JsonObject();
        config["password"] ??= Token();
        config["local_key"] ??= Token();
        foreach (var key in Lists.Values.Append("devices")) config[key] ??= new JsonArray();
        // Written before listening: the window reads it before its first request.
        Save();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://" + listen + "/");
        listener.Start();
        while (!stopping)
        {
            var context = listener.GetContext();
            // Mono's listener answers some requests itself, such as a POST without a length, and
            // hands them on closed.
            try { Reply(context); } catch (ObjectDisposedException) { }
        }
        return 0;
    }

    private static void Reply(HttpListenerContext context)
    {
        JsonObject reply;
        try { reply = Handle(context.Request, context.Response); }
        catch (Exception exception)
        {
            context.Response.StatusCode = (int)(exception is Refused refused ? refused.Status : HttpStatusCode.BadRequest);
            reply = new JsonObject { ["error"] = exception.Message };
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static JsonObject Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimStart('/');
        var body = request.HasEntityBody ? JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd())!.AsObject() : new JsonObject();
        if (route == "GET api/auth/mode") return new JsonObject { ["mode"] = "password", ["local_only"] = true };
        if (route.StartsWith("GET pair/")) return Pair(route.Substring(9), request.QueryString["label"]);
        if (route == "POST api/login")
        {
            if ((string?)body["password"] != (string?)config["password"]) throw new Refused(HttpStatusCode.Unauthorized);
            var session = Token();
            sessions.Add(session);
            response.AddHeader("Set-Cookie", "hearth_session=" + session + "; Path=/; HttpOnly");
            return new JsonObject();
        }
        if (!sessions.Contains(request.Cookies["hearth_session"]?.Value ?? "")) throw new Refused(HttpStatusCode.Unauthorized);
        if (request.Url.AbsolutePath.StartsWith("/api/admin/") && request.Headers["x-hearth-local-key"] != (string?)config["local_key"]) throw new Refused(HttpStatusCode.Forbidden);
        if (RootRoutes.TryGetValue(route, out var rootList))
        {
            var path = Existing(body["path"]);
            if (!List(rootList).Any(root => (string?)root == path)) { List(rootList).Add(path); Save(); }
            return new JsonObject();
        }
        switch (route)
        {
            case "GET api/status":
                return new JsonObject { ["folders"] = Lists.Values.Sum(key => List(key).Count), ["devices"] = List("devices").Count };
            case "POST api/admin/library/folders/change":
            {
                var roots = List(Lists.TryGetValue((string?)body["kind"] ?? "", out var key) ? key : throw new Refused(HttpStatusCode.BadRequest));
                var index = roots.Select(root => (string?)root).ToList().IndexOf((string?)body["path"]);
                if (index < 0) throw new Refused(HttpStatusCode.NotFound);
                // With a replacement the entry keeps its place; without one it is removed.
                if (body["replacement"] is { } replacement) roots[index] = Existing(replacement);
                else roots.RemoveAt(index);
                Save();
                return new JsonObject();
            }
            case "POST api/admin/pairing/invitation":
            {
                var token = Token();
                invitations[token] = DateTime.UtcNow.AddMinutes(10);
                return new JsonObject { ["url"] = "http://" + listen + "/pair/" + token };
            }
            case "POST api/admin/pairing/pending":
                // The confirmation code is shown only on the requesting device, never here.
                return new JsonObject { ["requests"] = new JsonArray(pending.Select(item => (JsonNode)new JsonObject { ["id"] = item.Id, ["label"] = item.Label }).ToArray()) };
            case "POST api/admin/pairing/approve":
            {
                var index = pending.FindIndex(item => item.Id == (string?)body["id"]);
                if (index < 0) throw new Refused(HttpStatusCode.NotFound);
                var (id, label, code) = pending[index];
                if ((bool?)body["approve"] == true)
                {
                    if ((string?)body["confirmation"] != code) throw new Refused(HttpStatusCode.BadRequest);
                    List("devices").Add(new JsonObject { ["id"] = id, ["label"] = label, ["kind"] = "device", ["personal_access"] = new JsonArray() });
                    Save();
                }
                pending.RemoveAt(index);
                return new JsonObject();
            }
            case "GET api/security/devices":
                return new JsonObject { ["devices"] = List("devices").DeepClone() };
            case "POST api/admin/archive/permissions":
            {
                var device = List("devices").FirstOrDefault(item => (string?)item!["id"] == (string?)body["device"]) ?? throw new Refused(HttpStatusCode.NotFound);
                device["personal_access"] = new JsonArray(new[] { "photos", "files" }.Where(kind => (bool?)body[kind] == true).Select(kind => (JsonNode)kind).ToArray());
                Save();
                return new JsonObject();
            }
            case "POST api/admin/artwork/settings":
            {
                var artwork = config["artwork"];
                return new JsonObject { ["music"] = (bool?)artwork?["music"] ?? false, ["movies"] = (bool?)artwork?["movies"] ?? false, ["contact"] = (string?)artwork?["contact"] ?? "" };
            }
            case "POST api/admin/artwork/configure":
            {
                // A blank token keeps the saved one; clear_token deletes it.
                var token = (string?)body["tmdb_token"];
                if (string.IsNullOrWhiteSpace(token)) token = (string?)config["artwork"]?["tmdb_token"];
                var artwork = new JsonObject { ["music"] = (bool?)body["music"] == true, ["movies"] = (bool?)body["movies"] == true, ["contact"] = (string?)body["contact"] ?? "" };
                if (token != null && (bool?)body["clear_token"] != true) artwork["tmdb_token"] = token;
                config["artwork"] = artwork;
                Save();
                return new JsonObject();
            }
            case "POST api/admin/shutdown":
                stopping = true;
                return new JsonObject();
            default:
                throw new Refused(HttpStatusCode.NotFound);
        }
    }

    private static string Existing(JsonNode? node)
    {
        var path = (string?)node;
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) throw new Refused(HttpStatusCode.BadRequest);
        return path!;
    }

    /// <summary>What a device does with an invitation URL: a live, unused token becomes a pending
    /// request, and the device is shown its confirmation code.</summary>
    private static JsonObject Pair(string token, string? label)
    {
        if (!invitations.TryGetValue(token, out var expires) || !invitations.Remove(token) || expires < DateTime.UtcNow) throw new Refused(HttpStatusCode.Gone);
        var code = (BitConverter.ToUInt32(RandomBytes(4), 0) % 1_000_000).ToString("D6");
        pending.Add((Token(), string.IsNullOrWhiteSpace(label) ? "Device" : label!, code));
        return new JsonObject { ["code"] = code };
    }
}
