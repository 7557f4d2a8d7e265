/*
 * Reads, checks and writes five values under the current user's Keyboard Response accessibility
 * key as JSON snapshots, going through an injected IUserRegistry (the parameterless constructor
 * uses NativeUserRegistry). Read records whether the key exists and the raw value for each name.
 * Validate accepts only the one profile that OptimizedState builds. Write replays a snapshot.
 * Equivalent compares two snapshots value by value. Each method that decodes a snapshot runs
 * ValidateSnapshot before using it.
 */
using System.Text.Json;
using Microsoft.Win32;
namespace OptiControl;public sealed class KeyboardResponseTarget:IChangeTarget{public const string Key=@"Control Panel\Accessibility\Keyboard Response";private readonly IUserRegistry registry;public KeyboardResponseTarget():this(new NativeUserRegistry()){}public KeyboardResponseTarget(IUserRegistry registry){this.registry=registry;}
public string Kind=>"keyboard-response";public string Target=>"current-user";public string Title=>"Klawiatura · eksperymentalny profil FilterKeys 150/15 ms (rejestr)";public bool RequiresAdmin=>false;public bool HasEnded=>false;public IEnumerable<(string Kind,string Target)> ConflictsWith=>new[]{("keyboard-access","current-user")};
public static IReadOnlyList<string> ValueNames{get;}=Array.AsReadOnly(new[]{"AutoRepeatDelay","AutoRepeatRate","Flags","BounceTime","DelayBeforeAcceptance"});
/// <summary>
/// All five values are REG_SZ strings, including Flags, so Validate can compare them as text.
/// </summary>
public static KeyboardResponseState OptimizedState()=>new(){KeyPresent=true,Values=new(StringComparer.Ordinal){["AutoRepeatDelay"]=RegistryState.String("150"),["AutoRepeatRate"]=RegistryState.String("15"),["Flags"]=RegistryState.String("27"),["BounceTime"]=RegistryState.String("0"),["DelayBeforeAcceptance"]=RegistryState.String("0")}};
/// <summary>
/// NumberStyles.None allows only digits, so "-1", " 15" or "1e3" fail to parse, and any result
/// above 20000 also throws. Flags is excluded because Validate checks it as the literal string
/// "27", not as a time.
/// </summary>
public static uint ParseMilliseconds(KeyboardResponseState state,string name){if(!ValueNames.Contains(name)||name=="Flags")throw new ArgumentException("Nieprawidłowa nazwa czasu powtarzania.");if(!state.Values.TryGetValue(name,out var value)||!value.Exists||value.Kind!=(int)RegistryValueKind.String||!uint.TryParse(Json.Decode<string>(value.Data),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var milliseconds)||milliseconds>20000)throw new ArgumentException($"Czas {name} musi być zapisaną jako REG_SZ liczbą 0–20000 ms.");return milliseconds;}
/// <summary>
/// The count check together with the per-name lookup means the dictionary holds exactly the five
/// names. A sixth, unknown name fails the count check.
/// </summary>
private static void ValidateSnapshot(KeyboardResponseState snapshot){if(snapshot.Values==null||snapshot.Values.Count!=ValueNames.Count||ValueNames.Any(name=>!snapshot.Values.ContainsKey(name)))throw new InvalidDataException("Niepełny zapis pięciu parametrów Keyboard Response.");
// A snapshot that says the key is absent may only hold values that do not exist.
foreach(var value in snapshot.Values.Values)RegistryHiveHelper.ValidateStructuralState(value);if(!snapshot.KeyPresent&&snapshot.Values.Values.Any(v=>v.Exists))throw new InvalidDataException("Wartości nie mogą istnieć bez klucza Keyboard Response.");}
public string Read()=>Json.Encode(new KeyboardResponseState{KeyPresent=registry.SubKeyExists(Key),Values=ValueNames.ToDictionary(name=>name,name=>registry.ReadRaw(Key,name),StringComparer.Ordinal)});
/// <summary>
/// Unlike Write, a new profile must have the key present and all five values as REG_SZ.
/// </summary>
public void Validate(string state){var snapshot=Json.Decode<KeyboardResponseState>(state);ValidateSnapshot(snapshot);if(!snapshot.KeyPresent)throw new ArgumentException("Nowy profil musi zawierać klucz Keyboard Response.");
foreach(var name in ValueNames){var value=snapshot.Values[name];if(!value.Exists||value.Kind!=(int)RegistryValueKind.String)throw new ArgumentException("Nowy profil wymaga wartości REG_SZ.");}
// Example: delay "150", rate "15", BounceTime "0", DelayBeforeAcceptance "0" and Flags "27" pass.
// "0150" parses to 150 and also passes, but Flags "027" fails because it is compared as a string.
var delay=ParseMilliseconds(snapshot,"AutoRepeatDelay");var rate=ParseMilliseconds(snapshot,"AutoRepeatRate");var bounce=ParseMilliseconds(snapshot,"BounceTime");var acceptance=ParseMilliseconds(snapshot,"DelayBeforeAcceptance");if(delay!=150||rate!=15||bounce!=0||acceptance!=0||Json.Decode<string>(snapshot.Values["Flags"].Data)!="27")throw new ArgumentException("Dozwolony eksperymentalny profil to 150/15 ms, Flags=27, BounceTime=0 i DelayBeforeAcceptance=0.");}
/// <summary>
/// The key is created before any value is written. The empty key is removed only after the writes,
/// when the snapshot recorded it as absent.
/// </summary>
public void Write(string state){var snapshot=Json.Decode<KeyboardResponseState>(state);ValidateSnapshot(snapshot);if(snapshot.KeyPresent)registry.EnsureSubKeyExists(Key);foreach(var name in ValueNames)registry.WriteRaw(Key,name,snapshot.Values[name]);if(!snapshot.KeyPresent)registry.TryDeleteEmptySubKey(Key);}
/// <summary>
/// KeyPresent is ignored here. Two missing values count as equal whatever their Kind or Data.
/// </summary>
public bool Equivalent(string first,string second){var a=Json.Decode<KeyboardResponseState>(first);var b=Json.Decode<KeyboardResponseState>(second);ValidateSnapshot(a);ValidateSnapshot(b);return ValueNames.All(name=>{var x=a.Values[name];var y=b.Values[name];return x.Exists==y.Exists&&(!x.Exists||(x.Kind==y.Kind&&x.Data==y.Data));});}}
