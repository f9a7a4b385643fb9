using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BellaLio.App.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BellaLio.App.Tests;

/// <summary>
/// Starts the stand-in server (stubs/api-server/server.py) on a free loopback port before any test
/// runs, points the app's settings at it through appsettings.local.json beside the test assembly,
/// and gives each test run its own HOME so the app's local stores start empty.
/// </summary>
internal static class StandIn
{
    public static string BaseUrl { get; private set; } = "";
    /// <summary>The password of every account SignInNewUserAsync makes.</summary>
    public const string Password = "Passw0rd!";
    private static Process? _server;
    private static readonly HttpClient Http = new();

    [ModuleInitializer]
    internal static void Start()
    {
        var home = Path.Combine(Path.GetTempPath(), "bellalio-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));

        // The Uno host names the app's package from its entry assembly; the test host has none, so
        // the same internal call is made here before ApplicationData is used.
        typeof(Windows.ApplicationModel.Package)
            .GetMethod("SetEntryAssembly", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, new object[] { typeof(AppServices).Assembly });

        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{ServerScript()}\" --port {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _server.Kill(true); } catch { } };
        WaitUntilUp();

        var settings = new JsonObject
        {
            ["ApiBaseUrl"] = BaseUrl,
            ["Firebase"] = new JsonObject
            {
                ["ProjectId"] = "bellalio-stand-in",
                ["FirestoreBaseUrl"] = BaseUrl.TrimEnd('/'),
                ["FunctionsBaseUrl"] = BaseUrl + "functions",
            },
        };
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"), settings.ToJsonString());
        // App.OnLaunched points Uno's connectivity check at the API host; the tests have no App.
        Uno.WinRTFeatureConfiguration.NetworkInformation.ReachabilityHostname = new Uri(BaseUrl).Host;
    }

    /// <summary>Signs up a new account, opens its verification link, signs in through the app's
    /// own FirebaseAuthService and approves the account with the given tool list.</summary>
    public static async Task<string> SignInNewUserAsync(string[]? allowedTools = null, bool approve = true)
    {
        var email = $"user{Guid.NewGuid():N}@test.example";
        const string password = Password;
        AppServices.Auth.SignOut();
        await AppServices.Auth.SignUpAsync(email, password, fullName: "Test Student", privacyAccepted: true, termsAccepted: true);
        var outbox = await Http.GetFromJsonAsync<JsonObject>($"{BaseUrl}_operator/outbox?email={Uri.EscapeDataString(email)}&kind=verify_email");
        var link = outbox!["mails"]![0]!["link"]!.GetValue<string>();
        (await Http.GetAsync(link)).EnsureSuccessStatusCode();
        await AppServices.Auth.SignInAsync(email, password);
        if (approve)
            await OperatorAsync("access", new { email, approved = true, allowed_tools = allowedTools ?? new[] { "*" } });
        return email;
    }

    /// <summary>Signs the account in on another device through the web API (confirming the
    /// e-mailed device code when the server asks for one), which revokes the app's session.</summary>
    public static async Task SignInOnAnotherDeviceAsync(string email, string deviceName)
    {
        var deviceId = "other_" + Guid.NewGuid().ToString("N");
        var resp = await Http.PostAsJsonAsync($"{BaseUrl}v1/auth/login", new { email, password = Password, device_id = deviceId, device_name = deviceName });
        var login = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject();
        if (login["otp_required"]?.GetValue<bool>() != true)
            return;
        var otp = await OperatorGetAsync($"device-otp?email={Uri.EscapeDataString(email)}");
        (await Http.PostAsJsonAsync($"{BaseUrl}v1/auth/verify-device-otp", new
        {
            otp_token = login["otp_token"]!.GetValue<string>(),
            otp_code = otp!["code"]!.GetValue<string>(),
            device_id = deviceId,
            device_name = deviceName,
        })).EnsureSuccessStatusCode();
    }

    /// <summary>The payload ToolFlowPage.LaunchSessionAsync builds for a text (Texiq) session.</summary>
    public static Dictionary<string, string> LaunchPayload(string topic, params (string Key, string Value)[] extra)
    {
        var payload = new Dictionary<string, string>
        {
            ["topic"] = topic,
            ["model"] = "Texiq AI",
            ["selected_steps"] = "",
            ["bridge_language"] = "English",
            ["language"] = "English",
        };
        foreach (var (key, value) in extra)
            payload[key] = value;
        return payload;
    }

    /// <summary>A fresh approved account signed in, and the chat service in text or talk mode.</summary>
    public static async Task<ChatService> SignedInChatAsync(bool talk = false)
    {
        await SignInNewUserAsync();
        var chat = AppServices.Chat;
        chat.TalkWithAiMode = talk;
        return chat;
    }

    public static async Task<JsonObject?> OperatorAsync(string route, object body)
    {
        var resp = await Http.PostAsJsonAsync($"{BaseUrl}_operator/{route}", body);
        resp.EnsureSuccessStatusCode();
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
    }

    public static Task<JsonObject?> OperatorGetAsync(string routeAndQuery) =>
        Http.GetFromJsonAsync<JsonObject>($"{BaseUrl}_operator/{routeAndQuery}");

    private static string ServerScript()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "api-server", "server.py");
            if (File.Exists(candidate))
                return candidate;
        }
        throw new FileNotFoundException("stubs/api-server/server.py not found above " + AppContext.BaseDirectory);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitUntilUp()
    {
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, new Uri(BaseUrl).Port);
                return;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The stand-in server did not start.");
    }
}
