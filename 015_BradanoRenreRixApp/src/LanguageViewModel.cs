/*
 * Wraps a Language for display in the picker, with its localized and vernacular names and a
 * lower-case search key. Two items are equal when they hold the same Language object.
 */
using System.Reactive;
using ReactiveUI;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Core.Utilities;

namespace Bradano.RenreRix.App
{
    public class LanguageViewModel : ILanguageViewModel
    {
        public LanguageViewModel(Language language, string localizedName)
        {
            Validation.Requires.NotNull(language, nameof(language));
            Validation.Requires.NotNull(localizedName, nameof(localizedName));

            Language = language;
            LocalizedName = localizedName;
            VernacularName = language.VernacularName;

            // A language localized as German with the vernacular name Deutsch gets the key "german
            // deutsch".
            SearchKey = localizedName.ToLower() + " " + language.VernacularName.ToLower();
        }

        public Language Language
        {
            get;
        }

        public string LocalizedName
        {
            get;
        }

        public string VernacularName
        {
            get;
        }

        public string SearchKey
        {
            get;
        }

        public int LanguageId => (int)Language.Id;

        /// <summary>
        /// Only signals the pick; the list that holds the item decides what selecting does.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Select { get; } = ReactiveCommand.Create(() => { });

        public override int GetHashCode()
        {
            // Equal items hold the same Language object, which supplies both parts of the hash.
            return (int)Language.Id ^ VernacularName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is LanguageViewModel viewModel))
                return false;

            // Compares the identity of the Language objects, not their Ids, so two Language
            // objects with the same Id are unequal.
            return ReferenceEquals(Language, viewModel.Language);
        }
    }
}
