// Stand-in for the film site (stubs/site), NOT the real site: serves the site's JSON API under
// https://localhost:PORT/wp-json/... and the media files (images, clips, subtitles) on plain http.
// Every answer is computed from seed.json and from the state the program's own calls create.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SiteStandIn;

var opt = new Opt(args);
Directory.CreateDirectory(opt.StateDir);
var cert = Tls.LoadOrMake(opt.StateDir);
var seed = new Seed(opt.SeedPath, opt.MediaOrigin);
var state = new State(seed, opt);
var media = new Media(seed);

var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = opt.Dir });
b.Logging.ClearProviders();
b.WebHost.ConfigureKestrel(k =>
{
    k.ListenLocalhost(opt.HttpsPort, l => l.UseHttps(cert));
    k.ListenLocalhost(opt.MediaPort);
});
var app = b.Build();

Web.Map(app, state);
Catalog.Map(state);
Users.Map(state);
media.Map(app);
app.MapFallback((HttpContext c) => c.Request.Path.StartsWithSegments("/wp-json")
    ? Web.Json(404, Web.ErrBody(404, "rest_no_route", "No route was found matching the URL and request method."))
    : Results.NotFound());

app.Lifetime.ApplicationStarted.Register(() =>
    Web.Say($"site stand-in ready: {opt.SiteOrigin}/wp-json  media: {opt.MediaOrigin}/media  cert: {Path.Combine(opt.StateDir, "cert.pem")}"));
app.Run();

namespace SiteStandIn
{
    /// <summary>Ports, folders and origins, from --name value arguments or SITE_* variables.</summary>
    public sealed class Opt
    {
        public readonly int HttpsPort, MediaPort;
        public readonly string Dir, StateDir, SeedPath, MediaOrigin, SiteOrigin;
        readonly Dictionary<string, string> _a = new();
        public Opt(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var k = args[i].TrimStart('-');
                if (k.Contains('=')) _a[k[..k.IndexOf('=')]] = k[(k.IndexOf('=') + 1)..];
                else if (i + 1 < args.Length) _a[k] = args[++i];
            }
            HttpsPort = int.Parse(Get("https-port", "SITE_HTTPS_PORT", "8443"));
            MediaPort = int.Parse(Get("media-port", "SITE_MEDIA_PORT", "8480"));
            SeedPath = Path.GetFullPath(Get("seed", "SITE_SEED", File.Exists("seed.json") ? "seed.json" : Path.Combine(AppContext.BaseDirectory, "seed.json")));
            Dir = Path.GetDirectoryName(SeedPath)!;
            StateDir = Path.GetFullPath(Get("state", "SITE_STATE_DIR", Path.Combine(Dir, ".state")));
            MediaOrigin = Get("media-origin", "SITE_MEDIA_ORIGIN", $"http://127.0.0.1:{MediaPort}").TrimEnd('/');
            SiteOrigin = $"https://localhost:{HttpsPort}";
        }
        string Get(string arg, string env, string def) =>
            _a.TryGetValue(arg, out var v) ? v : Environment.GetEnvironmentVariable(env) is { Length: > 0 } e ? e : def;
    }

    /// <summary>The https certificate for localhost, made once and kept in the state folder.</summary>
    public static class Tls
    {
        public static X509Certificate2 LoadOrMake(string dir)
        {
            string cp = Path.Combine(dir, "cert.pem"), kp = Path.Combine(dir, "key.pem");
            if (File.Exists(cp) && File.Exists(kp))
                try { var c = X509Certificate2.CreateFromPemFile(cp, kp); if (c.NotAfter > DateTime.Now.AddDays(2)) return c; } catch { }
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost, O=MelbeLix site stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost"); san.AddIpAddress(IPAddress.Loopback); san.AddIpAddress(IPAddress.IPv6Loopback);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllText(kp, rsa.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(cp, cert.ExportCertificatePem() + "\n");
            return X509Certificate2.CreateFromPemFile(cp, kp);
        }
    }

    /// <summary>An error answer: HTTP status plus {"code","message"}.</summary>
    public sealed class Err(int status, string message, string code = "") : Exception(message)
    {
        public readonly int Status = status;
        public readonly string Code = code;
    }

    /// <summary>One API call: query, JSON body, route values and the caller's account.</summary>
    public sealed class Ctx
    {
        public HttpContext H = null!;
        public JsonObject Body = new();
        public User? U;
        public bool HadToken;
        public string Q(string k) => H.Request.Query.TryGetValue(k, out var v) ? v.ToString() : "";
        public string R(string k) => H.Request.RouteValues.TryGetValue(k, out var v) ? v?.ToString() ?? "" : "";
        /// <summary>Body value as text (numbers and bools too), else the query value.</summary>
        public string S(string k) => Body[k] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"')) : Q(k);
        public int I(string k) => int.TryParse(S(k).Trim(), out var i) ? i : (double.TryParse(S(k), out var d) ? (int)d : 0);
        public bool B(string k) => S(k) is "1" or "true" or "True";
        public int Page => Math.Max(1, I("page"));
        public User Need() => U ?? throw new Err(401, HadToken ? "نشست شما معتبر نیست؛ دوباره وارد شوید." : "برای این کار ابتدا وارد حساب کاربری شوید.", "rest_forbidden");
    }

    public static class Web
    {
        public static readonly object Gate = new();
        static readonly JsonSerializerOptions JOpt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static WebApplication _app = null!;
        static State _st = null!;

        public static void Map(WebApplication app, State st) { _app = app; _st = st; }

        public static void Say(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }

        public static JsonObject ErrBody(int status, string code, string msg) =>
            new() { ["code"] = code, ["message"] = msg, ["data"] = new JsonObject { ["status"] = status } };

        public static IResult Json(int status, JsonNode? n) =>
            Results.Text(n?.ToJsonString(JOpt) ?? "{}", "application/json; charset=utf-8", Encoding.UTF8, status);

        /// <summary>Registers METHOD /wp-json{path}; the handler runs under one global lock.</summary>
        public static void On(string method, string path, Func<Ctx, JsonNode?> h) =>
            _app.MapMethods("/wp-json" + path, new[] { method }, async (HttpContext hc) =>
            {
                var c = new Ctx { H = hc };
                if (hc.Request.HasFormContentType)
                    foreach (var kv in await hc.Request.ReadFormAsync()) c.Body[kv.Key] = kv.Value.ToString();
                else
                {
                    var text = await new StreamReader(hc.Request.Body, Encoding.UTF8).ReadToEndAsync();
                    // A body that fails to parse, or parses to something other than a JSON object,
                    // is silently dropped, and the call goes on with an empty body whatever the
                    // Content-Type. WordPress instead answers a malformed body sent as
                    // application/json with a 400 rest_invalid_json error.
                    if (text.Trim().Length > 0) try { c.Body = JsonNode.Parse(text) as JsonObject ?? new(); } catch { }
                }
                int status = 200; JsonNode? res;
                try
                {
                    lock (Gate)
                    {
                        _st.Identify(c);
                        res = h(c);
                    }
                }
                catch (Err e) { status = e.Status; res = ErrBody(e.Status, e.Code.Length > 0 ? e.Code : "error", e.Message); }
                catch (Exception e) { status = 500; res = ErrBody(500, "internal_error", "خطای داخلی سایت جایگزین: " + e.Message); Say("ERROR " + e); }
                Say($"{DateTime.Now:HH:mm:ss} {method} {hc.Request.Path}{hc.Request.QueryString} -> {status}{(c.U != null ? " user=" + c.U.Username : "")}");
                return Json(status, res);
            });
    }
}
