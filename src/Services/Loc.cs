using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valdemex.Services;

/// <summary>
/// Runtime translation of the UI. Every XAML and code string is written in English (the
/// developer language), so switching the app language maps English to the chosen language
/// through embedded .strings resources (one per language code).
/// Dynamic strings (settings, activity text, percentages) resolve through T(); static XAML
/// strings are caught by a WPF-wide hook that translates text, ToolTip and AutomationName
/// as elements load. Unknown keys and English fall back to the English text unchanged.
/// </summary>
public static class Loc
{
    private static Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    private static List<Pattern> _patterns = new();
    private static bool _installed;

    /// Active language code ("en" for untouched English).
    public static string Code { get; private set; } = "en";

    public static readonly AppLanguage[] All =
    {
        new("en", "English"), new("es", "Español"), new("fr", "Français"), new("de", "Deutsch"),
        new("it", "Italiano"), new("pt", "Português"), new("nl", "Nederlands"), new("sv", "Svenska"),
        new("nb", "Norsk"), new("fi", "Suomi"), new("et", "Eesti"), new("lt", "Lietuvių"),
        new("pl", "Polski"), new("cs", "Čeština"), new("sk", "Slovenčina"), new("sl", "Slovenščina"),
        new("sr-Latn", "Srpski"), new("ru", "Русский"), new("uk", "Українська"), new("el", "Ελληνικά"),
        new("tr", "Türkçe"), new("ar", "العربية"), new("hi", "हिन्दी"), new("id", "Bahasa Indonesia"),
        new("ja", "日本語"), new("ko", "한국어"), new("zh-Hant", "繁體中文"),
    };

    /// True when a non-English language is active.
    public static bool IsActive => Code != "en";

    /// <summary>
    /// An empty or null stored code follows the system UI language; any code not listed in All,
    /// stored or derived, resolves to "en".
    /// </summary>
    public static string Resolve(string? stored)
    {
        var code = stored ?? "";
        if (code.Length == 0)
        {
            var system = System.Globalization.CultureInfo.CurrentUICulture;
            // Every Chinese culture maps to the one shipped variant, Traditional, so "zh-CN" and
            // "zh-TW" both get "zh-Hant".
            if (system.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) code = "zh-Hant";
            else if (system.TwoLetterISOLanguageName == "sr") code = "sr-Latn"; // Serbian ships in Latin script
            else if (system.TwoLetterISOLanguageName is "no" or "nn") code = "nb"; // Norwegian ships as Bokmål "nb"
            else code = system.TwoLetterISOLanguageName;
        }
        return All.Any(l => l.Code == code) ? code : "en";
    }

    public static void Initialize(string? stored)
    {
        Code = Resolve(stored);
        // Both tables are replaced, not cleared, so calling Initialize again with "en" drops the
        // previous language's strings.
        _exact = new Dictionary<string, string>(StringComparer.Ordinal);
        _patterns = new List<Pattern>();
        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(Code);
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch { }
        if (Code != "en") Load(Code);
    }

