namespace OptiControl;

public sealed partial class CleanupService
{
    /// <summary>
    /// Moves the temporary manifest over the real one, retrying only transient failures: a
    /// sharing or lock violation (another reader holds the file) or denied access. At most three
    /// attempts, waiting 15 ms and then 30 ms in between; any other failure is thrown at once.
    /// </summary>
    internal static void ReplaceManifest(string temporary, string manifest, Action<string, string> move, Action<int> sleep)
    {
        const int attempts = 3;
        for (var attempt = 1; ; attempt++)
        {
            try { move(temporary, manifest); return; }
            catch (Exception ex) when (attempt < attempts && Transient(ex)) { sleep(15 * attempt); }
        }
    }

    // 0x80070020 ERROR_SHARING_VIOLATION, 0x80070021 ERROR_LOCK_VIOLATION.
    static bool Transient(Exception ex) =>
        ex is UnauthorizedAccessException || ex is IOException { HResult: unchecked((int)0x80070020) or unchecked((int)0x80070021) };
}
