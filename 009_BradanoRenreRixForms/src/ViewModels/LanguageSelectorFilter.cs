/*
 * Content kinds a language selector can be limited to.
 */
namespace Bradano.RenreRix.Forms.ViewModels
{
    public enum LanguageSelectorFilter
    {
        All,
        Publications,
        Media,
    }
}
