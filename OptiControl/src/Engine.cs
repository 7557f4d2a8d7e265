/*
 * Holds the change journal: records of a setting's prior and desired state, a JSON store that
 * persists them to disk, and reflection-based defaults for optional change-target members.
 * ChangeStore loads the whole list on construction and rewrites it on each Save through a temp
 * file.
 */
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
namespace OptiControl;
public sealed partial class ChangeRecord {
  public Guid Id { get; set; } = Guid.NewGuid(); public DateTime CreatedUtc { get; set; }=DateTime.UtcNow; public string Kind { get; set; }="";
  public string Target { get; set; }=""; public string Title { get; set; }=""; public string Before { get; set; }=""; public string Desired { get; set; }=""; public string RecoveryObserved { get; set; }="";
  public Guid? PreviousRecordId { get; set; } public Guid? BatchId { get; set; }
  public string Status { get; set; }="Prepared"; public string Detail { get; set; }="Zapisano stan przed zmianą.";
  public string OperationOwner { get; set; } = "";
  /// <summary>
  /// Prepared, Applied and NeedsRecovery count as pending; any other status is treated as finished.
  /// </summary>
  public bool Pending => Status is "Prepared" or "Applied" or "NeedsRecovery"; public string Seal { get; set; }=""; }
public interface IChangeTarget { string Kind { get; } string Target { get; } string Title { get; } bool RequiresAdmin { get; }
  string Read(); void Write(string state); bool Equivalent(string a, string b); bool HasEnded { get; }
}
// net48 has no default interface members: a target's own public member is used when it has one.
public static class ChangeTargetDefaults { extension(IChangeTarget target) {
  // Uses a public ConflictsWith property if the concrete target declares one of the matching type;
  // otherwise it yields no conflicts.
  public IEnumerable<(string Kind,string Target)> ConflictsWith => target.GetType().GetProperty("ConflictsWith")?.GetValue(target) as IEnumerable<(string,string)> ?? [];
  public string EndedDetail => target.GetType().GetProperty("EndedDetail")?.GetValue(target) as string ?? "Proces właściciela zakończył się. Ustawienie sesyjne już nie obowiązuje.";
  // Only a public instance Validate(string) is invoked; if none exists, any state passes.
  public void Validate(string state){ if (target.GetType().GetMethod("Validate", [typeof(string)]) is { IsStatic: false } own) ((Action<string>)Delegate.CreateDelegate(typeof(Action<string>), target, own))(state); } } }
public sealed class ChangeStore {
  readonly string path; public List<ChangeRecord> Records { get; private set; } public string DirectoryPath { get; }
  public ChangeStore(string directory){DirectoryPath=Path.GetFullPath(directory);Directory.CreateDirectory(DirectoryPath);path=Path.Combine(DirectoryPath,"changes.json");
  Records=File.Exists(path)?Json.Decode<List<ChangeRecord>>(File.ReadAllText(path)):[];
  // Duplicate ids would make records ambiguous to look up, so loading fails instead of continuing
  // with a corrupt journal.
  if(Records.Select(r=>r.Id).Distinct().Count()!=Records.Count)throw new InvalidDataException("Dziennik zawiera powielone identyfikatory. Zapis zmian wstrzymany.");}
  public void Save() {
    var tmp=path + ".tmp"; var bytes=Encoding.UTF8.GetBytes(Json.Encode(Records));
    using(var file=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){
    // Flush(true) forces the bytes to disk before the swap, so a crash cannot leave an empty
    // journal in place.
    file.Write(bytes);file.Flush(true);}
    // File.Replace swaps in the new file and keeps the old one as .bak. If that fails with an I/O
    // or access error, a copy-then-overwrite fallback gives the same result without atomicity.
    if(File.Exists(path))try{File.Replace(tmp,path,path+".bak",ignoreMetadataErrors:true);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){File.Copy(path,path+".bak",overwrite:true);File.Move(tmp,path,overwrite:true);}else File.Move(tmp,path);
  }
}
public static class Json
{
  public static readonly System.Text.Json.JsonSerializerOptions Options=new(){WriteIndented=true};
  public static string Encode<T>(T value)=>System.Text.Json.JsonSerializer.Serialize(value,Options);
  /// <summary>
  /// A JSON literal null deserializes to null and is rejected here, so callers never get a null
  /// list.
  /// </summary>
  public static T Decode<T>(string value)=>System.Text.Json.JsonSerializer.Deserialize<T>(value,Options) ?? throw new InvalidDataException("Brak danych: "+typeof(T).Name);
}
