// Small working replacement for the workshop.example service, which can't be had here: HTTPS on
// port 443 of this machine (a hosts entry points workshop.example at it), device activation and
// request signatures as the client's Device class uses them, and the pages that the client checks.
// Settings: Certificate (a .pfx file), Client (the built taldevel.exe that activation proves),
// Files (the folder that downloads come from) and ClockOffset (milliseconds added to serverTime).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(443, listen => listen.UseHttps(config["Certificate"] ?? "workshop.pfx")));
var app = builder.Build();
var nonces = new ConcurrentDictionary<string, bool>();
var devices = new ConcurrentDictionary<string, byte[]>();
string Mac(byte[] key, string content) => Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(content)));

bool Signed(HttpRequest request)
{
    string id = request.Headers["X-Device-Id"], time = request.Headers["X-Client-Ts"], nonce = request.Headers["X-Client-Nonce"];
    return id != null && devices.TryGetValue(id, out var credential) && request.Headers["X-Client-Type"] == "desktop" &&
        request.Headers["X-Client-Sig"] == Mac(credential, string.Join("\n", request.Method, request.Path + request.QueryString, id, time, nonce));
}
IResult Page(string title, string bodyClass, string body) => Results.Content("<!doctype html><html><head><meta charset=utf-8><title>" + title +
    "</title><link rel=stylesheet href=\"/app.css\"></head><body class=\"" + bodyClass + "\"><img src=\"/logo.svg\" alt=\"\" width=48 height=48><h1>" + title + "</h1>" + body + "</body></html>", "text/html; charset=utf-8");

app.MapGet("/api/desktop/challenge", () =>
{
    string nonce = RandomNumberGenerator.GetHexString(64, true);
    nonces[nonce] = true;
    return Results.Json(new { nonce });
});
app.MapPost("/api/desktop/activate", (ActivateRequest body) =>
{
    if (body.nonce == null || !nonces.TryRemove(body.nonce, out _)) return Results.StatusCode(403);
    byte[] client = File.ReadAllBytes(config["Client"] ?? "taldevel.exe");
    if (body.proof != Convert.ToHexStringLower(HMACSHA256.HashData(Convert.FromHexString(body.nonce), client))) return Results.StatusCode(403);
    string id = RandomNumberGenerator.GetHexString(48, true), credential = RandomNumberGenerator.GetHexString(64, true);
    devices[id] = Convert.FromHexString(credential);
    return Results.Json(new { id, credential });
});
app.MapGet("/api/desktop/verify", (HttpRequest request) =>
    Results.Json(new { valid = Signed(request), serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + config.GetValue<long>("ClockOffset") }));
app.MapGet("/app", (HttpRequest request, string mode) =>
    !Signed(request) ? Page("Desktop client", "installer", "<p>This page opens only in a verified desktop client. <a href=\"/download/windows\">Download the Windows client</a>.</p>") :
    mode == "register" ? Page("Register", "", "<form data-form=register><input id=username><input id=password type=password>" +
        "<label><input id=consent type=checkbox> I accept the <a href=\"/terms\" target=\"_blank\">terms</a> and the <a href=\"/privacy\" target=\"_blank\">privacy policy</a>.</label>" +
        "<button type=submit>Register</button></form>") :
    Page("Sign in", "", "<div id=access><form data-form=login><input id=username><input id=password type=password><button type=submit>Sign in</button></form>" +
        "<a href=\"/app?mode=register\">Register</a></div>"));
app.MapGet("/terms", () => Page("Terms of service", "", "<p>The workshop makes the products that a customer orders through this portal, and keeps the order files only as long as the order needs them.</p>"));
app.MapGet("/privacy", () => Page("Privacy policy", "", "<p>The workshop stores the account name, the orders and the files of each customer, and shares none of them with anyone outside the workshop.</p>"));
app.MapGet("/app.css", () => Results.Text("body{font-family:sans-serif;margin:2em;color:#262744}form{display:grid;gap:.5em;max-width:20em}", "text/css"));
app.MapGet("/logo.svg", () => Results.Text("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 48 48\"><rect width=\"48\" height=\"48\" rx=\"10\" fill=\"#5b49e1\"/></svg>", "image/svg+xml"));
app.MapGet("/api/files/{id}/full", (string id) =>
{
    string path = Path.Combine(config["Files"] ?? "files", id);
    return File.Exists(path) ? Results.Stream(File.OpenRead(path), "application/octet-stream", id) : Results.NotFound();
});
app.Run();

record ActivateRequest(string nonce, string proof);
