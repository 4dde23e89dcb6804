/*
 * Builds the launcher address for an origin and lets the loaded page take a Back press through its
 * script hook. It also decides whether a finished navigation may be shown, or which bilingual
 * failure text replaces it.
 */
using Microsoft.Web.WebView2.Core;

namespace LanleLia;

static class AppFlavor {
    internal static string Home(string origin) => origin + "/BuildYourBusiness/launcher.php";
}

/// <summary>
/// The script gives true only when the page's back hook exists and returns exactly true;
/// ExecuteScriptAsync hands the result back as JSON text, hence the string comparison.
/// </summary>
static class SuiteBackNavigation {
    // True when the page took Back itself.
    internal static async Task<bool> TryBack(CoreWebView2 core) =>
        await core.ExecuteScriptAsync("window.SeldaVanNavigation?.back?.()===true") == "true";
}

static class SuiteNavigationResponse {
    /// <summary>
    /// Redirect codes below 400 still count as displayable; an untrusted source is never shown.
    /// </summary>
    internal static bool CanDisplay(bool trusted, bool success, int status) => trusted && success && status < 400;

    /// <summary>
    /// Only the heading follows the arabic flag; every message carries both languages. For example,
    /// 502 gives "Service unavailable", while 418 falls to the default and shows its number.
    /// </summary>
    internal static (string Heading, string Message) Failure(int status, bool arabic) => status switch {
        0 => (arabic ? "لا يوجد اتصال" : "No connection",
            "تعذّر الاتصال بالخادم. تحقق من الإنترنت ثم أعد المحاولة.\nCould not connect. Check your connection and retry."),
        401 or 403 => (arabic ? "تم رفض الوصول" : "Access denied",
            "لا تملك صلاحية فتح هذه الصفحة. سجّل الدخول ثم أعد المحاولة.\nAccess to this page was denied. Sign in, then retry."),
        404 => (arabic ? "الصفحة غير موجودة" : "Page not found",
            "لم يتم العثور على هذه الصفحة. عد إلى الرئيسية.\nThis page was not found. Return to Home."),
        429 or >= 500 and < 600 => (arabic ? "الخدمة غير متاحة" : "Service unavailable",
            "الخدمة غير متاحة مؤقتاً. أعد المحاولة بعد قليل.\nThe service is temporarily unavailable. Retry in a moment."),
        _ => (arabic ? "التطبيق غير متاح" : "App unavailable",
            $"تعذّر فتح الصفحة ({status}). أعد المحاولة.\nThe page could not be opened ({status}). Retry."),
    };
}
