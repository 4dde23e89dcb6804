/*
 * Limits a WebView2 context menu to editing commands on trusted pages. Clipboard reads are granted
 * only when both the current page and the requesting address are trusted.
 */
using System;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SelbeTo
{
    // Context menu and clipboard rules for both windows. C# 7.3: compiled into SeldaVan.App and ValteRix.
    internal static class WebViewEditing
    {
        static readonly string[] Editing = { "cut", "copy", "paste", "selectAll", "undo", "redo" };

        internal static void Configure(WebView2 web, Func<string, bool> trusted, bool editableOnly = true)
        {
            var core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.ContextMenuRequested += (sender, e) =>
            {
                // With editableOnly, a trusted page still gets no menu outside editable fields.
                var show = trusted(core.Source) && (!editableOnly || e.ContextMenuTarget.IsEditable);
                // ToList snapshots the non-editing items so MenuItems can be changed while
                // removing them.
                if (show) foreach (var item in e.MenuItems.Where(item => !Editing.Contains(item.Name)).ToList()) e.MenuItems.Remove(item);
                // Handled set to true suppresses the menu, both when it may not be shown and when
                // no editing item remains.
                e.Handled = !show || e.MenuItems.Count == 0;
            };
        }

        internal static bool HandleClipboardRead(CoreWebView2PermissionRequestedEventArgs e, string source, Func<string, bool> trusted)
        {
            // Other permission kinds return false so the caller decides them.
            if (e.PermissionKind != CoreWebView2PermissionKind.ClipboardRead) return false;
            e.State = trusted(source) && trusted(e.Uri) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return true;
        }
    }
}
