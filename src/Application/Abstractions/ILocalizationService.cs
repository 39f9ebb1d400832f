/*
 * Text lookup by key, switching languages by code, and the list of languages on offer.
 */
namespace TelneBex.Application.Abstractions;

public interface ILocalizationService
{
    string Current { get; }

    IReadOnlyList<LanguageInfo> Available { get; }

    event EventHandler? LanguageChanged;

    string Get(string key);

    void SetLanguage(string code);
}
