using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Kompas.Mcp.Core.Embodiments;

/// <summary>
/// File names for exported embodiments of a part: the source file name with the
/// embodiment's label appended.
/// </summary>
public static class EmbodimentFileName
{
    public static string ForEmbodiment(string path, EmbodimentInfo e, ISet<string> used)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(used);
        var label = Sanitize(EmbodimentTarget.Address(e));
        if (label.Length == 0)
        {
            // A label that sanitizes to nothing falls back to the index, e.g. "#3".
            label = $"#{e.Index}";
        }
        // A repeated label gets the embodiment index as a suffix.
        if (!used.Add(label))
        {
            label = $"{label}_{e.Index}";
            used.Add(label);
        }
        var folder = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        // Example: "bolt.m3d" with label "top" gives "bolt_top.m3d"; with no folder the result has
        // no folder either.
        return Path.Combine(folder, $"{stem}_{label}{Path.GetExtension(path)}");
    }

    /// <summary>
    /// Replaces everything that breaks a file name — path separators, ':' and the
    /// file system's invalid characters — with '_', then trims '_' and spaces.
    /// </summary>
    private static string Sanitize(string raw)
    {
        var safe = raw.Select(c =>
            c is '/' or '\\' or ':' || Path.GetInvalidFileNameChars().Contains(c)
                ? '_' : c);
        return new string(safe.ToArray()).Trim('_', ' ');
    }
}
