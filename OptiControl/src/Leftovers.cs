/*
 * Finds per-user application data folders that uninstalled programs may have left behind, and
 * moves their files into a quarantine. KnownAppDataRoots resolves the Local, LocalLow and Roaming
 * profile roots. LeftoverScanner.ReadAsync lists each root's direct subfolders and tags each one
 * with protection text and the names of matching installed apps. PreviewAsync walks one folder
 * within fixed limits and builds a LeftoverPreview whose CanQuarantine gate must hold.
 * QuarantineAsync then re-reads the catalog and repeats the preview, and refuses unless the file
 * list is unchanged, before handing the files to CleanupService. Finish passes a batch back to
 * CleanupService, restricting restore targets to top-level profile folders.
 */
using System.Runtime.InteropServices;
namespace OptiControl;
/// <summary>
/// CanQuarantine needs all of these: an inspectable folder, no matched apps, a complete walk and at
/// least one file. It also needs either no file from the recent window or the caller's
/// IncludeRecent opt-in.
/// </summary>
public sealed record LeftoverPreview(LeftoverFolder Folder,DateTimeOffset AtUtc,IReadOnlyList<LeftoverFile> Files,bool Complete,bool AllOld,string Note,bool IncludeRecent=false){public long Bytes=>Files.Sum(f=>f.Bytes);public bool CanQuarantine=>Folder.CanInspect&&Folder.Matches.Length==0&&Complete&&(AllOld||IncludeRecent)&&Files.Count>0;}
internal static class KnownAppDataRoots
{
 [DllImport("ole32.dll")]
 private static extern int CoInitializeEx(nint reserved,uint flags);
 [DllImport("ole32.dll")]
 private static extern void CoUninitialize();
 [DllImport("shell32.dll",ExactSpelling=true)]
 private static extern int SHGetKnownFolderPath(in Guid id,uint flags,nint token,out nint path);
 /// <summary>
 /// Returns one entry per known folder in a fixed order. A failure never stops the list; it yields
 /// an entry with an empty path and a bounded error message instead.
 /// </summary>
 internal static IReadOnlyList<LeftoverRoot> Read()
 {var r=new List<LeftoverRoot>();int init=CoInitializeEx(IntPtr.Zero,2U);try
 {
  (string Name,string Id)[] ids={("Local","F1B32785-6FBA-4FCF-9D55-7B8E7F157091"),("LocalLow","A520A1A4-1780-4FF6-BD18-167343C5AF16"),("Roaming","3EB685DB-65F9-4CF6-A03A-E3EF65729F3D")};
  // The shell allocates the path buffer, and the finally block frees it with FreeCoTaskMem even
  // when parsing or validation throws.
  foreach(var id in ids)
  {nint p=IntPtr.Zero;try
   {
    // A COM init failure is raised here, inside the per-folder try, so each folder records it as
    // its own error. One specific failure code is tolerated and the lookup goes on. A returned
    // path that is not fully qualified is rejected rather than resolved against the current
    // directory.
    if(init<0&&init!=unchecked((int)0x80010106U))Marshal.ThrowExceptionForHR(init);var g=Guid.Parse(id.Id);Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(g,0x4000U,IntPtr.Zero,out p));string value=Marshal.PtrToStringUni(p)??"";if(!Path.IsPathFullyQualified(value))throw new IOException("Nie odczytano ścieżki profilu.");r.Add(new(id.Name,Path.GetFullPath(value),""));
   }catch(Exception ex){r.Add(new(id.Name,"",CrashDiagnostics.Bound(ex.Message,500)));}finally{if(p!=IntPtr.Zero)Marshal.FreeCoTaskMem(p);}
  }
 }finally{if(init>=0)CoUninitialize();}
 return r.AsReadOnly();
 }
}
public sealed class LeftoverScanner
{
 /// <summary>
 /// FolderLimit caps the subfolders listed per root in ReadAsync. FileLimit, DirectoryLimit and
 /// DepthLimit cap one preview walk. MinimumAgeDays is the age below which a file counts as recent.
 /// </summary>
 public const int FolderLimit=2000,FileLimit=20000,DirectoryLimit=5000,DepthLimit=64,MinimumAgeDays=30;
 /// <summary>
 /// Direct subfolders with these names, compared case-insensitively, get a protection reason, so
 /// Preview rejects them.
 /// </summary>
 private static readonly HashSet<string> protectedNames=new(new[]{"Microsoft","Packages","Windows","Temp","D3DSCache","NVIDIA","NVIDIA Corporation","AMD","ATI","ConnectedDevicesPlatform","Comms","Credentials","Crypto","Protect","Vault","TileDataLayer","VirtualStore","Programs","Apps","OneDrive","Google","Mozilla","BraveSoftware","Opera Software"},StringComparer.OrdinalIgnoreCase);
 private readonly string data;private readonly AppUninstallCatalog catalog;private readonly TimeProvider clock;private readonly Func<IReadOnlyList<LeftoverRoot>> roots;private readonly Func<string,FileAttributes> attributes;
 public LeftoverScanner(string directory):this(directory,KnownAppDataRoots.Read,new AppUninstallCatalog(null,null),TimeProvider.System,File.GetAttributes){}
 /// <summary>
 /// The data directory is made a full path once, so later comparisons against candidate folders use
 /// full paths. A null attribute reader falls back to File.GetAttributes.
 /// </summary>
 internal LeftoverScanner(string directory,Func<IReadOnlyList<LeftoverRoot>> roots,AppUninstallCatalog catalog,TimeProvider clock,Func<string,FileAttributes>? attributes=null){data=Path.GetFullPath(directory);this.roots=roots;this.catalog=catalog;this.clock=clock;this.attributes=attributes??File.GetAttributes;}
 private string Store=>Path.Combine(data,"Leftovers");public string QuarantineDirectory=>Path.Combine(Store,"Cleanup");
 /// <summary>
 /// Checks the reparse-point bit through the injected attribute reader before the shared
 /// CleanupService check.
 /// </summary>
 private bool Ordinary(string path)=>(attributes(path)&FileAttributes.ReparsePoint)==0&&CleanupService.Ordinary(path);
 /// <summary>
 /// Accepts only a folder whose parent equals an error-free, non-UNC root, so nested folders or the
 /// roots themselves throw. The roots are re-read on every call.
 /// </summary>
 private LeftoverRoot Resolve(string path){string full=Path.GetFullPath(path);return roots().FirstOrDefault(r=>r.Error.Length==0&&r.Path.Length>0&&!r.Path.StartsWith(@"\\",StringComparison.Ordinal)&&string.Equals(Path.GetDirectoryName(full),Path.TrimEndingDirectorySeparator(Path.GetFullPath(r.Path)),StringComparison.OrdinalIgnoreCase))??throw new IOException("Wybierz bezpośredni folder w Local, LocalLow lub Roaming bieżącego konta.");}
 /// <summary>
 /// Returns an empty string when the folder is allowed, otherwise the reason. Overlap with the
 /// app's data directory or its base directory, in either direction, is blocked.
 /// </summary>
 private string Protection(string folder){if(protectedNames.Contains(Path.GetFileName(folder)))return "Współdzielony lub chroniony folder. Użyj właściwego modułu Windows/cache.";if(string.Equals(folder,data,StringComparison.OrdinalIgnoreCase)||CleanupService.Under(data,folder)||CleanupService.Under(folder,data)||string.Equals(folder,Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),StringComparison.OrdinalIgnoreCase)||CleanupService.Under(AppContext.BaseDirectory,folder)||CleanupService.Under(folder,AppContext.BaseDirectory))return "Folder zawiera OptiControl lub jego dane.";return "";}
 /// <summary>
 /// Keeps only letters and digits, lowercased: "Foo-Bar 2" becomes "foobar2".
 /// </summary>
 private static string Normalize(string text)=>new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
 /// <summary>
 /// An app matches when its normalized name or publisher and the folder name both have at least
 /// four characters and one is a prefix of the other. For example, folder "Acme Tools" becomes
 /// "acmetools" and matches app "Acme". It also matches when its fully qualified location and the
 /// folder contain each other or are equal. A path error falls back to the text result. Up to five
 /// distinct names are joined; an empty string means no match.
 /// </summary>
 internal static string Match(string folder,IReadOnlyList<InstalledApp> apps)
 {string name=Normalize(Path.GetFileName(folder));return string.Join(", ",apps.Where(app=>{bool text=new[]{app.Name,app.Publisher}.Select(Normalize).Any(n=>n.Length>=4&&name.Length>=4&&(n==name||n.StartsWith(name,StringComparison.Ordinal)||name.StartsWith(n,StringComparison.Ordinal)));try{return text||Path.IsPathFullyQualified(app.Registration.Location)&&(CleanupService.Under(folder,app.Registration.Location)||CleanupService.Under(app.Registration.Location,folder)||Path.GetFullPath(folder).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.Registration.Location)),StringComparison.OrdinalIgnoreCase));}catch{return text;}}).Select(a=>a.Name).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));}
 public async Task<LeftoverReport> ReadAsync(CancellationToken token=default)
 {
  // The catalog is read before the scan, so every folder is matched against the same app list.
  token.ThrowIfCancellationRequested();var catalogReadTask=catalog.ReadAsync(token);AppCatalogReport apps=await catalogReadTask.ConfigureAwait(false);
  LeftoverReport report=await Task.Run(()=>
  {
   var at=clock.GetUtcNow();var sources=new List<LeftoverRootRead>();var found=new List<LeftoverFolder>();
   foreach(var r in roots())
   {
    token.ThrowIfCancellationRequested();int count=0,bad=0;bool limited=false;string reason="";
    // Roots that failed to resolve are reported as unavailable without touching the disk.
    if(r.Error.Length>0){sources.Add(new(r.Area,r.Path,AppReadState.Unavailable,0,r.Error,false));continue;}
    // A missing root is reported as Missing. Cancellation is rethrown only when this token
    // requested it. Any other failure keeps the count already reached and marks the root Partial
    // if some folders were listed.
    try{
     if(r.Path.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("Profil sieciowy nie jest skanowany ani przenoszony przez ten moduł.");
     if(!Ordinary(r.Path))throw new IOException("Folder profilu jest dowiązaniem lub leży pod dowiązaniem.");
     // Stops after FolderLimit subfolders per root and marks the read as limited. A reparse-point
     // folder is still listed, but its note replaces any protection text. One failing folder only
     // raises the error count, and the last message is kept.
     foreach(string source in Directory.EnumerateDirectories(r.Path)){token.ThrowIfCancellationRequested();if(count>=FolderLimit){limited=true;break;}count++;try{string full=Path.GetFullPath(source);string pos=Protection(full);if(!Ordinary(full))pos="Dowiązanie lub punkt ponownej analizy — bez odczytu zawartości.";found.Add(new(r.Area,full,Path.GetFileName(full),Match(full,apps.Apps),pos));}catch(Exception ex){bad++;reason=CrashDiagnostics.Bound(ex.Message,500);}}
     sources.Add(new(r.Area,r.Path,bad>0||limited?AppReadState.Partial:AppReadState.Read,count,$"Błędy folderów: {bad}."+(reason.Length>0?" "+reason:""),limited));
    }catch(DirectoryNotFoundException){sources.Add(new(r.Area,r.Path,AppReadState.Missing,0,"Katalog nie istnieje.",false));}
    catch(FileNotFoundException){sources.Add(new(r.Area,r.Path,AppReadState.Missing,0,"Katalog nie istnieje.",false));}
    catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
    catch(Exception ex){sources.Add(new(r.Area,r.Path,count>0?AppReadState.Partial:AppReadState.Unavailable,count,CrashDiagnostics.Bound(ex.Message,500),limited));}
   }
   token.ThrowIfCancellationRequested();
   // Catalog sources become text lines. Folders are de-duplicated by path, case-insensitively, and
   // sorted by area and then by name.
   return(new LeftoverReport(at,sources.AsReadOnly(),Array.AsReadOnly(apps.Sources.Select(s=>s.Hive+" "+s.View+": "+AppUninstallCatalog.StateText(s.State)+(s.Note.Length>0?" · "+s.Note:"")).ToArray()),Array.AsReadOnly(found.DistinctBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).OrderBy(f=>f.Area,StringComparer.Ordinal).ThenBy(f=>f.Name,StringComparer.CurrentCultureIgnoreCase).ToArray())));
  },token).ConfigureAwait(false);
  return report;
 }
 public Task<LeftoverPreview> PreviewAsync(LeftoverFolder folder,CancellationToken token=default)=>PreviewAsync(folder,false,token);
 /// <summary>
 /// The walk runs on the thread pool. includeRecent changes only the note and the CanQuarantine
 /// result, not what is scanned.
 /// </summary>
 public Task<LeftoverPreview> PreviewAsync(LeftoverFolder folder,bool includeRecent,CancellationToken token=default)=>Task.Run(()=>Preview(folder,includeRecent,token),token);
 private LeftoverPreview Preview(LeftoverFolder folder,bool includeRecent,CancellationToken token)
 {
  // Re-checks the caller's folder: it must still be a direct child of a root in the same area and
  // have no protection reason, otherwise this throws.
  token.ThrowIfCancellationRequested();var root=Resolve(folder.Path);var pos=Protection(folder.Path);if(root.Area!=folder.Area||pos.Length>0)throw new IOException(pos.Length>0?pos:"Zmieniła się tożsamość folderu.");
  // Partial keeps only the latest reason, overwriting earlier ones, and clears complete.
  var at=clock.GetUtcNow();var files=new List<LeftoverFile>();var stack=new Stack<(string Path,int Depth)>();stack.Push((folder.Path,0));bool complete=true,allOld=true;int dirs=0;string note="";void Partial(string value){complete=false;note=value;}
  while(stack.Count>0)
  {token.ThrowIfCancellationRequested();var item=stack.Pop();if(++dirs>DirectoryLimit||item.Depth>DepthLimit){Partial("Osiągnięto limit liczby lub głębokości folderów.");break;}
   try
   {
    if(!Ordinary(item.Path)){Partial("Pominięto dowiązanie. Podgląd jest niepełny.");continue;}
    // A file written within MinimumAgeDays of the scan time clears allOld. With 30 days, a file
    // changed 10 days before the scan is recent, and one changed 31 days before is not.
    foreach(string source in Directory.EnumerateFiles(item.Path)){token.ThrowIfCancellationRequested();if(files.Count>=FileLimit){Partial($"Osiągnięto limit {FileLimit} plików.");break;}if(!Ordinary(source)){Partial("Pominięto dowiązanie pliku.");continue;}FileInfo info=new FileInfo(source);long bytes=info.Length,ticks=info.LastWriteTimeUtc.Ticks;bool recent=ticks>=at.UtcDateTime.AddDays(-MinimumAgeDays).Ticks;if(recent)allOld=false;files.Add(new(info.FullName,bytes,ticks));}
    // Once the file cap is hit, the rest of the stack is abandoned instead of listing more
    // directories.
    if(files.Count>=FileLimit&&!complete)break;
    // Children are pushed only while pending plus visited directories stay below DirectoryLimit.
    foreach(string child in Directory.EnumerateDirectories(item.Path)){token.ThrowIfCancellationRequested();if(stack.Count+dirs>=DirectoryLimit){Partial($"Osiągnięto limit {DirectoryLimit} folderów.");break;}stack.Push((child,item.Depth+1));}
   }
   catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
   catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){Partial(CrashDiagnostics.Bound(ex.Message,600));}
  }
  // An empty, complete walk explains that empty folders stay. Recent files add a warning after any
  // partial note. Only a complete walk with no recent files replaces the note with a neutral
  // summary.
  if(files.Count==0)note=complete?"Brak plików. Pustych folderów nie usuwamy automatycznie.":note;else if(!allOld)note=(note.Length>0?note+" ":"")+"Co najmniej jeden plik zmieniono w ostatnich 30 dniach. "+(includeRecent?"Wybrano tryb zaawansowany; dane mogą być nadal używane.":"Kwarantanna całego podglądu jest zablokowana.");else if(complete)note="Pełny podgląd metadanych. Wiek plików nie dowodzi, że dane są nieużywane.";
  token.ThrowIfCancellationRequested();
  // Files are sorted by path, so a later preview of unchanged content gives the same order for
  // comparison.
  return new LeftoverPreview(folder with{Protection=pos},at,Array.AsReadOnly(files.OrderBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).ToArray()),complete,allOld,note,includeRecent);
 }
 public async Task<CleanupBatch> QuarantineAsync(LeftoverPreview approved,CancellationToken token=default)
 {
  if(!approved.CanQuarantine)throw new IOException("Nie można przenieść niepełnego, chronionego, powiązanego lub niedawno zmienianego podglądu.");
  // The catalog is re-read because an app registered since the preview would now match the folder.
  AppCatalogReport rescan=await catalog.ReadAsync(token).ConfigureAwait(false);if(Match(approved.Folder.Path,rescan.Apps).Length>0)throw new IOException("Folder ma teraz możliwe powiązanie z zarejestrowanym programem. Wykonaj nowy skan.");
  // A fresh preview with the same opt-in must also pass and list equal files in the same order;
  // any difference aborts.
  LeftoverPreview fresh=await PreviewAsync(approved.Folder,approved.IncludeRecent,token).ConfigureAwait(false);if(!fresh.CanQuarantine||!approved.Files.SequenceEqual(fresh.Files))throw new IOException("Zawartość lub stan folderu zmieniły się. Wykonaj nowy podgląd.");
  // CleanupService is given only this folder, keyed by its name, and ValidatePreview runs on the
  // fresh list before Move.
  var batch=await Task.Run(()=>{token.ThrowIfCancellationRequested();var cleanup=new CleanupService(Store,new Dictionary<string,string>{[fresh.Folder.Name]=fresh.Folder.Path});var files=fresh.Files.Select(f=>new CleanupFile{Original=f.Path,Bytes=f.Bytes,LastWriteTicks=f.LastWriteTicks}).ToList();cleanup.ValidatePreview(files);return cleanup.Move(files,null);},token).ConfigureAwait(false);
  return batch;
 }
 /// <summary>
 /// History needs no allowed folders, so it passes an empty map.
 /// </summary>
 public List<CleanupBatch> History()=>new CleanupService(Store,new Dictionary<string,string>()).History();
 /// <summary>
 /// For restore, each file's top-level folder under a local root becomes an allowed target. For
 /// example, an original at Roaming\Acme\cfg\a.ini allows Roaming\Acme. A file outside every local
 /// root, or a protected target, throws before CleanupService.Finish is called. Purge passes an
 /// empty map.
 /// </summary>
 public void Finish(CleanupBatch batch,bool purge=false){var allowed=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var roots=this.roots();if(!purge){foreach(var f in batch.Files){string full=Path.GetFullPath(f.Original);var root=roots.FirstOrDefault(r=>r.Error.Length==0&&r.Path.Length>0&&CleanupService.Under(full,r.Path));if(root is null||root.Path.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("Odtwarzanie poza lokalnymi katalogami bieżącego profilu jest zablokowane.");string first=Path.GetRelativePath(root.Path,full).Split(Path.DirectorySeparatorChar)[0];string target=Path.Combine(root.Path,first);if(!CleanupService.Under(full,target)||Protection(target).Length>0)throw new IOException("Niedozwolony folder odtworzenia.");allowed[target]=target;}}new CleanupService(Store,allowed).Finish(batch,purge);}
}
