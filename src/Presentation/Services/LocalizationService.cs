/*
 * Loads UI strings from JSON files in a Languages folder beside the executable, one language per
 * file. The constructor picks the configured code, else the system UI language, else en, else the
 * first file found, and applies it. Applying replaces the table used by Get and swaps a merged
 * application resource dictionary whose keys carry the Loc_ prefix. SetLanguage then saves the
 * choice and raises LanguageChanged.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using TelneBex.Application.Abstractions;

namespace TelneBex.Presentation.Services;

public sealed class LocalizationService : ILocalizationService
{
    private const string ResourcePrefix = "Loc_";
    private const string DefaultLanguage = "en";

    private static readonly string LanguagesDir = Path.Combine(AppContext.BaseDirectory, "Languages");

    private readonly IAppLogger _logger;
    private readonly IConfigService _config;
    private readonly List<LanguageInfo> _available = new();

    private Dictionary<string, string> _strings = new();
    private ResourceDictionary? _current;

    public string Current { get; private set; } = DefaultLanguage;
    public IReadOnlyList<LanguageInfo> Available => _available;
    public event EventHandler? LanguageChanged;

    public LocalizationService(IAppLogger logger, IConfigService config)
    {
        _logger = logger;
        _config = config;

        DiscoverLanguages();

        string code = _config.Language;
        if (string.IsNullOrEmpty(code))
            code = DetectSystemLanguage();

        // A configured code with no file falls back to en if present, else the first discovered
        // language; with no files at all it stays en, whose load fails and leaves an empty table.
        if (!_available.Any(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
            code = _available.Any(l => l.Code == DefaultLanguage)
                ? DefaultLanguage
                : _available.FirstOrDefault()?.Code ?? DefaultLanguage;

        Apply(code);
    }

    /// <summary>
    /// A missing key returns the key itself, so an untranslated string shows its key instead of
    /// failing.
    /// </summary>
    public string Get(string key) => _strings.TryGetValue(key, out var v) ? v : key;

    public void SetLanguage(string code)
    {
        // The case-insensitive early return avoids reloading and re-raising the event for the
        // language already shown.
        if (string.Equals(code, Current, StringComparison.OrdinalIgnoreCase)) return;
        Apply(code);
        _config.Language = Current;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DiscoverLanguages()
    {
        _available.Clear();
        try
        {
            if (!Directory.Exists(LanguagesDir)) return;

            foreach (var file in Directory.EnumerateFiles(LanguagesDir, "*.json"))
            {
                // A broken file is logged and skipped without stopping discovery.
                try
                {
                    var dict = Load(file);
                    // The lowercased file name is the code, e.g. EN.json gives en; the optional
                    // _name entry supplies the display name, else the upper-cased code.
                    string code = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                    string name = dict.TryGetValue("_name", out var n) && !string.IsNullOrWhiteSpace(n)
                        ? n
                        : code.ToUpperInvariant();
                    _available.Add(new LanguageInfo(code, name));
                }
                catch (Exception ex) { _logger.LogException($"Localization.Discover({file})", ex); }
            }
        }
        catch (Exception ex) { _logger.LogException("Localization.Discover", ex); }
    }

    private void Apply(string code)
    {
        string file = Path.Combine(LanguagesDir, $"{code}.json");
        try { _strings = Load(file); }
        catch (Exception ex)
        {
            _logger.LogException($"Localization.Apply({code})", ex);
            _strings = new Dictionary<string, string>();
        }

        var dict = new ResourceDictionary();
        foreach (var kv in _strings)
            dict[ResourcePrefix + kv.Key] = kv.Value;

        var app = System.Windows.Application.Current;
        if (app != null)
        {
            // The previous dictionary is removed before the new one is added, so only one
            // language's resources stay merged; without an Application only the fields change.
            if (_current != null) app.Resources.MergedDictionaries.Remove(_current);
            app.Resources.MergedDictionaries.Add(dict);
        }

        _current = dict;
        Current = code;
        _logger.Log("Localization", $"Язык: {code} ({_strings.Count} строк)");
    }

    private static Dictionary<string, string> Load(string file)
    {
        string json = File.ReadAllText(file);
        // A JSON null document gives an empty table; malformed JSON or non-string values throw to
        // the caller.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
    }

    private string DetectSystemLanguage()
    {
        string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return _available.Any(l => l.Code.Equals(sys, StringComparison.OrdinalIgnoreCase))
            ? sys
            : DefaultLanguage;
    }
}
