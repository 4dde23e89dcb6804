namespace LanleLia;

// The WebView2 contract is IAudioLibraryPage so native actions are testable
// without instantiating the WinForms control.
internal interface IAudioLibraryPage {
    string Source { get; }
    Task<string?> ExecuteScriptAsync(string script);
    void PostWebMessageAsJson(string json);
}

// Network transactions can check that their request is still current.
internal interface IAudioLibraryConnection : IDisposable {
    HttpClient Client { get; }
    /// <summary>
    /// Cancels once this connection's request stops being current; pass it to network calls so
    /// stale transactions stop.
    /// </summary>
    CancellationToken Changed { get; }
    void Check();
}
