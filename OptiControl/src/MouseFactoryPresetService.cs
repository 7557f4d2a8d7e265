using System.Text;
using System.Text.Json;

namespace OptiControl;

/// <summary>The factory values of one mouse preset.</summary>
public sealed record MouseFactoryPresetValues(string Name, int Sensitivity, int MouseSpeed)
{
    public string? Value(string key) => key switch
    {
        "Sensitivity" => Sensitivity.ToString(),
        "MouseSpeed" => MouseSpeed.ToString(),
        _ => null,
    };
}

/// <summary>Writes a mouse preset into a settings file (a flat JSON object of text values).</summary>
public static class MouseFactoryPresetService
{
    /// <summary>
    /// Sets only the selected keys to the preset's values and keeps every other key as it was.
    /// A key that appears twice keeps its first value. The preset name goes to "ActivePreset", and
    /// each changed key's earlier value to "WizardMouse{Key}Factory" (once, so a second merge does
    /// not overwrite the value the user had first). The file is often edited by hand, so control
    /// characters inside strings are read as they are.
    /// </summary>
    public static string MergeSelected(string existing, MouseFactoryPresetValues preset, IEnumerable<string> selected)
    {
        var order = new List<string>();
        var output = new Dictionary<string, (string Value, bool Text)>(StringComparer.Ordinal);
        foreach (var (key, value, text) in ReadFlat(existing))
            if (!output.ContainsKey(key)) { order.Add(key); output[key] = (value, text); }
        void Set(string key, string value) { if (!output.ContainsKey(key)) order.Add(key); output[key] = (value, true); }
        foreach (var key in selected.Distinct(StringComparer.Ordinal))
        {
            var value = preset.Value(key) ?? throw new ArgumentException("Preset myszy nie zawiera wartości: " + key);
            var factory = "WizardMouse" + key + "Factory";
            if (!output.ContainsKey(factory) && output.TryGetValue(key, out var before)) Set(factory, before.Value);
            Set(key, value);
        }
        Set("ActivePreset", preset.Name);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            foreach (var key in order)
            {
                writer.WritePropertyName(key);
                var (value, text) = output[key];
                if (text) writer.WriteStringValue(value); else writer.WriteRawValue(value);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads a flat JSON object. Strings are decoded (escapes included); numbers, true, false and
    /// null are kept as their raw text. Nested objects or arrays are refused.
    /// </summary>
    static List<(string Key, string Value, bool Text)> ReadFlat(string json)
    {
        var result = new List<(string, string, bool)>();
        var i = 0;
        void Skip() { while (i < json.Length && char.IsWhiteSpace(json[i])) i++; }
        void Expect(char c) { Skip(); if (i >= json.Length || json[i] != c) throw new InvalidDataException($"Plik ustawień myszy: oczekiwano '{c}' na pozycji {i}."); i++; }
        string ReadString()
        {
            Expect('"');
            var text = new StringBuilder();
            while (true)
            {
                if (i >= json.Length) throw new InvalidDataException("Plik ustawień myszy: niezamknięty tekst.");
                var c = json[i++];
                if (c == '"') return text.ToString();
                if (c != '\\') { text.Append(c); continue; }
                if (i >= json.Length) throw new InvalidDataException("Plik ustawień myszy: niepełna sekwencja.");
                var e = json[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': text.Append(e); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'u' when i + 4 <= json.Length: text.Append((char)Convert.ToInt32(json.Substring(i, 4), 16)); i += 4; break;
                    default: throw new InvalidDataException("Plik ustawień myszy: nieznana sekwencja \\" + e + ".");
                }
            }
        }
        if (string.IsNullOrWhiteSpace(json)) return result;
        Expect('{');
        Skip();
        if (i < json.Length && json[i] == '}') { i++; }
        else while (true)
        {
            var key = ReadString();
            Expect(':');
            Skip();
            if (i < json.Length && json[i] == '"') result.Add((key, ReadString(), true));
            else
            {
                var start = i;
                while (i < json.Length && json[i] is not (',' or '}') && !char.IsWhiteSpace(json[i])) i++;
                var raw = json[start..i];
                if (raw.Length == 0 || raw[0] is '{' or '[') throw new InvalidDataException("Plik ustawień myszy: dozwolone są tylko proste wartości (" + key + ").");
                using (JsonDocument.Parse(raw)) { }
                result.Add((key, raw, false));
            }
            Skip();
            if (i < json.Length && json[i] == ',') { i++; continue; }
            Expect('}');
            break;
        }
        Skip();
        if (i != json.Length) throw new InvalidDataException("Plik ustawień myszy: dane po zamknięciu obiektu.");
        return result;
    }
}
