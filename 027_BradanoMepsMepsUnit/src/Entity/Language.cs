/*
 * Immutable descriptions of a language and its writing script. MepsUnit builds one per Language
 * row, forming the Script from that row's ScriptName and IsRightToLeft columns. The id is a
 * LanguageId, which MepsUnit casts to and from the stored integer.
 */
namespace Bradano.Meps.MepsUnit.Entity
{
    public sealed class Language
    {
        public Language(LanguageId id, string symbol, string englishName, string vernacularName, string primaryIetfCode, Script script, bool isSignLanguage)
        {
            Id = id;
            Symbol = symbol;
            EnglishName = englishName;
            VernacularName = vernacularName;
            PrimaryIetfCode = primaryIetfCode;
            Script = script;
            IsSignLanguage = isSignLanguage;
        }

        public LanguageId Id { get; }
        public string Symbol { get; }
        public string EnglishName { get; }
        public string VernacularName { get; }
        public string PrimaryIetfCode { get; }
        public Script Script { get; }
        public bool IsSignLanguage { get; }
    }

    public sealed class Script
    {
        public Script(string internalName, bool isRightToLeft)
        {
            InternalName = internalName;
            IsRightToLeft = isRightToLeft;
        }

        public string InternalName { get; }
        /// <summary>
        /// Tells whether the script's text runs right to left.
        /// </summary>
        public bool IsRightToLeft { get; }
    }
}