    private static void Load(string code)
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Resource names are compared with '-' turned into '_', so "sr-Latn" finds a resource
            // whose name carries either form.
            var wanted = "." + code.Replace('-', '_') + ".strings";
            var resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.Replace('-', '_').EndsWith(wanted, StringComparison.OrdinalIgnoreCase));
            if (resource is null)
            {
                AppLog.Write($"loc: no embedded strings for {code} (resources: {string.Join(", ", asm.GetManifestResourceNames().Where(n => n.EndsWith(".strings")))})", null);
                return;
            }
            using var stream = asm.GetManifestResourceStream(resource);
            if (stream is null) return;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var content = reader.ReadToEnd();
            foreach (Match m in Entry.Matches(content))
            {
                var key = Unescape(m.Groups[1].Value);
                var value = Unescape(m.Groups[2].Value);
                // Empty or identical values are skipped so T() falls through to the English text
                // instead of returning a blank.
                if (value.Length == 0 || value == key) continue;
                _exact[key] = value;
                // Only keys with placeholders become patterns; all other keys match by exact text
                // alone.
                if (Placeholder.IsMatch(key))
                {
                    var p = MakePattern(key, value);
                    if (p is not null) _patterns.Add(p);
                }
            }
            // Longest templates are tried first, so a more specific sentence wins over a shorter
            // one that would also match.
            _patterns = _patterns.OrderByDescending(p => p.Template.Length).ToList();
            AppLog.Write($"loc: {code} loaded, {_exact.Count} texts, {_patterns.Count} patterns", null);
        }
        catch (Exception e)
        {
            AppLog.Write($"loc: loading {code} failed", e);
        }
    }

    /// <summary>
    /// One pass from left to right: "\\n" becomes a newline, "\\\"" a quote and "\\\\" a backslash,
    /// so an escaped backslash followed by n stays a backslash and an n.
    /// </summary>
    private static string Unescape(string s) => Regex.Replace(s, @"\\([n""\\])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);

    private static readonly Regex Entry = new(
        @"^\s*""((?:[^""\\]|\\.)*)""\s*=\s*""((?:[^""\\]|\\.)*)""\s*;",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// "%lld" is listed before "%d" so the longer token is consumed whole.
    /// </summary>
    private static readonly Regex Placeholder = new(@"%@|%lld|%d", RegexOptions.Compiled);

    private sealed record Pattern(Regex Rx, string Template, int[] Order);

    /// Format strings become a regex: literal parts escaped, %@ -> (.+?), %lld/%d -> (-?\d+).
    /// Captures fill the template's placeholders in key order.
    private static Pattern? MakePattern(string key, string value)
    {
        var sb = new StringBuilder("^");
        var last = 0;
        foreach (Match m in Placeholder.Matches(key))
        {
            sb.Append(Regex.Escape(key[last..m.Index]));
            // "%@" captures lazily so literal text after it still anchors the match; numbers
            // accept an optional minus sign.
            sb.Append(m.Value == "%@" ? "(.+?)" : @"(-?\d+)");
            last = m.Index + m.Length;
        }
        sb.Append(Regex.Escape(key[last..])).Append('$');
        var count = Placeholder.Matches(key).Count;
        // Order is always 0..count-1: captures fill the translated template in key order, so a
        // translation that reorders placeholders receives them in English order.
        return new Pattern(new Regex(sb.ToString(), RegexOptions.Compiled | RegexOptions.Singleline), value, Enumerable.Range(0, count).ToArray());
    }

    /// Translate arbitrary displayed text. English passes through unchanged.
    public static string T(string? text)
    {
        if (string.IsNullOrEmpty(text) || Code == "en") return text ?? "";
        if (_exact.TryGetValue(text, out var hit)) return hit;
        // Dynamic labels may end in "..." while the strings files use "…" (U+2026).
        if (text.Contains("...") && _exact.TryGetValue(text.Replace("...", "…"), out var hit2)) return hit2;
        // Text behind a leading symbol prefix: translate the rest and keep the prefix.
        var sep = 0;
        while (sep < text.Length && !char.IsLetterOrDigit(text[sep])) sep++;
        // The prefix must be non-empty and leave some text, e.g. "• Settings" looks up "Settings"
        // and keeps "• ".
        if (sep > 0 && sep < text.Length && _exact.TryGetValue(text[sep..], out var hit3))
            return text[..sep] + hit3;
        foreach (var p in _patterns)
        {
            var m = p.Rx.Match(text);
            if (!m.Success) continue;
            var i = 1;
            // Surplus placeholders in the template become empty strings.
            return Placeholder.Replace(p.Template, _ => i <= m.Groups.Count - 1 ? m.Groups[i++].Value : "");
        }
        return text;
    }

    /// Look a key up and fill %@/%lld placeholders in order — for code that assembles
    /// whole sentences from parts (e.g. "%@ is off").
    public static string T(string key, params object[] args)
    {
        // A missing key uses the key itself as the template, so English and untranslated text are
        // still filled in.
        var template = _exact.TryGetValue(key, out var v) ? v : key;
        var i = 0;
        return Placeholder.Replace(template, _ =>
            i < args.Length ? Convert.ToString(args[i++], System.Globalization.CultureInfo.InvariantCulture) ?? "" : "");
    }

    /// Install once at startup (after Initialize): every element that loads gets its static
    /// strings mapped, and a low-frequency sweep of root visuals catches popups (tooltips,
    /// context menus) that build their items lazily after load.
    public static void Install()
    {
        // English never installs the hook or timer, so switching to another language later needs
        // Install after a fresh Initialize.
        if (_installed || Code == "en") return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => Translate(s as FrameworkElement)));
        // Lazily built popups raise no Loaded event this hook sees in time, so every open window
        // is swept every 300 ms; unchanged text is not reassigned.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) =>
        {
            try { foreach (Window w in Application.Current.Windows) TranslateTree(w); } catch { }
        };
        timer.Start();
    }

    public static void TranslateTree(DependencyObject? root)
    {
        if (root is null || Code == "en") return;
        if (root is FrameworkElement fe) Translate(fe);
        var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++) TranslateTree(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }

    public static void Translate(FrameworkElement? el)
    {
        if (el is null || Code == "en") return;
        try
        {
            // Text blocks with several inlines are skipped because setting Text would flatten
            // their formatting.
            if (el is TextBlock tb && tb.Inlines.Count <= 1 && !string.IsNullOrEmpty(tb.Text))
            {
                var t = T(tb.Text);
                // Assigning only on change avoids layout churn from the repeated sweep.
                if (t != tb.Text) tb.Text = t;
            }
            else if (el is ContentControl cc && cc.Content is string s)
            {
                var t = T(s);
                if (t != s) cc.Content = t;
            }
            else if (el is HeaderedContentControl hcc && hcc.Header is string h)
            {
                var t = T(h);
                if (t != h) hcc.Header = t;
            }
            else if (el is Window w && w.Title is { Length: > 0 })
            {
                var t = T(w.Title);
                if (t != w.Title) w.Title = t;
            }
            // Tooltips and automation properties are checked for every element, independent of the
            // branch above.
            if (el.ToolTip is string tip)
            {
                var t = T(tip);
                if (t != tip) el.ToolTip = t;
            }
            var name = System.Windows.Automation.AutomationProperties.GetName(el);
            if (!string.IsNullOrEmpty(name))
            {
                var t = T(name);
                if (t != name) System.Windows.Automation.AutomationProperties.SetName(el, t);
            }
            var help = System.Windows.Automation.AutomationProperties.GetHelpText(el);
            if (!string.IsNullOrEmpty(help))
            {
                var t = T(help);
                if (t != help) System.Windows.Automation.AutomationProperties.SetHelpText(el, t);
            }
        }
        catch { /* never let translation throw into WPF's handler */ }
    }
}
