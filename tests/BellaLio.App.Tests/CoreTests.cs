/*
 * Runs the app's own services through AppServices against scenarios that StandIn sets up. StandIn
 * creates users and changes server-side state (approval, access lists, subscriptions, the minimum
 * version) through operator calls. The tests then assert on the values and texts the pages would
 * show. AppServices is static and shared across tests, so most tests sign in a fresh user whose
 * email is made unique with a Guid, and some sign out first. The version gate and the settings
 * files are restored in finally blocks. The helpers at the end rewrite a token's exp claim and
 * find a loopback port with no listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using BellaLio.App.Copy;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;
using Windows.Storage;
using Xunit;

namespace BellaLio.App.Tests;

/// <summary>
/// Start and account: sign-up with legal consent, sign-in, approval and tool access, sign-out, the
/// sign-in error texts, device codes on a second device, token refresh; the version gate; the web
/// API client's error handling; the settings files and the settings page's plan line.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// Copied into an array once, so every test can filter it and run Assert.All over it.
    /// </summary>
    private static readonly HomeAppItem[] HomeApps = AppConstants.HomeApps.ToArray();

    [Fact]
    public async Task SignUpSignInApprovalAndSignOut()
    {
        // Clears the stored consent flag, so the assertion below can only pass if this sign-up
        // records consent again.
        ApplicationData.Current.LocalSettings.Values.Remove("legal_consent_accepted");

        // AuthPage: sign-up, the link in the mail, sign-in; the operator approves later.
        var email = await StandIn.SignInNewUserAsync(approve: false);

        Assert.True(LegalConsentStore.HasAcceptedCurrentVersion());
        Assert.Equal(email, AppServices.Auth.CurrentUser?.Email);
        Assert.False(string.IsNullOrEmpty(await AppServices.Auth.GetIdTokenAsync()));

        // HomePage: a new account is pending and every tile is locked.
        await AppServices.ToolAccess.RefreshFromCloudAsync();
        Assert.True(AppServices.ToolAccess.IsPendingApproval);
        Assert.All(HomeApps, app => Assert.True(AppServices.ToolAccess.IsHomeAppLocked(app)));
        Assert.Equal(ToolAccessStore.PendingApprovalMessage, AppServices.ToolAccess.AccessBlockedMessage());

        await StandIn.OperatorAsync("access", new { email, approved = true, allowed_tools = new[] { "*" } });
        await AppServices.ToolAccess.RefreshFromCloudAsync();
        Assert.False(AppServices.ToolAccess.IsPendingApproval);
        // The workshop tile is left out because "*" does not make the workshop usable, as the
        // first case of the theory below shows.
        Assert.All(HomeApps.Where(a => a.Id != "workshop"),
            app => Assert.False(AppServices.ToolAccess.IsHomeAppLocked(app)));

        // SettingsPage: Sign out.
        AppServices.Auth.SignOut();
        Assert.Null(AppServices.Auth.CurrentUser);
        Assert.Null(await AppServices.Auth.GetIdTokenAsync());
    }

    [Fact]
    public async Task SignUpWithoutConsentIsRefusedBeforeAnyRequest()
    {
        // A fresh email, so a matching entry in the operator's user list could only come from this
        // attempt.
        var email = $"user{Guid.NewGuid():N}@test.example";

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AppServices.Auth.SignUpAsync(email, StandIn.Password, "Test Student", "9876543210", null, "direct",
                privacyAccepted: true, termsAccepted: false));

        Assert.Equal("Please accept the Privacy Policy and Terms of Service.", ex.Message);
        // The user list must not contain the email, which shows the missing terms consent stops
        // sign-up before any request reaches the server.
        var users = await StandIn.OperatorGetAsync("users");
        Assert.DoesNotContain(users!["users"]!.AsArray(), u => u!["email"]!.GetValue<string>() == email);
    }

    /// <summary>
    /// Tool ids are not matched literally against the list: circular_study is usable under
    /// "study_master,test" while syllabus_path is not, and "*" still leaves workshop unusable.
    /// </summary>
    [Theory]
    [InlineData("*", "workshop", false)]
    [InlineData("study_master,test", "syllabus_path", false)]
    [InlineData("study_master,test", "circular_study", true)]
    public async Task AnApprovedAccountUsesTheToolsItsListAllows(string allowedTools, string toolId, bool usable)
    {
        // "study_master,test" becomes the two entries study_master and test.
        await StandIn.SignInNewUserAsync(allowedTools.Split(','));
        await AppServices.ToolAccess.RefreshFromCloudAsync();

        Assert.Equal(usable, AppServices.ToolAccess.CanUse(toolId));
        // Only tools with a home tile get the extra check, and for those the tile's lock must be
        // the exact opposite of CanUse.
        var tile = HomeApps.FirstOrDefault(a => a.Id == toolId);
        if (tile != null)
            Assert.Equal(!usable, AppServices.ToolAccess.IsHomeAppLocked(tile));
    }

    [Theory]
    [InlineData("wrong_password", "Incorrect email or password. Check your details and try again.")]
    [InlineData("unknown_user", "Incorrect email or password. Check your details and try again.")]
    [InlineData("unverified", "Please verify your email first. Open the link we sent, then sign in again.")]
    public async Task AFailedSignInShowsTheAppsMessage(string failure, string expected)
    {
        // Clears any session left by an earlier test, so the final null check of CurrentUser
        // reflects this failed sign-in alone.
        AppServices.Auth.SignOut();
        var email = $"user{Guid.NewGuid():N}@test.example";
        var password = StandIn.Password;
        // wrong_password registers a real account and then sends a changed password. unverified
        // signs up but never opens the mail link. unknown_user keeps an email that was never
        // registered. The first two cases share one message.
        if (failure == "wrong_password")
        {
            email = await StandIn.SignInNewUserAsync();
            AppServices.Auth.SignOut();
            password = "Wrong" + StandIn.Password;
        }
        else if (failure == "unverified")
        {
            await AppServices.Auth.SignUpAsync(email, password, "Test Student", "9876543210", null, "direct", true, true);
        }

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => AppServices.Auth.SignInAsync(email, password));

        // AuthPage.Primary_Click shows the base exception's message through AuthErrorMessages.
        Assert.Equal(expected, AuthErrorMessages.ForUser(ex.GetBaseException().Message));
        Assert.Null(AppServices.Auth.CurrentUser);
    }

    [Fact]
    public async Task ASecondDeviceSignsInWithTheEmailedCode()
    {
        var email = await StandIn.SignInNewUserAsync();
        await StandIn.SignInOnAnotherDeviceAsync(email, "Phone B");

        // This device's session was revoked: its token no longer refreshes.
        Assert.Null(await AppServices.Auth.GetIdTokenAsync(forceRefresh: true));

        var otp = await Assert.ThrowsAsync<DeviceOtpRequiredException>(() =>
            AppServices.Auth.SignInAsync(email, StandIn.Password));
        Assert.Equal("Phone B", otp.OtherDeviceName);
        Assert.Equal(email, otp.Email);
        var pending = await StandIn.OperatorGetAsync($"device-otp?email={Uri.EscapeDataString(email)}");
        Assert.Equal(AppServices.DeviceSession.DeviceId, pending!["device_id"]!.GetValue<string>());
        var code = pending["code"]!.GetValue<string>();

        // Changes only the first character of the code, shifting it up by one, with '9' becoming
        // '0'. For example "481203" becomes "581203", so the code keeps its length but cannot
        // match.
        var wrong = (code[0] == '9' ? "0" : ((char)(code[0] + 1)).ToString()) + code[1..];
        var bad = await Assert.ThrowsAnyAsync<Exception>(() =>
            AppServices.Auth.VerifyDeviceOtpAsync(otp.OtpToken, wrong, otp.Email));
        Assert.Equal("That code is incorrect. Check the email and try again.",
            AuthErrorMessages.ForUser(bad.GetBaseException().Message));

        // The code is padded with spaces, so this step also shows that verification accepts
        // surrounding whitespace.
        await AppServices.Auth.VerifyDeviceOtpAsync(otp.OtpToken, " " + code + " ", otp.Email);
        Assert.Equal(email, AppServices.Auth.CurrentUser?.Email);
        await AppServices.ToolAccess.RefreshFromCloudAsync();
        Assert.False(AppServices.ToolAccess.IsPendingApproval);
    }

    [Fact]
    public async Task TheDeviceWatcherSignsOutAfterAKickIgnoredJustAfterSignIn()
    {
        var email = await StandIn.SignInNewUserAsync();
        // The 60-second window after sign-in is cut to 15 seconds: the watcher's first check (8 s)
        // falls inside it and is ignored, the next one (28 s) falls after it.
        typeof(FirebaseAuthService).GetField("_suppressSessionKickUntilMs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(AppServices.Auth, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15_000);
        await StandIn.SignInOnAnotherDeviceAsync(email, "Phone B");

        // Polls once a second for at most 40 seconds and stops as soon as the watcher clears the
        // user, which leaves room for the check at 28 seconds.
        for (var i = 0; i < 40 && AppServices.Auth.CurrentUser != null; i++)
            await Task.Delay(1000);

        Assert.Null(AppServices.Auth.CurrentUser);
        Assert.Equal(DeviceSessionStore.SessionReplacedMessage, AppServices.Auth.PendingSignOutMessage);
    }

    /// <summary>
    /// Each case sets the remaining lifetime of the token: -10 is already expired, 30 is close to
    /// expiry, and 7200 is two hours ahead and must come back unchanged.
    /// </summary>
    [Theory]
    [InlineData(-10, true)]
    [InlineData(30, true)]
    [InlineData(7200, false)]
    public async Task AnAccessTokenExpiredOrNearExpiryIsRefreshed(int secondsLeft, bool refreshed)
    {
        await StandIn.SignInNewUserAsync();
        var user = AppServices.Auth.CurrentUser!;
        // WithExp breaks the signature, yet the 7200 case returns that token as it is. The refresh
        // decision therefore rests on the exp claim read from the payload.
        var aged = WithExp(user.IdToken, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + secondsLeft);
        user.IdToken = aged;

        var token = await AppServices.Auth.GetIdTokenAsync();

        if (!refreshed)
        {
            Assert.Equal(aged, token);
            return;
        }
        Assert.NotEqual(aged, token);
        var claims = Claims(token!);
        Assert.Equal(user.Uid, claims["sub"]!.GetValue<string>());
        // A refreshed token must belong to the same subject and have more than 60 seconds left.
        Assert.True(claims["exp"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
    }

    /// <summary>
    /// Expects the running build's version code to be at least 23 and below 24: a minimum of 23
    /// lets it pass, and 24 forces the update.
    /// </summary>
    [Theory]
    [InlineData(23, false)]
    [InlineData(24, true)]
    public async Task TheVersionGateForcesAnUpdateBelowTheMinimum(int minVersionCode, bool forced)
    {
        const string url = "https://downloads.test.example/BellaLio-Setup.exe";
        await StandIn.OperatorAsync("app-version", new
        {
            min_version_code = minVersionCode,
            min_version_name = $"1.0.{minVersionCode}",
            download_url = url,
            message = "Please install the new BellaLio.",
        });
        // The check and the sign-in attempt both run inside the try, so the minimum is reset even
        // when an assertion fails.
        try
        {
            // MainWindow.CompleteStartup hands a non-null result to ForceUpdateCoordinator.
            var info = await AppServices.Version.CheckForceUpdateRequiredAsync();
            if (!forced)
            {
                Assert.Null(info);
                return;
            }
            Assert.NotNull(info);
            Assert.Equal(url, info.DownloadUrl);
            Assert.Equal(24, info.MinVersionCode);
            Assert.Equal("1.0.24", info.MinVersionName);
            Assert.Equal("Please install the new BellaLio.", info.Message);

            // AuthPage hands the sign-in's ForceUpdateRequiredException to the same coordinator.
            var ex = await Assert.ThrowsAsync<ForceUpdateRequiredException>(() =>
                AppServices.Auth.SignInAsync($"user{Guid.NewGuid():N}@test.example", StandIn.Password));
            // A forced sign-in must carry the same info that the startup check returned.
            Assert.Equal(info, ex.Info);
        }
        finally
        {
            // Setting the minimum to 0 lifts the gate, so later tests can sign in again.
            await StandIn.OperatorAsync("app-version", new { min_version_code = 0 });
        }
    }

    /// <summary>
    /// Each failure maps to its own text: a session replaced by another device, a token whose
    /// signature no longer matches, and a server that cannot be reached.
    /// </summary>
    [Theory]
    [InlineData("revoked_session", "This account is signed in on another device. Sign in again on this PC.")]
    [InlineData("forged_token", "Please sign in to continue.")]
    [InlineData("server_down", "Unable to connect. Check your internet and try again.")]
    public async Task AFailedApiCallBecomesLearnerText(string failure, string expected)
    {
        var email = await StandIn.SignInNewUserAsync();
        var api = AppServices.Api;
        if (failure == "revoked_session")
            await StandIn.SignInOnAnotherDeviceAsync(email, "Phone B");
        else if (failure == "forged_token")
            AppServices.Auth.CurrentUser!.IdToken = WithExp(AppServices.Auth.CurrentUser.IdToken,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7200);
        else
            api = new ApiService(new AppConfig { ApiBaseUrl = $"http://127.0.0.1:{ClosedPort()}/" }, AppServices.Auth);

        var response = await api.PostAsync(new ApiRequest { Keyword = "What is photosynthesis?", Tool = "Normal Tool" });

        // PostAsync reports each failure inside the response, with empty text, and does not throw.
        Assert.True(string.IsNullOrEmpty(response.ResponseText));
        Assert.Equal(expected, ApiErrorMessages.FromResponse(response));
    }

    [Fact]
    public void TheLocalSettingsFileOverridesOneKeyAndKeepsTheOthers()
    {
        // The shipped file's values equal the class defaults, so both files are replaced here with
        // values of their own and put back afterwards.
        var shippedPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var localPath = Path.Combine(AppContext.BaseDirectory, "appsettings.local.json");
        var (shipped, local) = (File.ReadAllText(shippedPath), File.ReadAllText(localPath));
        try
        {
            File.WriteAllText(shippedPath, """
                { "ApiBaseUrl": "http://shipped.test/",
                  "Firebase": { "ProjectId": "shipped-project", "FirestoreBaseUrl": "http://firestore.shipped.test" },
                  "Unity": { "ExecutableName": "shipped-player" } }
                """);
            // The local file sets only Firebase.ProjectId. The assertions below show the two files
            // merge key by key inside nested sections, and PlayerFolder, set in neither file,
            // keeps the class default "Avatar".
            File.WriteAllText(localPath, """{ "Firebase": { "ProjectId": "local-project" } }""");

            var config = AppConfig.Load();

            Assert.Equal("local-project", config.Firebase.ProjectId);
            Assert.Equal("http://firestore.shipped.test", config.Firebase.FirestoreBaseUrl);
            Assert.Equal("http://shipped.test/", config.ApiBaseUrl);
            Assert.Equal("shipped-player", config.Unity.ExecutableName);
            Assert.Equal("Avatar", config.Unity.PlayerFolder);
        }
        finally
        {
            File.WriteAllText(shippedPath, shipped);
            File.WriteAllText(localPath, local);
        }
    }

    /// <summary>
    /// A named plan is shown as "Plan: …", with "(inactive)" added when the plan is not active.
    /// Without a plan the text depends on whether the subscription is active.
    /// </summary>
    [Theory]
    [InlineData(true, "standard", "Plan: Standard")]
    [InlineData(false, "premium", "Plan: Premium (inactive)")]
    [InlineData(true, null, "Subscribed (legacy)")]
    [InlineData(false, null, "No plan enrolled")]
    public async Task TheSettingsPageShowsTheEnrolledPlan(bool active, string? plan, string expected)
    {
        var email = await StandIn.SignInNewUserAsync();
        await StandIn.OperatorAsync("subscription", new { email, active, plan });

        await AppServices.ToolAccess.RefreshFromCloudAsync();

        Assert.Equal(expected, AppServices.ToolAccess.EnrolledPlanDisplay());
    }

    /// <summary>The same token with another exp claim (its signature no longer matches).</summary>
    private static string WithExp(string token, long exp)
    {
        var parts = token.Split('.');
        var claims = Claims(token);
        claims["exp"] = exp;
        // Encodes the payload as base64url: '=' padding is dropped and '+' and '/' become '-' and
        // '_'.
        parts[1] = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims.ToJsonString()))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return string.Join('.', parts);
    }

    private static JsonObject Claims(string token)
    {
        // Reverses base64url so the standard base64 decoder accepts the payload.
        var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads the length to a multiple of four. A length of 22 gets "==", and a length of 24 gets
        // none because (4 - 0) % 4 is 0.
        payload += new string('=', (4 - payload.Length % 4) % 4);
        return JsonNode.Parse(Convert.FromBase64String(payload))!.AsObject();
    }

    private static int ClosedPort()
    {
        // Port 0 lets the system choose a free port. Once the listener is stopped, nothing listens
        // on that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
