/*
 * Moves old files out of a fixed set of cache and temp folders into a quarantine under the data
 * folder, and later restores or deletes them. Preview lists candidates, ValidatePreview re-checks
 * them, Move relocates them into a folder named by the batch id, and Finish ends the batch. Each
 * batch keeps a JSON manifest, and History reconciles it against the quarantined files on disk.
 * Every source and target path must pass Allowed, which rejects paths outside the roots and paths
 * whose own entry or any ancestor is a reparse point.
 */
using System.IO;
using System.Text;

namespace OptiControl;

/// <summary>
/// State moves from "Planned" to "Moved" or "Skipped", and later to "Missing", "Purged" or
/// "Restored". Stored gets a fresh random name per entry, so two originals with the same name
/// cannot collide in quarantine.
/// </summary>
public sealed class CleanupFile { public string Original { get; set; } = ""; public string Stored { get; set; } = Guid.NewGuid().ToString("N") + ".data"; public long Bytes { get; set; } public long LastWriteTicks { get; set; } public string State { get; set; } = "Planned"; public string Error { get; set; } = ""; }
/// <summary>
/// ToString counts only entries whose State is "Moved".
/// </summary>
public sealed class CleanupBatch { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public DateTime Utc { get; set; } = DateTime.UtcNow; public List<CleanupFile> Files { get; set; } = []; public override string ToString() => $"{Utc.ToLocalTime():g} · {Files.Count(f=>f.State=="Moved")} plików w kwarantannie"; }
public sealed partial class CleanupService {
    /// <summary>
    /// roots maps display names to full paths. directory is the quarantine folder "Cleanup" under
    /// the data folder.
    /// </summary>
    private readonly Dictionary<string,string> roots; private readonly string directory;
    public static Dictionary<string,string> DefaultRoots() {
        var l=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The Intel entry goes from LocalApplicationData up to its parent and then into LocalLow,
        // not into Local.
        return new() { ["TEMP użytkownika"]=Path.Combine(l,"Temp"), ["DirectX cache"]=Path.Combine(l,"D3DSCache"), ["NVIDIA DXCache"]=Path.Combine(l,@"NVIDIA\DXCache"), ["NVIDIA GLCache"]=Path.Combine(l,@"NVIDIA\GLCache"), ["AMD DxCache"]=Path.Combine(l,@"AMD\DxCache"), ["AMD DxcCache"]=Path.Combine(l,@"AMD\DxcCache"), ["AMD VkCache"]=Path.Combine(l,@"AMD\VkCache"), ["Intel ShaderCache"]=Path.Combine(Path.GetDirectoryName(l)!,@"LocalLow\Intel\ShaderCache"), ["FiveM cache"]=Path.Combine(l,@"FiveM\FiveM.app\data\cache"), ["FiveM server-cache"]=Path.Combine(l,@"FiveM\FiveM.app\data\server-cache"), ["FiveM server-cache-priv"]=Path.Combine(l,@"FiveM\FiveM.app\data\server-cache-priv") };
    }
    public CleanupService(string data):this(data,DefaultRoots()) { }
    /// <summary>
    /// Root paths are normalized to full paths once here, so Under compares like with like.
    /// </summary>
    internal CleanupService(string data,Dictionary<string,string> allowed) { directory=Path.GetFullPath(Path.Combine(data,"Cleanup")); roots=allowed.ToDictionary(p=>p.Key,p=>Path.GetFullPath(p.Value)); }
    /// <summary>
    /// A trailing separator is trimmed from the root and then one is added back, so the root itself
    /// does not match. With root C:\A\, C:\A\b matches, while C:\AB\x and C:\A do not.
    /// </summary>
    public static bool Under(string path,string root) { var f=Path.GetFullPath(path); var b=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); return f.StartsWith(b+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from the path up to the drive root. Any reparse point on the way gives false, missing
    /// entries are skipped, and any other error also gives false.
    /// </summary>
    public static bool Ordinary(string path) { try { var item=Path.GetFullPath(path); while(item is not null){ try{ if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)return false; }catch(FileNotFoundException){}catch(DirectoryNotFoundException){} item=Path.GetDirectoryName(item);} return true;}catch{return false;} }
    /// <summary>
    /// Besides lying under a root, the path must avoid the data folder that holds the quarantine
    /// and the application folder.
    /// </summary>
    private bool Allowed(string path) => roots.Values.Any(r=>Under(path,r)) && !Under(path,Path.GetDirectoryName(directory)!) && !Under(path,AppContext.BaseDirectory) && Ordinary(path);
    public List<CleanupFile> Preview(string rootName) {
        if(!roots.TryGetValue(rootName,out var root)) throw new ArgumentException("Nieznany katalog czyszczenia.");
        var r=new List<CleanupFile>(); if(!Directory.Exists(root)) return r; if(!Ordinary(root)) throw new IOException("Katalog jest dowiązaniem lub leży pod dowiązaniem. Operacja zablokowana.");
        // Roots whose name starts with "FiveM" are refused while FiveMClient.FindGames returns any
        // entry.
        if(rootName.StartsWith("FiveM",StringComparison.Ordinal)&&FiveMClient.FindGames().Count>0) throw new IOException("Zamknij FiveM przed porządkowaniem cache.");
        // TEMP roots keep files written in the last 7 days, and the other roots keep the last day.
        var stack=new Stack<string>(); stack.Push(root); var threshold=DateTime.UtcNow.AddDays(rootName.StartsWith("TEMP",StringComparison.Ordinal)?-7:-1);
        // Depth-first walk that returns early once 20000 candidates are collected. An access or IO
        // error drops the rest of that directory but continues with the others.
        while(stack.Count>0){ var d=stack.Pop(); if(!Ordinary(d)) continue; try{foreach(var child in Directory.EnumerateDirectories(d)) if(Ordinary(child)) stack.Push(child);foreach(var f in Directory.EnumerateFiles(d)) if(Allowed(f)){var i=new FileInfo(f); if(i.LastWriteTimeUtc<threshold) r.Add(new(){Original=i.FullName,Bytes=i.Length,LastWriteTicks=i.LastWriteTimeUtc.Ticks}); if(r.Count>=20000) return r;} }catch(UnauthorizedAccessException){}catch(IOException){}}
        return r;
    }
    /// <summary>
    /// The id must be 32 hex digits, so it cannot add path segments to the folder.
    /// </summary>
    private string Folder(CleanupBatch batch) { if(!Guid.TryParseExact(batch.Id,"N",out _)) throw new IOException("Nieprawidłowy identyfikator porządkowania."); var f=Path.Combine(directory,batch.Id); if(!Ordinary(f)) throw new IOException("Kwarantanna nie może być dowiązaniem."); return f; }
    /// <summary>
    /// The stored name must be a bare "&lt;32 hex digits&gt;.data" file name with no directory
    /// part.
    /// </summary>
    private string Stored(CleanupBatch batch,CleanupFile entry) { if(!entry.Stored.EndsWith(".data",StringComparison.Ordinal)|| !Guid.TryParseExact(Path.GetFileNameWithoutExtension(entry.Stored),"N",out _)|| Path.GetFileName(entry.Stored)!=entry.Stored) throw new IOException("Nieprawidłowa ścieżka kwarantanny."); var s=Path.Combine(Folder(batch),entry.Stored); if(!Ordinary(s)) throw new IOException("Plik kwarantanny jest dowiązaniem."); return s; }
    /// <summary>
    /// The manifest is written to a uniquely named temporary file with CreateNew and flushed to
    /// disk before ReplaceManifest swaps it in. The finally block removes the temporary file if it
    /// is still there.
    /// </summary>
    private void Save(CleanupBatch batch) { var f=Folder(batch); Directory.CreateDirectory(f); var manifest=Path.Combine(f,"manifest.json"); var temporary=manifest+"."+Guid.NewGuid().ToString("N")+".tmp"; var text=Json.Encode(batch); if(!Ordinary(temporary)) throw new IOException("Tymczasowy manifest nie może być dowiązaniem.");
        try{ using(var fs=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=Encoding.UTF8.GetBytes(text);fs.Write(b);fs.Flush(true);} ReplaceManifest(temporary,manifest,(from,to)=>File.Move(from,to,true),Thread.Sleep);}finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Duplicates are compared case-insensitively. A file that is gone, or whose size or write time
    /// differs from the preview, fails the whole check.
    /// </summary>
    public void ValidatePreview(IReadOnlyList<CleanupFile> preview){if(preview.Select(f=>f.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=preview.Count)throw new IOException("Powielone pliki w podglądzie.");foreach(var item in preview){if(!Allowed(item.Original))throw new IOException("Plik jest poza dozwolonymi katalogami lub jest dowiązaniem.");var now=new FileInfo(item.Original);if(!now.Exists||now.Length!=item.Bytes||now.LastWriteTimeUtc.Ticks!=item.LastWriteTicks)throw new IOException("Plik zmienił się od podglądu: "+item.Original);}}
    public CleanupBatch Move(List<CleanupFile> preview, string? batchId=null) {
        if(FiveMClient.FindGames().Count>0&&preview.Any(f=>f.Original.Contains(@"\FiveM\",StringComparison.OrdinalIgnoreCase))) throw new IOException("Zamknij FiveM.");
        // Files come from encoding and decoding the preview. The manifest is saved with every
        // entry still "Planned" before anything moves, so History can reconcile an interrupted
        // run.
        var batch=new CleanupBatch{Id=batchId??Guid.NewGuid().ToString("N"),Files=Json.Decode<List<CleanupFile>>(Json.Encode(preview))}; if(File.Exists(Path.Combine(Folder(batch),"manifest.json"))) throw new IOException("Ten identyfikator kwarantanny jest już używany."); Save(batch); int n=0;
        // A vanished original throws FileNotFoundException on Length and ends up "Skipped". The
        // manifest is checkpointed every 100 files.
        foreach(var file in batch.Files){try{ if(!Allowed(file.Original)) throw new IOException("Ścieżka poza dozwolonymi katalogami lub dowiązanie."); var now=new FileInfo(file.Original); if(now.Length!=file.Bytes||now.LastWriteTimeUtc.Ticks!=file.LastWriteTicks) throw new IOException("Plik zmienił się od podglądu."); File.Move(file.Original,Stored(batch,file)); file.State="Moved"; }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){file.State="Skipped";file.Error=ex.Message;} if(++n%100==0)Save(batch);} Save(batch); return batch;
    }
    /// <summary>
    /// Directories whose manifest id does not match the folder name are ignored, and any failure
    /// drops that directory silently. A "Planned" entry whose stored file exists becomes "Moved"; a
    /// "Moved" or "Planned" entry without one becomes "Missing".
    /// </summary>
    public List<CleanupBatch> History() { if(!Directory.Exists(directory)||!Ordinary(directory))return[]; var batches=new List<CleanupBatch>(); foreach(var d in Directory.EnumerateDirectories(directory))try{ if(!Ordinary(d)) continue; var b=Json.Decode<CleanupBatch>(File.ReadAllText(Path.Combine(d,"manifest.json"))); if(!Folder(b).Equals(d,StringComparison.OrdinalIgnoreCase))continue; foreach(var file in b.Files){ var exists=File.Exists(Stored(b,file)); if(file.State=="Planned"&&exists) file.State="Moved"; else if((file.State=="Moved"||file.State=="Planned")&&!exists) {file.State="Missing";file.Error="Brak pliku kwarantanny — sprawdź pierwotne miejsce. Nie założono udanego odtworzenia.";}} batches.Add(b);}catch{}
        return batches.OrderByDescending(b=>b.Utc).ToList();
    }
    public void Finish(CleanupBatch batch,bool purge) { int n=0;
        // Entries whose stored file is absent are left unchanged. Restoring never overwrites an
        // existing original and recreates its directory. Errors are kept per file, and success
        // clears them.
        foreach(var file in batch.Files.Where(f=>f.State=="Moved"||f.State=="Planned")){try{var source=Stored(batch,file);if(!File.Exists(source))continue;if(purge){File.Delete(source);file.State="Purged";}else{if(!Allowed(file.Original))throw new IOException("Niedozwolony cel odtworzenia.");if(File.Exists(file.Original))throw new IOException("Nowy plik już istnieje; nie nadpisano go.");Directory.CreateDirectory(Path.GetDirectoryName(file.Original)!);File.Move(source,file.Original);file.State="Restored";}file.Error="";}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){file.Error=ex.Message;} if(++n%100==0)Save(batch);}
        Save(batch);
    }
}
