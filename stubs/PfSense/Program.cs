// Stand-in for a pfSense firewall's REST API (a device, so not rebuilt): only the calls Quadaren's Worker makes.
// Usage: dotnet run --project stubs/PfSense -- <port> <apikey> <secret> <config.json>
// Serves https://127.0.0.1:<port>/restapi/v1/?action=config_get|config_set|send_event with a self-signed
// certificate made at start and written beside <config.json> as a .pem file (the service checks certificates,
// so that file must be trusted), checks the restapi-auth header, keeps the config in <config.json>, and
// prints one line a request.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

int port = int.Parse(args[0]);
string apikey = args[1], secret = args[2], configFile = args[3];
string config = File.ReadAllText(configFile);

using var rsa = RSA.Create(2048);
var certificateRequest = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
certificateRequest.CertificateExtensions.Add(names.Build());
var certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(Path.ChangeExtension(configFile, ".pem"), certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// restapi-auth: apikey:timestamp:nonce:hash, where hash is the lowercase hex SHA-256 of secret+timestamp+nonce
app.MapGet("/restapi/v1/", async (HttpRequest request, string action) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    string[] auth = request.Headers["restapi-auth"].ToString().Split(':');
    bool accepted = auth.Length == 4 && auth[0] == apikey &&
        auth[3] == Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret + auth[1] + auth[2])));
    Console.WriteLine($"{action}{(action == "send_event" ? " " + body : "")}: auth {(accepted ? "accepted" : "refused")}");
    if (!accepted)
        return Results.Unauthorized();
    switch (action)
    {
        case "config_get":
            return Results.Text("{\"message\":\"ok\",\"data\":{\"config\":" + config + "}}", "application/json");
        case "config_set":
            config = body;
            File.WriteAllText(configFile, config);
            return Results.Text("{\"message\":\"ok\"}", "application/json");
        case "send_event" when body == "[\"filter reload\"]":
            return Results.Text("{\"message\":\"ok\"}", "application/json");
        default:
            return Results.NotFound();
    }
});

await app.StartAsync();
Console.WriteLine($"pfSense stand-in listening on https://127.0.0.1:{port}");
await app.WaitForShutdownAsync();
