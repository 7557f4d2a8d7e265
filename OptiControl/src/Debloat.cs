/*
 * Scans, removes and re-registers Windows app packages by building PowerShell command text,
 * running it through Maintenance.Script and decoding its JSON output. Each package is handled for
 * the current user or as a provisioned image package. Removal re-checks the package against the
 * live system before deleting it. DebloatRun and DebloatEntry hold per-package results with a
 * state and detail text.
 */
using System.Text.Json.Serialization;

namespace OptiControl;

public sealed record DebloatSpec(
    string Name,
    string Title,
    string Impact,
    string PublisherId = "8wekyb3d8bbwe",
    string? StoreId = null)
{
    /// <summary>
    /// Opens the product page when a store ID is known and otherwise a store search on the
    /// URI-escaped title.
    /// </summary>
    public string StoreUri => StoreId is null
        ? "ms-windows-store://search/?query=" + Uri.EscapeDataString(Title)
        : "ms-windows-store://pdp/?ProductId=" + StoreId;
}

public sealed record DebloatPackage(
    string Name,
    string PackageFullName,
    string PublisherId,
    bool IsFramework = false,
    bool IsResourcePackage = false,
    bool NonRemovable = false);

public sealed record DebloatCandidate(DebloatPackage Package, DebloatScope Scope)
{
    /// <summary>
    /// Single throws unless exactly one catalog entry matches the package name, compared
    /// case-insensitively.
    /// </summary>
    public DebloatSpec Spec => DebloatService.Catalog.Single(s => s.Name.Equals(Package.Name, StringComparison.OrdinalIgnoreCase));
    public override string ToString() => Spec.Title;
}

public sealed class NativeDebloatApi : IDebloatApi
{
    public async Task<List<DebloatPackage>> ListAsync(DebloatScope scope)
    {
        DebloatService.ValidateScope(scope);
        // Provisioned packages get their fields renamed to the DebloatPackage shape, take
        // PublisherId from the last '_'-separated segment of the package name, and always report
        // all three flags as false.
        var query = scope == DebloatScope.CurrentUser
            ? "Get-AppxPackage | Select-Object Name,PackageFullName,PublisherId,IsFramework,IsResourcePackage,NonRemovable"
            : "Get-AppxProvisionedPackage -Online | Select-Object @{n='Name';e={$_.DisplayName}},@{n='PackageFullName';e={$_.PackageName}},@{n='PublisherId';e={($_.PackageName -split '_')[-1]}},@{n='IsFramework';e={$false}},@{n='IsResourcePackage';e={$false}},@{n='NonRemovable';e={$false}}";
        // Wrapping the query in @() keeps a single package as a JSON array, so decoding into a
        // List still works.
        return Json.Decode<List<DebloatPackage>>(await Maintenance.Script("$packages=@(" + query + "); ConvertTo-Json -InputObject $packages -Depth 4 -Compress", 60));
    }

    public async Task RemoveAsync(DebloatPackage package, DebloatScope scope)
    {
        DebloatService.ValidateCandidate(new(package, scope));
        var full = Quote(package.PackageFullName);
        var name = Quote(package.Name);
        var publisher = Quote(package.PublisherId);
        // The package is looked up again by full name, and the script throws unless exactly one
        // match exists; for the current user, a changed name or publisher, or a protected flag,
        // also stops removal.
        await Maintenance.Script(scope == DebloatScope.CurrentUser
            ? $"$p=@(Get-AppxPackage | Where-Object {{$_.PackageFullName -eq {full}}}); if($p.Count -ne 1){{throw 'Pakiet zmienil sie od skanu.'}}; if($p[0].Name -ne {name} -or $p[0].PublisherId -ne {publisher} -or $p[0].IsFramework -or $p[0].IsResourcePackage -or $p[0].NonRemovable){{throw 'Pakiet jest chroniony.'}}; Remove-AppxPackage -Package $p[0].PackageFullName -ErrorAction Stop"
            : $"$p=@(Get-AppxProvisionedPackage -Online | Where-Object {{$_.PackageName -eq {full} -and $_.DisplayName -eq {name}}}); if($p.Count -ne 1){{throw 'Pakiet zmienil sie od skanu.'}}; Remove-AppxProvisionedPackage -Online -PackageName $p[0].PackageName -ErrorAction Stop | Out-Null");
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal by doubling embedded quotes, so a'b becomes
    /// 'a''b'.
    /// </summary>
    static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

    public static string ManifestPath(DebloatPackage package) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps", package.PackageFullName, "AppxManifest.xml");

    public async Task<bool> RegisterAgainAsync(DebloatPackage package)
    {
        DebloatService.ValidateCandidate(new(package, DebloatScope.CurrentUser));
        var manifest = ManifestPath(package);
        bool exists;
        try { exists = File.Exists(manifest); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { exists = false; }
        // Returns false when the manifest is missing or cannot be checked.
        if (!exists) return false;
        await Maintenance.Script("Add-AppxPackage -Register " + Quote(manifest) + " -DisableDevelopmentMode -ErrorAction Stop");
        // Success means a current-user package with the same name is listed after registration.
        return (await ListAsync(DebloatScope.CurrentUser)).Any(p => p.Name.Equals(package.Name, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class DebloatEntry
{
    public DebloatPackage Package { get; set; } = null!;
    public DebloatScope Scope { get; set; }
    public string State { get; set; } = "Prepared";
    public string Detail { get; set; } = "";
}

public sealed class DebloatRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public List<DebloatEntry> Entries { get; set; } = [];
}
