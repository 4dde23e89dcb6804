/*
 * Creates a WebView2 environment whose user data lives in its own folder per app id under local
 * application data. It also checks which URLs may be used for external sign-in. attach runs once;
 * if it throws, reset runs and attach is tried a second time, and a second failure propagates to
 * the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SelbeTo
{
    // One WebView2 user-data folder per app id. C# 7.3: compiled into SeldaVan.App and ValteRix.
    internal static class WebViewProfiles
    {
        internal static async Task<CoreWebView2Environment> Initialize(string appId, string browserFolder, string arguments,
            Func<CoreWebView2Environment, Task> attach, Action reset)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaVan", "Profiles", appId);
            Directory.CreateDirectory(folder);
            var environment = await CoreWebView2Environment.CreateAsync(browserFolder, folder, new CoreWebView2EnvironmentOptions(arguments));
            try { await attach(environment); }
            catch (Exception)
            {
                reset();
                await attach(environment);
            }
            return environment;
        }

        internal static bool ExternalAuthAllowed(string url, bool local)
        {
            Uri uri;
            // Relative URLs, embedded user info and paths outside /BuildYourBusiness/ are refused;
            // the path test is case-sensitive.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !String.IsNullOrEmpty(uri.UserInfo) ||
                !uri.AbsolutePath.StartsWith("/BuildYourBusiness/", StringComparison.Ordinal)) return false;
            if (uri.Scheme == "https" && uri.IsDefaultPort)
                return uri.Host == "quavezo.com" || uri.Host == "www.quavezo.com" || uri.Host == "mrtechiq.com" || uri.Host == "www.mrtechiq.com";
            // Every other URL passes only when local is set and it points to the local server.
            return local && LocalOrigin(uri);
        }

        // The local development server on this machine.
        internal static bool LocalOrigin(Uri uri)
        {
            return uri.Scheme == "http" && uri.Port == 8088 && String.IsNullOrEmpty(uri.UserInfo) && (uri.Host == "127.0.0.1" || uri.Host == "localhost");
        }
    }
}
