// Stand-in for the NorreRo host's plug-in SDK: automation operations, images and text helpers.
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin;

/// <summary>An automation operation: name, description and an example of its JSON arguments. Destructive (or Writes)
/// operations change data and need the operator's confirmation; Undo operations restore what another one removed;
/// System operations are only called by the host itself (undo), not offered to users.</summary>
public sealed record PluginOperationSpec
{
    public PluginOperationSpec(string name, string description, string argsTemplate,
        bool destructive = false, bool undo = false, bool writes = false, bool system = false)
    {
        Name = name;
        Description = description;
        ArgsTemplate = argsTemplate;
        Destructive = destructive;
        Undo = undo;
        Writes = writes;
        System = system;
    }

    public string Name { get; init; }
    public string Description { get; init; }
    /// <summary>An example of the arguments (JSON-like, "?" marks optional keys).</summary>
    public string ArgsTemplate { get; init; }
    public bool Destructive { get; init; }
    public bool Undo { get; init; }
    public bool Writes { get; init; }
    public bool System { get; init; }
}

/// <summary>An image the host loaded and converted to JPEG.</summary>
public sealed record PluginImage(int Width, int Height, byte[] Jpeg);

/// <summary>Text helpers.</summary>
public static class PluginText
{
    /// <summary>A URL slug: lower case ASCII letters and digits joined by single hyphens; umlauts and ß are spelled
    /// out (ä → ae), other accents dropped.</summary>
    public static string Slugify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Trim().ToLowerInvariant())
        {
            string? spelled = ch switch { 'ä' => "ae", 'ö' => "oe", 'ü' => "ue", 'ß' => "ss", _ => null };
            if (spelled is not null) { sb.Append(spelled); continue; }
            foreach (var c in ch.ToString().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
                else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            }
        }
        return sb.ToString().Trim('-');
    }
}
