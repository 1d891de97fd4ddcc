/*
 * Each test writes Config.ini into the output folder, starts the Worker in a host built like
 * Program.cs, and talks to it over plain HTTP on a free loopback port. Results are read from the
 * Worker's log files matched by *ServiceLog_* and from ILogger lines caught by LogCapture.
 * Firewall tests start PfSense.dll as a child process, point HostIP at it, and check the request
 * lines it prints and the config file it rewrites. StartService deletes old log files first, so
 * LogFile only sees the current run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quadaren;
using Xunit;

// Every test writes Config.ini beside the Worker (this output folder), so none runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quadaren.Tests;

public class WorkerTests
{
    /// <summary>
    /// File names are appended to this directly, so it must end in a directory separator.
    /// </summary>
    static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>
    /// One client is shared by Send and the check that the port is closed after a stop.
    /// </summary>
    static readonly HttpClient Http = new();

    // Captures what the Worker logs through ILogger (Err #2 goes there only).
    class LogCapture : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because the Worker logs on its own threads while tests read the
        /// lines.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new();
        /// <summary>
        /// Every category gets this same instance, so all messages land in one queue.
        /// </summary>
        public ILogger CreateLogger(string category) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format) => Lines.Enqueue(format(state, ex));
        public void Dispose() { }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read back and then released for the
    /// Worker or the firewall process.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Config.ini holds the key and the secret in base64; for example, "key" becomes "a2V5".
    /// </summary>
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// rawKey goes in unencoded, so a test can write an APIKey that is not base64; lines end in
    /// "\n", unlike the file the Worker writes itself.
    /// </summary>
    static void WriteConfig(int port, string hostIp = "127.0.0.1:1", string apikey = "key", string? rawKey = null) =>
        File.WriteAllText(Dir + "Config.ini", $"[pfSense]\nHostIP={hostIp}\nUTCTime=True\n\n[RestAPI]\nSecret={B64("secret")}\nAPIKey={rawKey ?? B64(apikey)}\n\n[WebServer]\nListeningPort={port}\nLogging=True\n");

    // Hosts the Worker as Program.cs does, with a clean log file.
    static async Task<IHost> StartService(LogCapture? logs = null)
    {
        foreach (var file in Directory.GetFiles(Dir, "*ServiceLog_*"))
            File.Delete(file);
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = "Quadaren");
        builder.Services.AddHostedService<Worker>();
        // A throwaway capture is used when the caller does not need the lines.
        builder.Logging.AddProvider(logs ?? new LogCapture());
        var host = builder.Build();
        // StartAsync can return before the Worker accepts connections, which is why Send retries.
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// All matching files are joined, so a test needs nothing of the name beyond the prefix.
    /// </summary>
    static string LogFile() => string.Concat(Directory.GetFiles(Dir, "*ServiceLog_*").Select(File.ReadAllText));

    /// <summary>
    /// Polls every 100 ms, at most 100 times (about 10 s), and returns the last read whether or not
    /// the text appeared, so the caller's assertion reports a miss.
    /// </summary>
    static async Task<string> WaitFor(Func<string> read, string text)
    {
        for (int i = 0; i < 100 && !read().Contains(text); i++)
            await Task.Delay(100);
        return read();
    }

    /// <summary>
    /// Retries 50 times, 100 ms apart, while connecting fails; the 51st failure is thrown, and the
    /// body is returned whatever the status.
    /// </summary>
    static async Task<string> Send(int port, HttpMethod method, string? body = null)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                // A new message on each try, since HttpClient refuses to send the same
                // HttpRequestMessage twice.
                var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port}/some/path");
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
                return await (await Http.SendAsync(request)).Content.ReadAsStringAsync();
            }
            catch (HttpRequestException) when (i < 50)
            {
                await Task.Delay(100);
            }
        }
    }

    // What the client sends: base64 of the JSON, 13 filler characters after the 13th, '=' as '_', reversed.
    static string ClientPost(string user, string ip)
    {
        string base64 = B64(new JObject { ["User"] = user, ["Ip"] = ip, ["Timestamp"] = "20261218Z120000" }.ToString());
        // A base64 text of n characters becomes n + 13: its first 13, then the 13 letters, then
        // the rest, with padding '=' as '_', before the whole is reversed.
        string text = (base64[..13] + "ABCDEFGHIJKLM" + base64[13..]).Replace('=', '_');
        return "data=" + new string(text.Reverse().ToArray());
    }

    [Fact]
    public async Task FirstRunWritesTheDefaultConfigAndStops()
    {
        File.Delete(Dir + "Config.ini");
        using var host = await StartService();
        // The Worker stops the host itself after writing the defaults; 30 s bounds the wait.
        await host.WaitForShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));

        // The Worker writes Environment.NewLine between lines and no line break at the end.
        string nl = Environment.NewLine;
        Assert.Equal($"[pfSense]{nl}HostIP=192.168.1.1{nl}UTCTime=True{nl}{nl}[RestAPI]{nl}Secret={nl}APIKey={nl}{nl}[WebServer]{nl}ListeningPort=13000{nl}Logging=False",
            File.ReadAllText(Dir + "Config.ini"));
    }

    [Fact]
    public async Task GetAnswersWithTheCallersIpUntilTheServiceStops()
    {
        int port = FreePort();
        WriteConfig(port);
        using var host = await StartService();

        Assert.Equal("127.0.0.1", await Send(port, HttpMethod.Get));
        await host.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // Once stopped, the port refuses connections, which HttpClient throws as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetAsync($"http://127.0.0.1:{port}/"));
    }

    [Fact]
    public async Task AClientGoneBeforeItsAnswerLeavesTheServiceAnswering()
    {
        int port = FreePort();
        WriteConfig(port);
        var logs = new LogCapture();
        await StartService(logs);
        // This first answer proves the listener is up and that one "Service started" line exists.
        await Send(port, HttpMethod.Get);

        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
            // A zero linger time makes closing the socket send a reset instead of a normal close,
            // so the Worker's answer has no one to go to.
            client.LingerState = new LingerOption(true, 0);
        }
        // The write to the gone client fails; the service goes round its loop again.
        await WaitFor(() => logs.Lines.Count(line => line.StartsWith("Service started")).ToString(), "2");
        Assert.Equal("127.0.0.1", await Send(port, HttpMethod.Get).WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task KeysThatAreNotBase64AreLogged()
    {
        // Only the APIKey is invalid; the secret is still valid base64.
        WriteConfig(FreePort(), rawKey: "not base64!");
        await StartService();

        Assert.Contains("The APIKey and/or APISecret is not a valid base64 string!", LogFile());
    }

    [Fact]
    public async Task APortAlreadyTakenIsLogged()
    {
        int port = FreePort();
        // Holding the port on all interfaces makes the Worker's bind on it fail.
        var taken = new TcpListener(IPAddress.Any, port);
        taken.Start();
        WriteConfig(port);
        using var host = await StartService();

        Assert.Contains("Couldn't listen on port: " + port, await WaitFor(LogFile, "Couldn't listen"));
        // The host stops before the port is released.
        await host.StopAsync();
        taken.Stop();
    }

    [Fact]
    public async Task APostNotInTheClientsFormatIsLoggedAndStillAnswered()
    {
        int port = FreePort();
        WriteConfig(port);
        await StartService();

        // A body that does not decode still gets the caller's IP back; the failure only goes to
        // the log file.
        Assert.Equal("127.0.0.1", await Send(port, HttpMethod.Post, "data=not-the-clients-format"));
        Assert.Contains("Error: ", LogFile());
    }

    // The pfSense stand-in from stubs/PfSense, started on 127.0.0.1 with the key "key" and the secret "secret";
    // its certificate is trusted (in this user's root store) while it runs, unless trusted is false.
    sealed class Firewall : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string ConfigFile = Path.GetTempFileName();
        readonly Process process;
        readonly StringBuilder output = new();
        readonly X509Certificate2 certificate;

        public Firewall(bool trusted = true)
        {
            // The temporary file starts as a copy of config.json, so tests can compare it with
            // that file afterwards.
            File.Copy(Dir + "config.json", ConfigFile, true);
            process = Process.Start(new ProcessStartInfo("dotnet", [Dir + "PfSense.dll", Port.ToString(), "key", "secret", ConfigFile]) { RedirectStandardOutput = true })!;
            process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            // The process prints "listening" only after writing its .pem, so that file exists for
            // the next line.
            WaitFor(Output, "listening").Wait();
            certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.ChangeExtension(ConfigFile, ".pem")));
            if (trusted)
                RootStore(store => store.Add(certificate));
        }

        static void RootStore(Action<X509Store> change)
        {
            // The current user's root store, so the Worker's certificate check accepts the
            // process's certificate.
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            change(store);
        }

        public string Output() { lock (output) return output.ToString(); }
        public JObject Config() => JObject.Parse(File.ReadAllText(ConfigFile));
        public void Dispose()
        {
            // The process is killed before its certificate is removed and its files are deleted.
            process.Kill();
            RootStore(store => store.Remove(certificate));
            File.Delete(ConfigFile);
            File.Delete(Path.ChangeExtension(ConfigFile, ".pem"));
        }
    }

    // Starts the service with its HostIP on the stand-in; returns the service's port.
    static async Task<int> StartAgainst(Firewall firewall, string apikey = "key", LogCapture? logs = null)
    {
        int port = FreePort();
        // HostIP carries the firewall process's port as well as its address.
        WriteConfig(port, "127.0.0.1:" + firewall.Port, apikey: apikey);
        await StartService(logs);
        return port;
    }

    /// <summary>
    /// Reads config[list].rule[index].source.address; a missing step leaves a null token, and the
    /// next indexer on it throws.
    /// </summary>
    static string Address(JObject config, string list, int index) => (string)config[list]!["rule"]![index]!["source"]!["address"]!;

    [Fact]
    public async Task APostWithANewIpRewritesTheUsersRulesAndReloadsTheFilter()
    {
        using var firewall = new Firewall();
        int port = await StartAgainst(firewall);

        Assert.Equal("127.0.0.1", await Send(port, HttpMethod.Post, ClientPost("alice", "127.0.0.1")));
        var config = firewall.Config();
        // The user's filter rule at index 1 and NAT rule at index 0 take the new address, while
        // the rule at index 2 keeps its own.
        Assert.Equal("127.0.0.1", Address(config, "filter", 1));
        Assert.Equal("127.0.0.1", Address(config, "nat", 0));
        Assert.Equal("198.51.100.20", Address(config, "filter", 2));
        // The reload request can arrive after the POST is answered, so the output is polled.
        Assert.Contains("send_event [\"filter reload\"]: auth accepted", await WaitFor(firewall.Output, "send_event"));
        Assert.Contains("IP change for [alice]: 198.51.100.10 => 127.0.0.1", LogFile());
    }

    [Fact]
    public async Task APostWithTheStoredIpChangesNothing()
    {
        using var firewall = new Firewall();
        int port = await StartAgainst(firewall);

        await Send(port, HttpMethod.Post, ClientPost("alice", "198.51.100.10"));
        // When the address matches, the config is fetched but never written back.
        Assert.Contains("config_get: auth accepted", firewall.Output());
        Assert.DoesNotContain("config_set", firewall.Output());
    }

    [Fact]
    public async Task AWrongKeyIsRefusedAndLogged()
    {
        using var firewall = new Firewall();
        var logs = new LogCapture();
        // The APIKey "wrong" does not match the key the firewall process checks, so it refuses
        // every request.
        int port = await StartAgainst(firewall, "wrong", logs);

        await Send(port, HttpMethod.Post, ClientPost("alice", "127.0.0.1"));
        Assert.Contains("config_get: auth refused", firewall.Output());
        Assert.Contains(logs.Lines, line => line.StartsWith("Err #2"));
        // The refused request leaves the config file identical to the copied config.json.
        Assert.Equal(File.ReadAllText(Dir + "config.json"), File.ReadAllText(firewall.ConfigFile));
        Assert.DoesNotContain("IP change", LogFile());
    }

    [Fact]
    public async Task AFirewallWhoseCertificateIsNotTrustedGetsNoRequest()
    {
        using var firewall = new Firewall(trusted: false);
        // The process prints a line only for a request it receives, so none appears when the
        // Worker rejects its certificate.
        int port = await StartAgainst(firewall);

        await Send(port, HttpMethod.Post, ClientPost("alice", "127.0.0.1"));
        Assert.DoesNotContain("config_get", firewall.Output());
        Assert.DoesNotContain("IP change", LogFile());
    }
}
