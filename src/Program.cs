/*
 * Reads the app definition from app.json beside the executable, validates it, then either runs
 * self-tests, writes an inspection JSON, or opens the main window. Validation comes first, so
 * every mode works with a checked id and route. Errors that escape are shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class AppDefinition { public string id { get; set; } public string name { get; set; } public string route { get; set; } public string version { get; set; } }

internal static class AppHost
{
    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            AppDefinition app = new JavaScriptSerializer().Deserialize<AppDefinition>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.json")));
            // The id must be a lowercase letter plus 1 to 48 lowercase letters, digits,
            // underscores or hyphens. Only that one id may use route "/"; any other route must
            // start with "/BuildYourBusiness/". A null route fails the prefix test before the
            // Contains calls run.
            if (app == null || !Regex.IsMatch(app.id ?? "", "^[a-z][a-z0-9_-]{1,48}$") ||
                ((app.id != "seldavan_site" || app.route != "/") && !(app.route ?? "").StartsWith("/BuildYourBusiness/", StringComparison.Ordinal)) ||
                app.route.Contains("..") || app.route.Contains("\\") || app.route.Contains("\"")) throw new Exception("Application configuration is invalid.");
            if (args.Length == 2 && args[0] == "--self-test") {
                List<object> checks = new List<object>();
                // Each check is recorded before it throws on failure, so the output lists every
                // pass plus the first failed check, whose name becomes the error.
                try { Action<string, bool> check = delegate(string name, bool passed) { checks.Add(new { name = name, passed = passed }); if (!passed) throw new InvalidOperationException(name); };
                    SelbeTo.WorkspaceCloseGuard.Tests(check);
                    File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(new { ok = true, app = app.id, checks = checks, exitGuard = new {
                        begin = SelbeTo.WorkspaceCloseGuard.BeginScript("__seldavanLeaveTest"), read = SelbeTo.WorkspaceCloseGuard.ReadScript("__seldavanLeaveTest"), cleanup = SelbeTo.WorkspaceCloseGuard.CleanupScript("__seldavanLeaveTest") } }));
                } catch (Exception e) { File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(new { ok = false, app = app.id, checks = checks, error = e.Message })); Environment.ExitCode = 1; }
                return;
            }
            // Set before any window exists so the shell groups it under this id. --inspect reports
            // the same value as aumid.
            SetCurrentProcessExplicitAppUserModelID("SeldaVan.App." + app.id);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--inspect")
            {
                File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(new { id = app.id, name = app.name, route = app.route, aumid = "SeldaVan.App." + app.id }));
                return;
            }
            // Blocks until the window closes.
            Application.Run(new AppWindow(app, args));
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Mr. Tech", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
