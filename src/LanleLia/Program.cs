/*
 * Lets ManagedEnglishPayload handle a command line first; otherwise it opens SuiteWindow with the
 * same arguments.
 */
namespace LanleLia;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        if (ManagedEnglishPayload.HandleCommand(args)) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new SuiteWindow(args));
    }
}
