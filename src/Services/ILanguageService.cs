/*
 * Contract for applying a language by culture code and reading the one in use.
 */
namespace Screener.Client.Services;

public interface ILanguageService
{
    string CurrentLanguage { get; }
    void ApplyLanguage(string cultureCode);
}
