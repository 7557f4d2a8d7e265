/*
 * Holds the UI language, saves it to language.json and translates Polish source strings to English
 * on demand. Initialize reads the saved choice. SetLanguage writes it, clears the cache and raises
 * LanguageChanged. Translate caches what TranslateCore produces. Apply walks a control tree and
 * remembers each control's original texts in a weak table, so they can be re-translated or
 * restored on every switch. It also hooks events so later children and later text changes follow
 * the language.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OptiControl;

// Polish is the source language; English is produced from UiTranslations.En,
// with placeholder templates, uppercase variants, line/segment splitting and
// long-phrase substitution as fallbacks.
internal static class UiText
{
    public const string Polish = "pl";
    public const string English = "en";
    private const string FileName = "language.json";
    /// <summary>
    /// Matches one brace group with no nested braces, such as "{0}" or "{name}".
    /// </summary>
    private const string PlaceholderPattern = @"\{[^{}]*\}";

    /// <summary>
    /// Entries live only as long as their control, so the table keeps no disposed control
    /// reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Originals> originals = new();
    /// <summary>
    /// Keyed by source text, compared ordinally; every access locks on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, string> cache = new(StringComparer.Ordinal);

    /// <summary>
    /// These three tables are built lazily by EnsureTables; a non-null templates marks them as
    /// built.
    /// </summary>
    private static List<(Regex Pattern, string Replacement, int Groups)>? templates;
    private static List<KeyValuePair<string, string>>? phrases;
    private static Dictionary<string, string>? upper;

    public static string Language { get; private set; } = Polish;

    public static bool IsEnglish => Language == English;

    public static event Action? LanguageChanged;

    public static bool IsSupported(string? code) => code == Polish || code == English;

    /// <summary>
    /// A missing file, an unsupported or null code, or any of the caught errors leaves Polish. A
    /// missing "Language" property raises KeyNotFoundException and a non-string value raises
    /// InvalidOperationException, and both are caught.
    /// </summary>
    public static void Initialize(string dataDirectory)
    {
        Language = Polish;
        try
        {
            string path = Path.Combine(dataDirectory, FileName);
            if (!File.Exists(path)) return;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            string? code = document.RootElement.GetProperty("Language").GetString();
            if (IsSupported(code)) Language = code!;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                      or InvalidOperationException or KeyNotFoundException)
        {
            Language = Polish;
        }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so the file is replaced in one
    /// step. The file is written even when the language is unchanged, but the cache clear and the
    /// event happen only on a real change.
    /// </summary>
    public static void SetLanguage(string code, string dataDirectory)
    {
        if (!IsSupported(code)) throw new ArgumentException("Unsupported language code: " + code);
        Directory.CreateDirectory(dataDirectory);
        string path = Path.Combine(dataDirectory, FileName);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new { Language = code }), new UTF8Encoding(false));
        File.Move(temporary, path, true);
        if (Language == code) return;
        Language = code;
        lock (cache) cache.Clear();
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Null, empty, or Polish mode returns the input untouched. TranslateCore and EnsureTables run
    /// under the cache lock, one thread at a time.
    /// </summary>
    public static string Translate(string text)
    {
        if (!IsEnglish || string.IsNullOrEmpty(text)) return text;
        lock (cache)
        {
            if (cache.TryGetValue(text, out string? cached)) return cached;
            string translated = TranslateCore(text);
            // Once the cache holds more than 20000 entries it is emptied completely before the new
            // entry is added.
            if (cache.Count > 20000) cache.Clear();
            cache[text] = translated;
            return translated;
        }
    }

    private static string TranslateCore(string text)
    {
        if (UiTranslations.En.TryGetValue(text, out string? exact)) return exact;

        string trimmed = text.Trim();
        // Whitespace-only text stays as it is.
        if (trimmed.Length == 0) return text;

        EnsureTables();
        // Matches text that has at least one letter, has no surrounding whitespace and is all
        // caps. For example, if the table holds "Abc" → "Xyz", then "ABC" becomes "XYZ".
        if (trimmed == text && text.Any(char.IsLetter) && text == text.ToUpperInvariant()
            && upper!.TryGetValue(text, out string? upperCase))
            return upperCase;

        // Surrounding whitespace is kept: "  Abc\n" translates "Abc" and puts back the same spaces
        // and newline.
        if (trimmed.Length != text.Length)
        {
            int start = text.IndexOf(trimmed, StringComparison.Ordinal);
            return text.Substring(0, start) + TranslateCore(trimmed) + text.Substring(start + trimmed.Length);
        }

        // Status markers are kept verbatim and only the text after them is translated.
        foreach (string prefix in new[] { "✔ ", "⚠ ", "⏳ ", "● ", "• " })
        {
            if (text.StartsWith(prefix, StringComparison.Ordinal))
                return prefix + TranslateCore(text.Substring(prefix.Length));
        }

        // Templates are tried longest-pattern first, and the first match wins. Each captured value
        // is translated recursively and inserted into the replacement's placeholders in capture
        // order, whatever names are inside the braces.
        foreach (var (pattern, replacement, groups) in templates!)
        {
            Match match = pattern.Match(text);
            if (!match.Success || match.Groups.Count - 1 != groups) continue;
            int group = 1;
            return Regex.Replace(replacement, PlaceholderPattern, _ => TranslateCore(match.Groups[group++].Value));
        }

        // Each line is translated separately, and a trailing '\r' is kept so CRLF text survives.
        if (text.Contains('\n'))
        {
            string[] lines = text.Split('\n');
            return string.Join("\n", lines.Select(line => line.EndsWith('\r')
                ? TranslateCore(line.Substring(0, line.Length - 1)) + "\r"
                : TranslateCore(line)));
        }

        // Separators are tried in this order. The first one whose split changes at least one part
        // is used; otherwise the next separator is tried.
        foreach (string separator in new[] { " · ", " — ", "; ", ". " })
        {
            if (!text.Contains(separator, StringComparison.Ordinal)) continue;
            string[] parts = text.Split(separator);
            string[] translatedParts = parts.Select(TranslateCore).ToArray();
            if (!translatedParts.SequenceEqual(parts)) return string.Join(separator, translatedParts);
        }

        // Last resort: replaces known long phrases inside the text, longest first, so a long
        // phrase is not broken up by a shorter one it contains.
        string result = text;
        foreach (var phrase in phrases!)
        {
            if (result.Contains(phrase.Key, StringComparison.Ordinal))
                result = result.Replace(phrase.Key, phrase.Value, StringComparison.Ordinal);
        }
        return result;
    }

    /// <summary>
    /// Called only from TranslateCore under the cache lock, so the tables are built once.
    /// </summary>
    private static void EnsureTables()
    {
        if (templates != null) return;

        var built = new List<(Regex Pattern, string Replacement, int Groups)>();
        foreach (var entry in UiTranslations.En)
        {
            // Only keys with placeholders become templates, and the key and value must have the
            // same number of them.
            if (!entry.Key.Contains('{')) continue;
            MatchCollection placeholders = Regex.Matches(entry.Key, PlaceholderPattern);
            if (placeholders.Count == 0 || Regex.Matches(entry.Value, PlaceholderPattern).Count != placeholders.Count)
                continue;
            var pattern = new StringBuilder("^");
            int position = 0;
            foreach (Match placeholder in placeholders)
            {
                // Literal parts are escaped and each placeholder becomes a lazy group. For
                // example, "Found {0} games" becomes ^Found (.*?) games$ with the spaces escaped.
                pattern.Append(Regex.Escape(entry.Key.Substring(position, placeholder.Index - position))).Append("(.*?)");
                position = placeholder.Index + placeholder.Length;
            }
            pattern.Append(Regex.Escape(entry.Key.Substring(position))).Append('$');
            // At least 4 literal characters are required. A key like "{0}: {1}" has only 2 and
            // would match almost anything, so it is skipped.
            if (entry.Key.Length - placeholders.Sum(m => m.Length) >= 4)
                built.Add((new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                           entry.Value, placeholders.Count));
        }

        // Upper-cased copies of plain entries. TryAdd keeps the first entry when two keys
        // upper-case to the same text.
        upper = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in UiTranslations.En)
        {
            if (!entry.Key.Contains('{'))
                upper.TryAdd(entry.Key.ToUpperInvariant(), entry.Value.ToUpperInvariant());
        }

        templates = built.OrderByDescending(t => t.Pattern.ToString().Length).ToList();
        // Only keys of 14 or more characters, without placeholders and with a translation that
        // differs from the key.
        phrases = UiTranslations.En
            .Where(p => p.Key.Length >= 14 && !p.Key.Contains('{') && p.Key != p.Value)
            .OrderByDescending(p => p.Key.Length)
            .ToList();
    }

    /// <summary>
    /// Text in these controls is user input, so it is never translated or recorded.
    /// </summary>
    private static bool IsInputControl(Control control) => control is TextBoxBase or NumericUpDown;

    /// <summary>
    /// Depth-first over the control and all its current descendants.
    /// </summary>
    public static void Apply(Control root)
    {
        ApplyOne(root);
        foreach (Control child in root.Controls) Apply(child);
    }

    private static void ApplyOne(Control control)
    {
        // GetOrCreateValue returns the same state on every Apply, and Hooked makes the event
        // subscriptions happen once per control.
        Originals state = originals.GetOrCreateValue(control);
        if (!state.Hooked)
        {
            state.Hooked = true;
            // Children added later are translated as soon as they appear.
            control.ControlAdded += (_, e) =>
            {
                if (e.Control != null) Apply(e.Control);
            };
            if (!IsInputControl(control))
            {
                // A text change made by the app becomes the new original and is re-translated in
                // English mode. Writes made by SetText are ignored through Suppress.
                control.TextChanged += (_, _) =>
                {
                    Originals current = originals.GetOrCreateValue(control);
                    if (current.Suppress) return;
                    current.Text = control.Text;
                    if (IsEnglish) SetText(control, current, Translate(control.Text));
                };
            }
        }

        if (!IsInputControl(control))
        {
            // The first visit records the original text. In Polish mode a translated text is put
            // back to that original.
            state.Text ??= control.Text;
            if (!IsEnglish)
            {
                if (control.Text != state.Text && state.Text != null) SetText(control, state, state.Text);
            }
            else
            {
                SetText(control, state, Translate(state.Text ?? control.Text));
            }
        }

        // Recorded once. A null original means there is nothing to translate or restore.
        state.AccessibleName ??= control.AccessibleName;
        state.AccessibleDescription ??= control.AccessibleDescription;
        if (state.AccessibleName != null)
            control.AccessibleName = IsEnglish ? Translate(state.AccessibleName) : state.AccessibleName;
        if (state.AccessibleDescription != null)
            control.AccessibleDescription = IsEnglish ? Translate(state.AccessibleDescription) : state.AccessibleDescription;

        if (control is TextBox textBox)
        {
            state.Placeholder ??= textBox.PlaceholderText;
            if (!string.IsNullOrEmpty(state.Placeholder))
                textBox.PlaceholderText = IsEnglish ? Translate(state.Placeholder) : state.Placeholder;
        }

        // Only all-string combos are handled. Items that differ from the last applied ones were set
        // by the app and become the new originals. The selection is restored because replacing
        // items can reset it.
        if (control is ComboBox combo && combo.Items.Count > 0 && combo.Items.Cast<object>().All(i => i is string))
        {
            string[] currentItems = combo.Items.Cast<string>().ToArray();
            if (state.ComboItems == null || state.ComboApplied == null || !currentItems.SequenceEqual(state.ComboApplied))
                state.ComboItems = currentItems;
            if (state.ComboItems.Length == combo.Items.Count)
            {
                int selected = combo.SelectedIndex;
                combo.BeginUpdate();
                for (int i = 0; i < state.ComboItems.Length; i++)
                {
                    string item = IsEnglish ? Translate(state.ComboItems[i]) : state.ComboItems[i];
                    if ((string)combo.Items[i] != item) combo.Items[i] = item;
                }
                if (selected >= 0 && combo.SelectedIndex != selected) combo.SelectedIndex = selected;
                combo.EndUpdate();
                // Records what was applied, so the next call can tell items changed by the app
                // from items this code wrote.
                state.ComboApplied = combo.Items.Cast<string>().ToArray();
            }
        }

        if (control is DataGridView grid)
        {
            // Headers are captured on the first visit and applied only while the column count
            // still matches.
            state.Headers ??= grid.Columns.Cast<DataGridViewColumn>().Select(col => col.HeaderText ?? "").ToArray();
            if (state.Headers.Length == grid.Columns.Count)
            {
                for (int i = 0; i < state.Headers.Length; i++)
                    grid.Columns[i].HeaderText = IsEnglish ? Translate(state.Headers[i]) : state.Headers[i];
            }
        }
    }

    /// <summary>
    /// Skips equal text. Suppress stays on during the write so the TextChanged hook does not treat
    /// it as a new original, and finally clears it even if the setter throws.
    /// </summary>
    private static void SetText(Control control, Originals state, string value)
    {
        if (control.Text == value) return;
        state.Suppress = true;
        try { control.Text = value; }
        finally { state.Suppress = false; }
    }

    /// <summary>
    /// Per-control originals and flags, stored in the weak table.
    /// </summary>
    private sealed class Originals
    {
        public string? Text;
        public string? AccessibleName;
        public string? AccessibleDescription;
        public string? Placeholder;
        public string[]? ComboItems;
        public string[]? ComboApplied;
        public string[]? Headers;
        public bool Suppress;
        public bool Hooked;
    }
}
