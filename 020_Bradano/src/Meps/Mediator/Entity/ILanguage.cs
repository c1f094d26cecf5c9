/*
 * Describes a language by its symbol, locale and names, with flags for language pairs,
 * right-to-left script and sign language.
 */
namespace Bradano.Meps.Mediator.Entity
{
    public interface ILanguage
    {
        bool IsLanguagePair { get; }
        
        bool IsRtl { get; }
        
        bool IsSignLanguage { get; }
        
        string Locale { get; }
        
        string Name { get; }
        
        string Symbol { get; }
        
        string Vernacular { get; }
    }
}
