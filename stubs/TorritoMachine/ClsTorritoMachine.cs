// Stand-in for the Torrito machine's local HTTPS API: Devices/, Ident, the profSession account,
// login and logout, and State. Accounts, sessions and state live in memory; the certificate is a
// self-signed one made at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace TorritoMachine
{
    public static class ClsTorritoMachine
    {
        private const string SessionCookie = "profSession";

        public record AccountRequest(string LoginName, string? Password, string NewPassword);

        public record LoginRequest(string LoginName, string Password);

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var certificate = CreateCertificate();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
            // The machine's JSON keeps the names as written (FabNumber, not fabNumber).
            builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = null);

            var app = builder.Build();
            var settings = app.Configuration.GetSection("Torrito");
            var deviceId = settings["DeviceId"] ?? "";
            var accounts = settings.GetSection("Accounts");
            var passwords = new ConcurrentDictionary<string, string>();
            var sessions = new ConcurrentDictionary<string, string>();
            var state = new JsonObject
            {
                ["Status"] = 5,
                ["ProgramID"] = 12,
                ["ProgramPhase"] = 3,
                ["ProgramName"] = "Lavaggio 60",
                ["RemainingTime"] = new JsonArray(0, 42),
                ["DoorOpen"] = false,
                ["SignalFailure"] = false
            };

            var device = app.MapGroup("/Devices/{id}").AddEndpointFilter(async (context, next) =>
                context.HttpContext.GetRouteValue("id") as string == deviceId ? await next(context) : Results.NotFound());

            app.MapGet("/Devices/", () => Results.Json(new Dictionary<string, object>
            {
                [deviceId] = new { profSession = settings.GetValue<int>("SessionVersion") }
            }));

            device.MapGet("/Ident", () => Results.Json(new { FabNumber = settings["FabNumber"], DeviceType = "Torrito" }));

            device.MapPut("/profSession/Account", (AccountRequest request) =>
            {
                if (!accounts.GetSection(request.LoginName).Exists() ||
                    passwords.TryGetValue(request.LoginName, out var password) && password != request.Password)
                    return Results.Unauthorized();

                passwords[request.LoginName] = request.NewPassword;
                return Results.NoContent();
            });

            device.MapPost("/profSession/Login", (LoginRequest request, HttpContext context) =>
            {
                if (!passwords.TryGetValue(request.LoginName, out var password) || password != request.Password)
                    return Results.Unauthorized();

                var session = Guid.NewGuid().ToString("N");
                sessions[session] = request.LoginName;
                context.Response.Cookies.Append(SessionCookie, session, new CookieOptions { HttpOnly = true, Secure = true });

                var account = accounts.GetSection(request.LoginName);
                return Results.Json(new { FirstName = account["FirstName"], LastName = account["LastName"], Timeout = settings.GetValue<int>("SessionTimeout") });
            });

            device.MapPost("/profSession/Logout", (HttpContext context) =>
            {
                sessions.TryRemove(context.Request.Cookies[SessionCookie] ?? "", out _);
                return Results.NoContent();
            });

            device.MapGet("/State", (HttpContext context) =>
                sessions.ContainsKey(context.Request.Cookies[SessionCookie] ?? "") ? Results.Json(state) : Results.Unauthorized());

            return app;
        }

        private static X509Certificate2 CreateCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            // Exported and loaded again so that Kestrel can use the key on every platform.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        }
    }
}
