// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): config files and
// resource loading. ConfigFile saves and loads a Godot-like INI text ([section], key=value);
// ResourceLoader has no importers and no assets ship, so it finds nothing.
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

/// <summary>Loads resources by path; the stand-in loads none.</summary>
public static class ResourceLoader
{
    /// <summary>False: the stand-in can load no resource file (no importers), so none exists for it.</summary>
    public static bool Exists(string path, string typeHint = "") => false;

    /// <summary>Null: nothing can be loaded (see <see cref="Exists"/>).</summary>
    public static Resource Load(string path, string typeHint = "") => null;
}

/// <summary>Sections of key/value settings, saved as text.</summary>
public class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new Dictionary<string, Variant>();
        // A null value is stored here like any other value and saved as null, whereas Godot's
        // SetValue removes the key for null, and removes the section once it is left empty.
        keys[key] = value;
    }

    /// <summary>The stored value, or <paramref name="default"/> when the section or key is missing.</summary>
    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out Variant v) ? v : @default;

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) text.Append(key).Append('=').Append(Encode(value)).Append('\n');
        }
        try
        {
            string file = ProjectSettings.GlobalizePath(path);
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) return Error.FileBadPath;
            File.WriteAllText(file, text.ToString());
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }

    /// <summary>Replaces the contents with the file's; FileNotFound when it is missing, ParseError on bad text.</summary>
    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch (Exception) { return Error.FileCantRead; }
        var parsed = new Dictionary<string, Dictionary<string, Variant>>();
        string section = "";
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; parsed.TryAdd(section, new()); continue; }
            int eq = line.IndexOf('=');
            if (eq <= 0 || !TryDecode(line[(eq + 1)..].Trim(), out Variant value)) return Error.ParseError;
            if (!parsed.TryGetValue(section, out var keys)) parsed[section] = keys = new();
            keys[line[..eq].Trim()] = value;
        }
        _sections.Clear();
        foreach (var (name, keys) in parsed) _sections[name] = keys;
        return Error.Ok;
    }

    private static string Num(double d)
    {
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('I') ? s : s + ".0";
    }

    /// <summary>
    /// Only these types are written here, and any other type throws NotSupportedException, whereas
    /// Godot's ConfigFile can save any Variant, including arrays and dictionaries.
    /// </summary>
    private static string Encode(Variant v) => v.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => Num(d),
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        StringName n => "&\"" + n.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        Vector2 p => $"Vector2({Num(p.X)}, {Num(p.Y)})",
        Vector3 p => $"Vector3({Num(p.X)}, {Num(p.Y)}, {Num(p.Z)})",
        Color c => $"Color({Num(c.R)}, {Num(c.G)}, {Num(c.B)}, {Num(c.A)})",
        _ => throw new NotSupportedException($"ConfigFile cannot store {v.Obj.GetType().Name}."),
    };

    /// <summary>
    /// Only the forms that Encode writes are read back, so other Godot value text such as arrays or
    /// dictionaries makes Load return ParseError here.
    /// </summary>
    private static bool TryDecode(string text, out Variant value)
    {
        value = default;
        if (text == "null") return true;
        if (text == "true" || text == "false") { value = text == "true"; return true; }
        if (text.StartsWith('"') || text.StartsWith("&\""))
        {
            bool name = text[0] == '&';
            string body = text[(name ? 2 : 1)..^1];
            var sb = new StringBuilder();
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '\\' && i + 1 < body.Length) { i++; sb.Append(body[i] == 'n' ? '\n' : body[i]); }
                else sb.Append(body[i]);
            }
            value = name ? new StringName(sb.ToString()) : sb.ToString();
            return true;
        }
        int open = text.IndexOf('(');
        if (open > 0 && text.EndsWith(')'))
        {
            float[] n;
            try { n = text[(open + 1)..^1].Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray(); }
            catch (FormatException) { return false; }
            switch (text[..open])
            {
                case "Vector2" when n.Length == 2: value = new Vector2(n[0], n[1]); return true;
                case "Vector3" when n.Length == 3: value = new Vector3(n[0], n[1], n[2]); return true;
                case "Color" when n.Length == 4: value = new Color(n[0], n[1], n[2], n[3]); return true;
                default: return false;
            }
        }
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) { value = l; return true; }
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { value = d; return true; }
        return false;
    }
}
