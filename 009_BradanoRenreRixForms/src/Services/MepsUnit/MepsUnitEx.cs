/*
 * Returns a language's name as written in the app's UI language. It falls back to the English name
 * when that UI language is missing, has id 0, or lacks a localized name for the language.
 */
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.Services.MepsUnit
{
    public static class MepsUnitEx
    {
        public static string GetLocalizedUiLanguageName(
            this IMepsUnit mepsUnit,
            Bradano.Meps.MepsUnit.Entity.Language mepsLanguage
        )
        {
            // int.Parse throws if the meps_language_id resource is not an integer.
            var uiLanguage = mepsUnit.GetLanguage(
                int.Parse(AppResources.meps_language_id)
            );

            if (ReferenceEquals(uiLanguage, null))
            {
                return mepsLanguage.EnglishName;
            }
            else if (uiLanguage.Id != 0)
            {
                // Localized names are keyed by the target language's id within the table for the
                // UI language.
                var hasLocalizedLanguageName = mepsUnit
                    .GetAllLocalizedLanguageNames((int)uiLanguage.Id)
                    .TryGetValue((int)mepsLanguage.Id, out var localizedLanguageName);

                return hasLocalizedLanguageName
                    ? localizedLanguageName
                    : mepsLanguage.EnglishName;
            }
            else
            {
                return mepsLanguage.EnglishName;
            }
        }
    }
}
