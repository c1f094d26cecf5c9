/*
 * Flattens a language entity into a read-only shape for JSON output, with each property written
 * under the key held in its matching constant.
 */
using Newtonsoft.Json;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Services.DataTransfer.Language
{
    public class LanguageDto
    {
        private const string IetfSymbolKey = "ietfSymbol";
        private const string DirectionKey = "dir";
        private const string MepsLanguageKey = "mepsLanguage";
        private const string MepsLanguageSymbolKey = "mepsSymbol";
        private const string ScriptKey = "script";

        private readonly string _ietfSymbol;
        private readonly string _direction;
        private readonly string _mepsLanguageSymbol;
        private readonly int _mepsLanguage;
        private readonly string _script;

        /// <summary>
        /// Values are copied once here, so later changes to the entity are not seen. Direction
        /// becomes "RTL" or "LTR" from the script, and the id is cast to int.
        /// </summary>
        internal LanguageDto(Bradano.Meps.MepsUnit.Entity.Language language)
        {
            _ietfSymbol = language.PrimaryIetfCode;
            _direction = language.Script.IsRightToLeft ? "RTL" : "LTR";
            _mepsLanguageSymbol = language.Symbol;
            _mepsLanguage = (int)language.Id;
            _script = language.Script.InternalName;
        }

        /// <summary>
        /// These properties have no setters and only expose the fields captured by the constructor.
        /// </summary>
        [JsonProperty(IetfSymbolKey)]
        public string IetfSymbol => _ietfSymbol;

        [JsonProperty(DirectionKey)]
        public string Direction => _direction;

        [JsonProperty(MepsLanguageSymbolKey)]
        public string MepsLanguageSymbol => _mepsLanguageSymbol;

        [JsonProperty(MepsLanguageKey)]
        public int MepsLanguage => _mepsLanguage;

        [JsonProperty(ScriptKey)]
        public string Script => _script;
    }
}
