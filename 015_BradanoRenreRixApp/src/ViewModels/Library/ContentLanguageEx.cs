/*
 * Turns a content-language view model's SelectedLanguage into a stream of matching MEPS language
 * entities, emitting null whenever nothing is selected.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public static class ContentLanguageEx
    {
        public static IObservable<Bradano.Meps.MepsUnit.Entity.Language> SelectedMepsLanguage(
            this IContentLanguageViewModel contentLanguage,
            Bradano.RenreRix.Meps.Unit.IMepsUnit mepsUnit)
        {
            // WhenAnyValue emits the current value first, then each change.
            return contentLanguage.WhenAnyValue(lang => lang.SelectedLanguage)
                .Select(language => language?.LanguageId)
                .Select(id => id.HasValue ? mepsUnit.GetLanguage((int) id) : null);
        }
    }
}
