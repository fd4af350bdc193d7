// Stand-in for the EvvoBex management API (the sign-in and billing service), which cannot be had
// here. It keeps its accounts and device tokens in memory and starts with none, so activation is
// refused and nothing is paid until a test adds an account. Servers and messages come from
// data.json beside it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvoBex.Stubs.Api;

public static class ApiStub
{
    public record Server(string Id, string Name, string Address, string Sni, string? RealitySni, string? RealitySecret);
    public record Message(string Id, string Text);
    public record Data(List<Server> Servers, List<Message> Messages);
    public record NewAccount(string Code, DateTimeOffset ExpiresAt);
    public record ActivateBody(string Code);
    public record ConnectBody(string ServerId);

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = JsonSerializer.Deserialize<Data>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web)!;
        var accounts = new ConcurrentDictionary<string, DateTimeOffset>(); // code -> expiry
        var devices = new ConcurrentDictionary<string, string>();          // device token -> code

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        static IResult Ok(object data) => Results.Json(new { success = true, data });
        static IResult Fail(string error) => Results.Json(new { success = false, error }, statusCode: 400);
        static string Token(HttpRequest req) => req.Headers.Authorization.ToString().Replace("Bearer ", "");
        // Runs the handler with the account code behind the bearer token; a missing or unknown
        // token is refused with 401.
        IResult Authed(HttpRequest req, Func<string, IResult> handle) =>
            devices.TryGetValue(Token(req), out var code)
                ? handle(code)
                : Results.Json(new { success = false, error = "Unauthorized" }, statusCode: 401);

        app.MapPost("/stub/accounts", (NewAccount a) =>
        {
            accounts[a.Code] = a.ExpiresAt;
            return Ok(new { });
        });

        app.MapPost("/api/activate", (ActivateBody b) =>
        {
            if (!accounts.ContainsKey(b.Code)) return Fail("Invalid activation code");
            var token = NewToken();
            devices[token] = b.Code;
            return Ok(new { deviceToken = token });
        });

        app.MapGet("/api/status", (HttpRequest req) =>
            Authed(req, code => Ok(new { expiresAt = accounts[code].ToString("O") })));

        app.MapGet("/api/servers", (HttpRequest req) =>
            Authed(req, _ => Ok(data.Servers.Select(s => new { id = s.Id, name = s.Name }))));

        app.MapPost("/api/connect", (HttpRequest req, ConnectBody b) => Authed(req, code =>
        {
            if (accounts[code] <= DateTimeOffset.UtcNow) return Fail("Subscription expired");
            Server? s = b.ServerId == "auto" ? data.Servers.FirstOrDefault() : data.Servers.Find(x => x.Id == b.ServerId);
            if (s == null) return Fail("Unknown server");
            return Ok(new { server = s.Address, sni = s.Sni, token = NewToken(), realitySni = s.RealitySni, realitySecret = s.RealitySecret });
        }));

        app.MapPost("/api/deactivate", (HttpRequest req) => Authed(req, _ =>
        {
            devices.TryRemove(Token(req), out string? _);
            return Ok(new { });
        }));

        app.MapGet("/api/messages", () => Ok(data.Messages));

        app.MapPost("/api/account/login-token", (HttpRequest req) =>
            Authed(req, _ => Ok(new { url = "/account?token=" + NewToken() })));

        return app;
    }
}
