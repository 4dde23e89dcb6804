/*
 * An immutable snapshot of one library's install and download state, with a derived
 * completed-bytes figure.
 */
namespace LanleLia;

internal sealed record AudioLibraryProgress(
    long Revision,
    string LibraryId,
    string Status,
    bool Installed,
    long TotalBytes,
    long TotalStorageBytes,
    long VerifiedBytes,
    long CurrentPartBytes,
    long TransferredBytes,
    int VerifiedAssets,
    int AssetCount,
    long RequiredBytes,
    long AvailableBytes,
    string Error,
    bool PromptDismissed,
    string ActiveDirectory)
{
    /// <summary>
    /// Capped at the total; for example, TotalBytes 100, VerifiedBytes 70 and CurrentPartBytes 40
    /// give 100, not 110.
    /// </summary>
    internal long CompletedBytes => Math.Min(TotalBytes, VerifiedBytes + CurrentPartBytes);
}
