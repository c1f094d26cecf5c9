/*
 * Names a language in the app's UI language, whose id comes from string resources, and falls back
 * to the language's English name.
 */
using System;

using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.Unit;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App.Services.MepsUnit
{
    public static class MepsUnitEx
    {
        public static string GetLocalizedUiLanguageName(this IMepsUnit mepsUnit, Language mepsLanguage)
        {
            mepsLanguage = mepsLanguage ?? throw new ArgumentNullException(nameof(mepsLanguage));

            // int.Parse throws if the resource value is not an integer.
            var uiLanguage = mepsUnit.GetLanguage(int.Parse(AppResources.meps_language_id));

            // An id of 0, a null result or a missing entry all give the English name.
            return uiLanguage switch
            {
                { Id: 0 } => mepsLanguage.EnglishName,
                null => mepsLanguage.EnglishName,
                _ => mepsUnit.GetAllLocalizedLanguageNames((int)uiLanguage.Id).TryGetValue((int)mepsLanguage.Id, out var name) ? name : mepsLanguage.EnglishName
            };
        }
    }
}
