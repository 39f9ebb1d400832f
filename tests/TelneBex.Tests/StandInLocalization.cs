using TelneBex.Application.Abstractions;

namespace TelneBex.Tests;

/// <summary>Get gives the key back, so tests see which text was chosen.</summary>
public sealed class StandInLocalization : ILocalizationService
{
    public string Current => "ru";
    public IReadOnlyList<LanguageInfo> Available { get; } = [];

    public event EventHandler? LanguageChanged { add { } remove { } }

    public string Get(string key) => key;

    public void SetLanguage(string code) { }
}
