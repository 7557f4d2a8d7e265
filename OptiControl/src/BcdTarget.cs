/*
 * Reads and changes boolean boot-configuration elements of one boot entry by running bcdedit.exe
 * and parsing its text output. NativeBcdApi wraps the process calls. A read enumerates the entry
 * with /enum {id} /v and parses it; a write first reads the current value, exports a timestamped
 * backup, and runs /set or /deletevalue only when the value differs. BcdSettingTarget exposes one
 * whitelisted element as a change target whose state is a JSON-encoded BcdSettingState: an entry
 * GUID, a presence flag and a yes/no value. The entry GUID is resolved from {current} on first
 * need and then kept, so later reads and writes hit the same entry.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace OptiControl;

public sealed class NativeBcdApi : IBcdApi
{
    /// <summary>
    /// Takes the bcdedit argument list and returns the exit code with captured stdout and stderr;
    /// RunBcdEdit is its only caller, so injecting it replaces every bcdedit call.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, (int ExitCode, string Output, string Error)> runner;
    /// <summary>
    /// Supplies the export directory on demand; when null, Backup returns at once and writes
    /// proceed without any export.
    /// </summary>
    private readonly Func<string>? backupFolder;

    // Keep only the most recent N bcdedit exports so the backup
    // folder does not grow without bound.
    // The newest file is never removed because the list is ordered by
    // sortable name descending and Skip(KeptBackups) drops the tail only.
    public const int KeptBackups = 5;

    /// <summary>
    /// Default wiring runs bcdedit.exe from the system directory with 10000 as the timeout argument
    /// and stores exports in the protected Backups folder.
    /// </summary>
    public NativeBcdApi() : this(
        arguments => ProcessCommandRunner.Run(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), arguments, 10000),
        () => MachineRecordSeal.ProtectedFolder("Backups"))
    {
    }

    public NativeBcdApi(
        Func<IReadOnlyList<string>, (int ExitCode, string Output, string Error)> bcdRunner,
        Func<string>? backupFolder = null)
    {
        runner = bcdRunner;
        this.backupFolder = backupFolder;
    }

    /// <summary>
    /// Path of the most recent export made by this instance; stays null until a Backup call has
    /// succeeded.
    /// </summary>
    public string? LastBackup { get; private set; }

    /// <summary>
    /// Exports the whole BCD store before a change; a bcdedit failure, or an export that is missing
    /// or empty, throws, so the caller's following /set or /deletevalue does not run.
    /// </summary>
    private void Backup()
    {
        if (backupFolder == null)
        {
            return;
        }
        var folder = backupFolder();
        // Fixed-width digits down to milliseconds, in invariant culture, make ordinal name order
        // equal to time order, which the pruning below relies on.
        var file = Path.Combine(folder, "bcd-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".bak");
        RunBcdEdit("/export", file);
        if (!File.Exists(file) || new FileInfo(file).Length == 0)
        {
            throw new IOException("Nie powstała kopia BCD (" + file + "). Ustawienie rozruchu nie zostało zmienione.");
        }
        LastBackup = file;

        // Prune the oldest backups so the folder stays bounded.
        // Sortable name ordering (yyyyMMdd-HHmmss-fff) lets us avoid
        // timestamp parsing here — pick the tail by name descending.
        var dir = new DirectoryInfo(folder);
        // Only bcd-*.bak files are considered, sorted newest first. Everything after the first
        // five is deleted, so with seven exports the two oldest go.
        var stale = dir.GetFiles("bcd-*.bak")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .Skip(KeptBackups);
        foreach (var old in stale)
        {
            // Delete errors are swallowed so a locked or protected old export cannot fail a backup
            // that already succeeded; that file is simply retried on the next prune.
            try { old.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Parses bcdedit /enum {id} /v output to find the identifier GUID and a specific boolean/text entry.
    /// </summary>
    public static (Guid EntryId, BcdSettingState State) ParseBcdEnumOutput(string output, string elementName, Guid expectedEntryId = default)
    {
        // Empty output is treated as an error rather than as an absent element, since an unset
        // element still leaves the identifier line to parse.
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new IOException("Puste wyjście bcdedit.exe.");
        }

        var entryId = Guid.Empty;
        
        // 1. Extract identifier GUID
        var idMatch = Regex.Match(output, @"(?:identifier|identyfikator)\s+\{([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\}", RegexOptions.IgnoreCase);
        // The identifier label is matched in English or Polish, case-insensitively, and only a
        // braced hex GUID counts. Symbolic ids such as {current} never match, and in that case
        // expectedEntryId is the fallback.
        if (idMatch.Success)
        {
            entryId = Guid.Parse(idMatch.Groups[1].Value);
        }
        else if (expectedEntryId != Guid.Empty)
        {
            entryId = expectedEntryId;
        }
        else
        {
            throw new IOException("Nie znaleziono stabilnego identyfikatora GUID wpisu BCD w wyjściu bcdedit /enum /v.");
        }

        // When a GUID was expected, a different parsed identifier throws, so reading one entry
        // cannot return another entry's setting.
        if (expectedEntryId != Guid.Empty && entryId != expectedEntryId)
        {
            throw new IOException($"Niezgodność GUID wpisu BCD: oczekiwano {expectedEntryId}, odczytano {entryId}.");
        }

        // 2. Extract specific element
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(elementName, StringComparison.OrdinalIgnoreCase))
            {
                // The name must end the line or be followed by whitespace, so a longer element
                // that merely starts with the same letters is skipped; the first matching line
                // wins.
                if (trimmed.Length == elementName.Length || char.IsWhiteSpace(trimmed[elementName.Length]))
                {
                    var valueText = trimmed.Substring(elementName.Length).Trim();
                    if (valueText.Length == 0)
                    {
                        throw new IOException($"Pusta wartość elementu BCD {elementName}.");
                    }
                    // Normalizing here means a present element with a non-boolean value throws
                    // instead of returning raw text.
                    var normalized = NormalizeBcdBoolean(valueText, elementName);
                    return (entryId, new BcdSettingState
                    {
                        EntryId = entryId,
                        Present = true,
                        Value = normalized
                    });
                }
            }
        }

        // No matching line means the element is unset on that entry; this is reported as Present
        // false with an empty value, not as an error.
        return (entryId, new BcdSettingState
        {
            EntryId = entryId,
            Present = false,
            Value = ""
        });
    }

    /// <summary>
    /// Normalizes BCD boolean text variations to strictly 'yes' or 'no'.
    /// </summary>
    public static string NormalizeBcdBoolean(string rawValue, string elementName)
    {
        var raw = rawValue.Trim().ToLowerInvariant();
        // Trims and lowercases first, then accepts English, Polish and numeric spellings: ' Tak '
        // becomes 'yes' and '0' becomes 'no'. Anything else, including empty text, throws.
        return raw switch
        {
            "yes" or "tak" or "true" or "1" => "yes",
            "no" or "nie" or "false" or "0" => "no",
            _ => throw new IOException($"Nieznana wartość logiczna BCD dla {elementName}: '{rawValue}'")
        };
    }

    public Guid GetCurrentEntryId()
    {
        var output = RunBcdEdit("/enum", "{current}", "/v");
        // The element name only satisfies the parser; the state is discarded. With no expected id,
        // the /v output must contain a GUID identifier or this throws.
        var (entryId, _) = ParseBcdEnumOutput(output, "disabledynamictick");
        return entryId;
    }

    public BcdSettingState ReadEntry(Guid entryId, string elementName)
    {
        if (entryId == Guid.Empty)
        {
            throw new ArgumentException("Brak identyfikatora GUID wpisu BCD.");
        }
        // Format D gives the hyphenated GUID without braces, so the braces are added to form the
        // bcdedit identifier argument.
        var guidTag = "{" + entryId.ToString("D") + "}";
        var output = RunBcdEdit("/enum", guidTag, "/v");
        var (_, state) = ParseBcdEnumOutput(output, elementName, entryId);
        return state;
    }

    public void WriteEntry(Guid entryId, string elementName, BcdSettingState state)
    {
        if (entryId == Guid.Empty)
        {
            throw new ArgumentException("Brak identyfikatora GUID wpisu BCD.");
        }
        
        var guidTag = "{" + entryId.ToString("D") + "}";

        // Whitelist check for safety
        if (!BcdSettingTarget.Settings.Any(s => s.ElementName.Equals(elementName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Nieobsługiwany parametr BCD: " + elementName);
        }

        // Reading first makes writes idempotent: when the entry already matches, no backup and no
        // change happen. The read also checks that the GUID names that entry.
        var current = ReadEntry(entryId, elementName);

        // An absent target state means deleting the element; if it is already absent, nothing runs
        // and no backup is made.
        if (!state.Present)
        {
            // Remove setting (restore defaults)
            if (current.Present)
            {
                Backup();
                RunBcdEdit("/deletevalue", guidTag, elementName);
            }
            return;
        }

        // ReadEntry values are already normalized, so requesting 'true' over an existing 'yes'
        // counts as no change.
        var target = NormalizeBcdBoolean(state.Value, elementName);
        if (current.Present && current.Value == target)
        {
            return; // no change needed
        }

        Backup();
        RunBcdEdit("/set", guidTag, elementName, target);
    }

    /// <summary>
    /// A nonzero exit code throws with stderr as the message, or stdout when stderr is empty;
    /// output is returned only on success.
    /// </summary>
    private string RunBcdEdit(params string[] args)
    {
        var (exitCode, output, error) = runner(args);
        if (exitCode != 0)
        {
            throw new IOException("Błąd bcdedit.exe (kod " + exitCode + "): " + (error.Length > 0 ? error : output).Trim());
        }
        return output;
    }
}

/// <summary>
/// One supported element: the bcdedit element name, used for whitelisting and in commands, plus
/// display title and description.
/// </summary>
public sealed record BcdSettingSpec(
    string ElementName,
    string Title,
    string Description);

public sealed class BcdSettingTarget : IChangeTarget
{
    public BcdSettingSpec Spec => spec;
    private readonly BcdSettingSpec spec;
    private readonly IBcdApi api;
    /// <summary>
    /// Entry GUID once known, set by the bound constructor form, by ResolveEntryId or by Write;
    /// once set it is reused and shown in Target.
    /// </summary>
    private Guid? boundEntryId;

    public BcdSettingTarget(string targetOrElement) : this(targetOrElement, new NativeBcdApi()) { }

    public BcdSettingTarget(string targetOrElement, IBcdApi bcdApi)
    {
        api = bcdApi;
        var elementName = targetOrElement;

        // Support bound target formatting: "{GUID}:ElementName"
        var colonIndex = targetOrElement.IndexOf(':');
        // A colon past position zero means the bound form {GUID}:element. Braces are stripped
        // before parsing, and an unparsable or empty GUID throws instead of falling back to the
        // current entry.
        if (colonIndex > 0)
        {
            var guidText = targetOrElement.Substring(0, colonIndex).Trim(new[] { '{', '}' });
            if (Guid.TryParse(guidText, out var guid) && guid != Guid.Empty)
            {
                boundEntryId = guid;
                elementName = targetOrElement.Substring(colonIndex + 1);
            }
            else
            {
                throw new ArgumentException("Nieprawidłowy GUID wpisu BCD w identyfikatorze celu: " + targetOrElement);
            }
        }

        // The element must be one of Settings, matched case-insensitively; the stored spec keeps
        // the listed spelling, which Target and commands use.
        spec = Settings.FirstOrDefault(s => s.ElementName.Equals(elementName, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException("Nieobsługiwany parametr BCD: " + elementName);
    }

    /// <summary>
    /// Element whitelist; NativeBcdApi.WriteEntry checks against this same list, so only listed
    /// elements can be written.
    /// </summary>
    public static readonly IReadOnlyList<BcdSettingSpec> Settings = new[]
    {
        new BcdSettingSpec("disabledynamictick",
            "BCD: disabledynamictick (wyłączenie dynamicznego wygaszania tyknięć zegara)",
            "Odpowiada za bcdedit /set {<GUID>} disabledynamictick yes. Uwaga: to globalny parametr rozruchowy BCD (wymaga restartu), a NIE sesyjny Timer 0.5 ms (NtSetTimerResolution). Operacja przypisywana jest do stabilnego GUID wpisu rozruchowego, a cofnięcie wywołuje bcdedit /deletevalue {<GUID>} disabledynamictick."),
        new BcdSettingSpec("useplatformtick",
            "BCD: useplatformtick (wymuszenie zegara platformy RTC/HPET zamiast TSC)",
            "Odpowiada za bcdedit /set {<GUID>} useplatformtick yes. Ostrzeżenie: na nowoczesnych procesorach Intel/AMD wymuszenie useplatformtick może obniżyć wydajność i zwiększyć opóźnienia odczytu czasu względem natywnego TSC! Zalecany stan: brak wpisu (domyślny TSC).")
    };

    /// <summary>
    /// Queries {current} only while unbound and caches the result, so AbsentState, ValueState and
    /// Read refer to the same entry as any later Write.
    /// </summary>
    private Guid ResolveEntryId()
    {
        if (boundEntryId.HasValue)
        {
            return boundEntryId.Value;
        }
        var guid = api.GetCurrentEntryId();
        boundEntryId = guid;
        return guid;
    }

    public string Kind => "bcd-setting";
    
    /// <summary>
    /// Once bound, the GUID is included in a form the constructor parses back, so a recreated
    /// target aims at the same entry.
    /// </summary>
    public string Target => boundEntryId.HasValue 
        ? $"{boundEntryId.Value:D}:{spec.ElementName}"
        : spec.ElementName;

    public string Title => spec.Title;
    public bool RequiresAdmin => true;
    public bool HasEnded => false;

    /// <summary>
    /// Resolving the entry here may run bcdedit, so even building an unset state can throw on a
    /// bcdedit failure.
    /// </summary>
    public string AbsentState() => Json.Encode(new BcdSettingState
    {
        EntryId = ResolveEntryId(),
        Present = false,
        Value = string.Empty
    });

    /// <summary>
    /// Throws for anything NormalizeBcdBoolean rejects, so a built state always holds 'yes' or
    /// 'no'.
    /// </summary>
    public string ValueState(string yesOrNo) => Json.Encode(new BcdSettingState
    {
        EntryId = ResolveEntryId(),
        Present = true,
        Value = NativeBcdApi.NormalizeBcdBoolean(yesOrNo, spec.ElementName)
    });

    public string Read()
    {
        var guid = ResolveEntryId();
        var state = api.ReadEntry(guid, spec.ElementName);
        // The resolved GUID replaces whatever the API put in the state, so the encoded state names
        // the entry that was read.
        state.EntryId = guid;
        if (state.Present)
        {
            state.Value = NativeBcdApi.NormalizeBcdBoolean(state.Value, spec.ElementName);
        }
        return Json.Encode(state);
    }

    public void Validate(string state)
    {
        var parsed = Json.Decode<BcdSettingState>(state);
        if (parsed.Present)
        {
            _ = NativeBcdApi.NormalizeBcdBoolean(parsed.Value, spec.ElementName);
        }
        // A state with an empty EntryId passes this check, as does any GUID while the target is
        // still unbound.
        if (parsed.EntryId != Guid.Empty && boundEntryId.HasValue && parsed.EntryId != boundEntryId.Value)
        {
            throw new ArgumentException("Niezgodność identyfikatora GUID wpisu BCD.");
        }
    }

    public void Write(string state)
    {
        Validate(state);
        var parsed = Json.Decode<BcdSettingState>(state);
        // A state's own GUID takes precedence and then rebinds the target, so restoring a saved
        // state aims at the entry it was captured from.
        var guid = parsed.EntryId != Guid.Empty ? parsed.EntryId : ResolveEntryId();
        
        boundEntryId = guid;
        
        if (parsed.Present)
        {
            parsed.Value = NativeBcdApi.NormalizeBcdBoolean(parsed.Value, spec.ElementName);
        }
        api.WriteEntry(guid, spec.ElementName, parsed);
    }

    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<BcdSettingState>(a);
        var y = Json.Decode<BcdSettingState>(b);

        // GUIDs make states unequal only when both are set; an empty GUID on either side matches
        // any entry.
        if (x.EntryId != Guid.Empty && y.EntryId != Guid.Empty && x.EntryId != y.EntryId)
        {
            return false;
        }

        if (x.Present != y.Present)
        {
            return false;
        }
        // Two absent states are equivalent regardless of their Value text.
        if (!x.Present)
        {
            return true;
        }
        // Both sides are normalized, so 'true' and 'yes' match; a non-boolean value on either side
        // throws rather than returning false.
        return string.Equals(
            NativeBcdApi.NormalizeBcdBoolean(x.Value, spec.ElementName),
            NativeBcdApi.NormalizeBcdBoolean(y.Value, spec.ElementName),
            StringComparison.OrdinalIgnoreCase);
    }
}
