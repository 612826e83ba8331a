using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Markup;

namespace Obbenex.Localization;

/// <summary>
/// Lightweight runtime i18n over embedded Apple .strings resources (*.Strings.&lt;lang&gt;.strings).
/// </summary>
public static class Loc
{
    /// <summary>
    /// One flat table for the active language; later loads overwrite keys, so English stays only
    /// where the translation lacks a key.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new();

    private static readonly Assembly Asm = typeof(Loc).Assembly;

    // "key" = "value";  — supports escapes and requires the trailing semicolon.
    private static readonly Regex Entry = new(
        @"""((?:\\.|[^""\\])*)""\s*=\s*""((?:\\.|[^""\\])*)""\s*;",
        RegexOptions.Compiled | RegexOptions.Singleline);

    // Block comments in /* ... */ form are allowed in .strings files.
    private static readonly Regex Comment = new(
        @"/\*.*?\*/",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Initializes the localization system. Call once during startup.
    /// </summary>
    public static void Init()
    {
        // English loads first as the fallback layer, so untranslated keys still show English text.
        LoadInto("en");
        var resolved = ResolveLanguage(CultureInfo.CurrentUICulture);
        if (!string.Equals(resolved, "en", StringComparison.OrdinalIgnoreCase))
            LoadInto(resolved);
    }

    /// <summary>
    /// Language codes of every bundled .strings resource (e.g. "en", "zh-Hans"),
    /// sorted case-insensitively.
    /// </summary>
    public static List<string> AvailableLanguages()
    {
        const string prefix = ".Strings.";
        var codes = new List<string>();
        foreach (var r in Asm.GetManifestResourceNames())
        {
            var i = r.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (i < 0 || !r.EndsWith(".strings", StringComparison.OrdinalIgnoreCase))
                continue;
            // For "App.Strings.zh-Hans.strings" this cuts out "zh-Hans" between the prefix and the
            // extension.
            var code = r.Substring(i + prefix.Length, r.Length - (i + prefix.Length) - ".strings".Length);
            if (code.Length > 0)
                codes.Add(code);
        }
        codes.Sort(StringComparer.OrdinalIgnoreCase);
        return codes;
    }

    /// <summary>
    /// A missing key returns the key itself, so gaps show as raw keys rather than blanks.
    /// </summary>
    public static string T(string key) => Map.TryGetValue(key, out var v) ? v : key;

    public static string T(string key, params object[] args)
    {
        var format = T(key);
        try
        {
            // A translation with fewer placeholders than args, or a bad format, falls back to the
            // unformatted text instead of throwing.
            return string.Format(format, args);
        }
        catch
        {
            return format;
        }
    }

    private static string ResolveLanguage(CultureInfo culture)
    {
        var name = culture.Name; // e.g. "zh-CN", "pt-BR"
        var iso = culture.TwoLetterISOLanguageName.ToLowerInvariant();

        // Chinese splits by script: Traditional for Hant, Taiwan, Hong Kong and Macau names,
        // Simplified otherwise; both Norwegian variants share "no".
        var candidate = iso switch
        {
            "zh" => name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("TW", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("HK", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("MO", StringComparison.OrdinalIgnoreCase)
                ? "zh-Hant"
                : "zh-Hans",
            "nb" or "nn" => "no",
            _ => iso,
        };

        // A language with no bundled table resolves to "en", which Init then skips loading twice.
        return HasResource(candidate) ? candidate : "en";
    }

    private static void LoadInto(string lang)
    {
        var content = ReadResource(lang);
        if (content is null)
            return;

        // Strip comments first so a real entry can't be swallowed by a comment.
        var stripped = Comment.Replace(content, "");

        // Global match handles values that themselves contain ';' safely.
        foreach (Match m in Entry.Matches(stripped))
        {
            var key = Unescape(m.Groups[1].Value);
            var val = ConvertFormat(Unescape(m.Groups[2].Value));
            Map[key] = val;
        }
    }

    private static bool HasResource(string lang) => ResourceName(lang) is not null;

    private static string? ResourceName(string lang) =>
        Asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith($".Strings.{lang}.strings", StringComparison.OrdinalIgnoreCase));

    private static string? ReadResource(string lang)
    {
        var name = ResourceName(lang);
        if (name is null)
            return null;
        using var stream = Asm.GetManifestResourceStream(name);
        if (stream is null)
            return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A trailing lone backslash is kept as-is; unknown escapes such as \" yield the
            // escaped character itself.
            if (c == '\\' && i + 1 < s.Length)
            {
                var next = s[++i];
                sb.Append(next switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    _ => next,
                });
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    // Convert %@ / %d / %f / %i / %u and %% to .NET {N} format items, and
    // escape literal braces in the base text. Braces are escaped before
    // emitting {N} items so our format braces aren't doubled.
    private static string ConvertFormat(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        var idx = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // Literal braces are doubled so string.Format treats them as text.
            if (c == '{') { sb.Append("{{"); continue; }
            if (c == '}') { sb.Append("}}"); continue; }
            if (c == '%' && i + 1 < s.Length)
            {
                var n = s[i + 1];
                if (n == '%') { sb.Append('%'); i++; continue; } // escaped percent
                // Placeholders are numbered in order of appearance, so "%@ of %d" becomes "{0} of
                // {1}"; positional forms like %1$@ are not recognized.
                if (n == '@' || n == 'd' || n == 'f' || n == 'i' || n == 'u')
                {
                    sb.Append('{').Append(idx++).Append('}');
                    i++;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>XAML markup extension that returns the localized text for a key.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    /// <summary>
    /// Resolved once when the XAML loads, so a later language change does not update these texts.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
