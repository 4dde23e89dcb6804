/*
 * Asks the open page through its confirmLeave hook whether it may be left, passing the
 * asynchronous answer back through a window property with a random name. CanLeave starts the hook,
 * then polls every 100 ms until the property is no longer null, and deletes the property in every
 * case. Key admits only JavaScript identifiers, because the name is spliced directly into script
 * text.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SelbeTo
{
    // Asks the open page whether it may be left (unsaved work). C# 7.3: compiled into SeldaVan.App and ValteRix.
    internal static class WorkspaceCloseGuard
    {
        static string Key(string key)
        {
            // Names such as "a;alert(1)", "1key" or "" throw, as Tests checks.
            if (key == null || !Regex.IsMatch(key, "\\A[A-Za-z_$][A-Za-z0-9_$]*\\z")) throw new ArgumentException("invalid_guard_key", "key");
            return key;
        }

        // Evaluates to true only when the page's hook was asked and its answer is awaited in window[key].
        internal static string BeginScript(string key)
        {
            // The property starts as null, meaning "still asking". Only a resolved value of
            // exactly true becomes true, and a rejected promise becomes false. A page without the
            // hook returns false at once and never sets the property.
            return "(()=>{const hook=window.SeldaVanNavigation?.confirmLeave;if(typeof hook!=='function')return false;window." + Key(key) +
                "=null;Promise.resolve(hook.call(window.SeldaVanNavigation)).then(v=>{window." + key + "=v===true;},()=>{window." + key + "=false;});return true;})()";
        }

        // true or false once the page answered, null while it is still asking.
        internal static string ReadScript(string key)
        {
            // Begin stores only true or false, so here null means unanswered and anything else
            // means true.
            return "(()=>{const v=window." + Key(key) + ";return v===null?null:v!==false;})()";
        }

        internal static string CleanupScript(string key)
        {
            return "delete window." + Key(key) + ";";
        }

        internal static async Task<bool> CanLeave(CoreWebView2 core)
        {
            // A fresh key per call keeps overlapping checks from sharing one property.
            var key = "__seldavanLeave" + Guid.NewGuid().ToString("N");
            try
            {
                // Any result other than "true", such as a page without the hook, allows leaving at
                // once.
                if (await core.ExecuteScriptAsync(BeginScript(key)) != "true") return true;
                while (true)
                {
                    var answer = await core.ExecuteScriptAsync(ReadScript(key));
                    // The loop ends only once the page answers; "false" blocks leaving.
                    if (answer != "null") return answer == "true";
                    await Task.Delay(100);
                }
            }
            finally { await core.ExecuteScriptAsync(CleanupScript(key)); }
        }

        /// <summary>
        /// Runs the self-checks, reporting each case's name and result to check.
        /// </summary>
        internal static void Tests(Action<string, bool> check)
        {
            foreach (var key in new[] { "", "1key", "a-b", "a;alert(1)", "a.b", "a b" })
            {
                var rejected = false;
                try { BeginScript(key); } catch (ArgumentException) { rejected = true; }
                check("Reject guard key '" + key + "'", rejected);
            }
            check("Accept identifier key", ReadScript("$_key1").Contains("window.$_key1"));
            check("Begin asks the page's confirmLeave hook", BeginScript("k").Contains("window.SeldaVanNavigation?.confirmLeave") && BeginScript("k").Contains("return false;"));
            check("Begin keeps only a true answer as consent", BeginScript("k").Contains("window.k=v===true") && BeginScript("k").Contains("window.k=false"));
            check("Read waits while unanswered", ReadScript("k").Contains("v===null?null"));
            check("Cleanup removes the key", CleanupScript("k") == "delete window.k;");
        }
    }
}
