/*
 * Records for a leftover-folder scan: the roots to scan, the read result for each root, the
 * folders found, and the report that gathers them.
 */
using System.Text.Json.Serialization;

namespace OptiControl;

public sealed record LeftoverFolder(string Area,string Path,string Name,string Matches="",string Protection="")
{
  /// <summary>
  /// Protection takes priority over Matches, so a protected folder with matches is still
  /// "Chroniony".
  /// </summary>
  public string Assessment=>Protection.Length>0?"Chroniony":Matches.Length>0?"Możliwe powiązanie z programem":"Do samodzielnej oceny";
  /// <summary>
  /// Kept out of JSON because it is derived from Protection.
  /// </summary>
  [JsonIgnore] public bool CanInspect=>Protection.Length==0;
}
public sealed record LeftoverRootRead(string Area,string Path,AppReadState State,int Folders,string Note,bool Limited=false);
public sealed record LeftoverReport(DateTimeOffset AtUtc,IReadOnlyList<LeftoverRootRead> Sources,IReadOnlyList<string> CatalogSources,IReadOnlyList<LeftoverFolder> Folders);
public sealed record LeftoverRoot(string Area,string Path,string Error="");
public sealed record LeftoverFile(string Path,long Bytes,long LastWriteTicks);
