/*
 * Turns a Unix timestamp into a Spanish relative-age phrase, measured against the current UTC
 * time.
 */
using System;

namespace Mighty;

internal static class Ago
{
    /// <summary>"ahora mismo", "hace 15 minutos", "hace 3 horas", "ayer", "hace 4 días".</summary>
    public static string Text(ulong unixSeconds)
    {
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds((long)unixSeconds);
        // Elapsed minutes pick the phrase: 90 gives hace 1 hora, 150 gives hace 2 horas, 3000
        // gives hace 2 días, and future times give ahora mismo.
        return age.TotalMinutes switch
        {
            < 1 => "ahora mismo",
            < 2 => "hace 1 minuto",
            < 60 => $"hace {(int)age.TotalMinutes} minutos",
            < 120 => "hace 1 hora",
            < 1440 => $"hace {(int)age.TotalHours} horas",
            < 2880 => "ayer",
            _ => $"hace {(int)age.TotalDays} días"
        };
    }

    public static string Capitalized(ulong unixSeconds)
    {
        var s = Text(unixSeconds);
        // Text never returns an empty string, so s[0] always exists.
        return char.ToUpperInvariant(s[0]) + s[1..];
    }
}
