/*
 * Builds the media browser's language list from two sources: the languages of the sign-language
 * cards in the media collection, and any sign languages the mediator reports that no card uses
 * yet. Card languages are resolved through _mepsUnit and come first; mediator symbols are resolved
 * the same way and appended after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.Mediator;

namespace Bradano.RenreRix.App.ViewModels.Media
{
    public sealed class MediaBrowserLanguageProvider : IBrowserLanguageProvider
    {
        private readonly IMepsUnit _mepsUnit;
        private readonly IMediaCollection _mediaCollection;
        private readonly IMediatorClient _mediator;

        public MediaBrowserLanguageProvider(IMepsUnit mepsUnit, IMediatorClient mediator, IMediaCollection mediaCollection)
        {
            _mepsUnit = mepsUnit ?? throw new ArgumentNullException(nameof(mepsUnit));
            _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            _mediaCollection = mediaCollection ?? throw new ArgumentNullException(nameof(mediaCollection));
        }

        public async Task<IEnumerable<Language>> GetLanguagesAsync()
        {
            // Language ids are de-duplicated before lookup, so each card language is resolved
            // once, and ids _mepsUnit cannot resolve are dropped.
            var signLanguageCards = await _mediaCollection.GetSignLanguageCards();
            var cardLanguages = signLanguageCards
                .Select(card => card.MediaKey.MepsLanguage)
                .Distinct()
                .Select(_mepsUnit.GetLanguage)
                .Where(language => language != null);

            var mediatorLanguages = await _mediator.GetAvailableLanguagesAsync();

            // The languages are keyed by symbol so that the mediator's symbol list can be checked
            // against the card languages.
            var installedLanguages = cardLanguages
                .ToDictionary(language => language.Symbol);

            // A null lookup result or a language that is not a sign language counts as false and
            // is left out.
            var missingLanguages = mediatorLanguages
                .Where(symbol => !installedLanguages.ContainsKey(symbol))
                .Select(_mepsUnit.GetLanguage)
                .Where(language => language?.IsSignLanguage ?? false);

            return cardLanguages
                .Concat(missingLanguages);
        }
    }
}
