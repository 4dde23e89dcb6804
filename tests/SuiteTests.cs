/*
 * Checks the window's navigation rules without opening a window. It covers which origin the app
 * starts on, which URLs count as trusted, launcher, download or external sign-in, and which
 * failure screen each status shows in each language. It also covers when a page may be displayed,
 * how close-guard keys are checked, and whether the injected scripts parse in node.
 */
using LanleLia;
using SelbeTo;
using Xunit;

namespace Program.Tests;

public class SuiteTests
{
    [Fact]
    public void StartResolvesTheProductionLauncher()
    {
        // With no arguments, the resolver picks the production origin rather than a local one, and
        // the launcher page built from it passes the launcher rule.
        var target = TargetEndpointResolver.Resolve([]);
        Assert.Equal(("https://quavezo.com", false), (target.Origin, target.IsLocal));
        Assert.Equal("https://quavezo.com/BuildYourBusiness/launcher.php", AppFlavor.Home(target.Origin));
        Assert.True(NavigationPolicy.Launcher(AppFlavor.Home(target.Origin)));
    }

    [Fact]
    public void TrustRulesAsNavigationPolicyAppliesThem()
    {
        Assert.True(NavigationPolicy.Trusted("https://www.quavezo.com/BuildYourBusiness/tools/english-master.php"));
        // Trust needs the exact host, https, the default port and no user info; a lookalike host,
        // another port, user info or plain http is refused.
        foreach (var url in new[] { "https://quavezo.com.evil.example/", "https://quavezo.com:8443/", "https://user@quavezo.com/", "http://quavezo.com/" })
            Assert.False(NavigationPolicy.Trusted(url), url);
        Assert.True(NavigationPolicy.TrustedLocal("http://localhost:8088/LanleLia/launcher.php"));
        // Local trust needs plain http, a loopback host and one port; another port, user info,
        // https, another loopback address, a relative path or null is refused.
        foreach (var url in new[] { "http://127.0.0.1:8089/", "http://user@127.0.0.1:8088/", "https://127.0.0.1:8088/", "http://127.0.0.2:8088/", "/relative", null })
            Assert.False(NavigationPolicy.TrustedLocal(url!), url);
        Assert.True(NavigationPolicy.Launcher("http://127.0.0.1:8088/LanleLia/launcher.php?x=1"));
        // The launcher rule compares the raw path, so a percent-encoded letter does not match,
        // while a query string is allowed.
        Assert.False(NavigationPolicy.Launcher("https://quavezo.com/BuildYourBusiness/%6cauncher.php"));
        Assert.False(NavigationPolicy.Launcher("https://quavezo.com/BuildYourBusiness/account.php"));
        Assert.True(NavigationPolicy.Download("blob:http://127.0.0.1:8088/0d1f"));
        Assert.True(NavigationPolicy.Download("blob:https://quavezo.com/0d1f"));
        Assert.False(NavigationPolicy.Download("blob:https://quavezo.com.evil.example/0d1f"));
        Assert.True(WebViewProfiles.ExternalAuthAllowed("https://www.mrtechiq.com/BuildYourBusiness/auth.php", false));
        Assert.False(WebViewProfiles.ExternalAuthAllowed("https://quavezo.com/other/auth.php", false));
        // The second argument lets a local origin through; without it, the same local sign-in page
        // is refused.
        Assert.False(WebViewProfiles.ExternalAuthAllowed("http://127.0.0.1:8088/BuildYourBusiness/auth.php", false));
        Assert.True(WebViewProfiles.ExternalAuthAllowed("http://127.0.0.1:8088/BuildYourBusiness/auth.php", true));
    }

    [Theory]
    [InlineData(0, "No connection", "لا يوجد اتصال")]
    [InlineData(403, "Access denied", "تم رفض الوصول")]
    [InlineData(404, "Page not found", "الصفحة غير موجودة")]
    [InlineData(429, "Service unavailable", "الخدمة غير متاحة")]
    [InlineData(503, "Service unavailable", "الخدمة غير متاحة")]
    [InlineData(418, "App unavailable", "التطبيق غير متاح")]
    public void FailureScreenFollowsStatusAndLanguage(int status, string english, string arabic)
    {
        // Status 0 means no connection, 429 and 503 share one screen, and a status with no screen
        // of its own, such as 418, falls back to a generic one.
        Assert.Equal(english, SuiteNavigationResponse.Failure(status, false).Heading);
        Assert.Equal(arabic, SuiteNavigationResponse.Failure(status, true).Heading);
        var lines = SuiteNavigationResponse.Failure(status, true).Message.Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Matches("\\p{IsArabic}", lines[0]);
        Assert.Matches("\\A[ -~]+\\z", lines[1]);
    }

    [Fact]
    public void CanDisplayOnlyTrustedPagesUnder400()
    {
        // Display needs both flags true and a status below 400, so 399 is the last one allowed.
        Assert.True(SuiteNavigationResponse.CanDisplay(true, true, 399));
        Assert.False(SuiteNavigationResponse.CanDisplay(true, true, 400));
        Assert.False(SuiteNavigationResponse.CanDisplay(false, true, 200));
        Assert.False(SuiteNavigationResponse.CanDisplay(true, false, 200));
    }

    [Fact]
    public void CloseGuardKeysMustBeIdentifiers()
    {
        // Keys end up inside script text such as window.$key_1, so anything but an identifier
        // throws, whether a hyphen or an appended statement.
        Assert.Throws<ArgumentException>(() => WorkspaceCloseGuard.ReadScript("a-b"));
        Assert.Throws<ArgumentException>(() => WorkspaceCloseGuard.CleanupScript("x;alert(1)"));
        Assert.Contains("window.$key_1", WorkspaceCloseGuard.BeginScript("$key_1"));
    }

    [Fact]
    public void BridgesTheWindowInjectsAreEmbeddedScripts()
    {
        foreach (var name in new[] { "suite-bridge", "launcher-bridge", "bundled-speech-bridge", "audio-library-bridge" })
        {
            using var stream = typeof(NavigationPolicy).Assembly.GetManifestResourceStream($"LanleLia.{name}.js");
            Assert.NotNull(stream);
            var file = Path.Combine(Path.GetTempPath(), $"{name}-{Guid.NewGuid():N}.js");
            using (var copy = File.Create(file)) stream.CopyTo(copy);
            using var node = System.Diagnostics.Process.Start("node", ["--check", file]);
            node.WaitForExit();
            // node --check only parses the file, and the temp copy is deleted before the exit code
            // is asserted, so it does not linger when the check fails.
            File.Delete(file);
            Assert.Equal(0, node.ExitCode);
        }
    }
}
