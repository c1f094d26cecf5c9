/*
 * Reactive helpers over the catalog for applying updates and for looking up languages,
 * publications, Bibles and convention releases. Most lookups chain FindLanguage into a language's
 * publication type sets and then their Publications stream. Take(1) reads only the first snapshot,
 * so each query completes. When nothing matches, the lookups emit null rather than failing, either
 * directly or through DefaultIfEmpty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.MepsUnit.Entity;
using PublicationKey = Bradano.RenreRix.Meps.JWPub.PublicationKey;

namespace Bradano.RenreRix.Services.Catalog {

	public static class CatalogEx {
		/// <summary>
		/// Fetches updates with no addenda and a filter that accepts everything, then picks the
		/// delta path only when there are at most 50 deltas, none is over 1,048,576 bytes, and
		/// their total is under half the keyframe size. For example, with a 10,000,000-byte
		/// keyframe, 20 deltas of 200,000 bytes total 4,000,000, which is under 5,000,000, so the
		/// deltas are used. It emits true for each update applied.
		/// </summary>
		public static IObservable<bool> Update(this ICatalog catalog) =>
			// Use the `DefaultIfEmpty` operator to ensure we always emit a value.
			catalog
			.FetchUpdates(Enumerable.Empty<PublicationAddendum>(), (_, __) => true)
			.Where(updates => updates != null)
			.SelectMany(updates => (updates.DeltaUpdate is IDeltaUpdate deltaUpdate && deltaUpdate.Deltas.Count() <= 50) && // ignore delta updates with a large number of deltas
				!deltaUpdate.Deltas.Any(delta => delta.DownloadSizeBytes > 1_048_576) && // ignore delta updates with any delta larger than one megabyte
				deltaUpdate.Deltas.Sum(delta => (long)delta.DownloadSizeBytes) < (long)updates.KeyframeUpdate.SizeBytes / 2 // ignore delta updates larger than half the keyframe
					? deltaUpdate.ApplyUpdate.AutoConnect().Catch<Unit, Exception>(_ => updates.KeyframeUpdate.ApplyUpdate.AutoConnect()) // try delta update, falling back on keyframe update
					: updates.KeyframeUpdate.ApplyUpdate.AutoConnect() // apply the keyframe update
			)
			.Select(_ => true)
			.DefaultIfEmpty(false);

		/// <summary>
		/// Re-emits on every Languages emission, giving null when no language has that MEPS id.
		/// </summary>
		public static IObservable<ILanguageContent?> FindLanguage(this ICatalog catalog, uint languageId) =>
			catalog.Languages.Select(languages => languages.FirstOrDefault(language => language.MepsLanguageId == languageId));

		public static IObservable<ILanguageContent?> FindLanguage(this ICatalog catalog, LanguageId languageId) =>
			catalog.FindLanguage((uint)languageId);

		public static IObservable<ILanguageContent?> FindLanguage(this ICatalog catalog, MepsLanguageIndex languageId) =>
			catalog.FindLanguage((uint)languageId);

		/// <summary>
		/// A null issue tag matches only publications whose IssueTagNumber is also null, because
		/// lifted equality treats null as equal only to null.
		/// </summary>
		public static IObservable<ICatalogPublication?> FindPublication(this IPublicationTypeSet type, string keySymbol, uint? issueTagNumber) =>
			type
			.Publications
			.Take(1)
			.Select(publications => publications.FirstOrDefault(pub => pub.KeySymbol == keySymbol && pub.IssueTagNumber == issueTagNumber));

		/// <summary>
		/// Issue tags of zero or below are treated as "no issue", that is, null.
		/// </summary>
		public static IObservable<ICatalogPublication?> FindPublication(this IPublicationTypeSet type, IPublicationKey publicationKey) =>
			type.FindPublication(publicationKey.KeySymbol, publicationKey.IssueTagNumber <= 0 ? (uint?)null : (uint?)publicationKey.IssueTagNumber);

		public static IObservable<ICatalogPublication?> FindPublication(this ICatalog catalog, IPublicationKey publicationKey, Bradano.RenreRix.Meps.Unit.PublicationType pubType) =>
			catalog.FindPublication(publicationKey.KeySymbol, (uint)publicationKey.MepsLanguage, publicationKey.IssueTagNumber <= 0 ? (uint?)null : (uint?)publicationKey.IssueTagNumber, (uint)pubType.Value);

		public static IObservable<ICatalogPublication?> FindPublication(this ICatalog catalog, IPublicationCard pubCard) =>
			catalog.FindPublication(pubCard.PublicationKey, pubCard.PublicationType);

		/// <summary>
		/// Missing languages are dropped, and Switch abandons an earlier search when a newer
		/// language emission arrives. If the language stream completes without any match,
		/// DefaultIfEmpty emits null.
		/// </summary>
		public static IObservable<ICatalogPublication?> FindPublication(this ICatalog catalog, PublicationLocation pubLocation) =>
			catalog
			.FindLanguage(pubLocation.MepsLanguage)
			.Where(language => language != null)
			.Select(language => language.FindPublicationWithKeySymbol(pubLocation.KeySymbol, pubLocation.IssueTagNumber))
			.Switch()
			.DefaultIfEmpty();

		/// <summary>
		/// The publication type string is parsed with FromString. Matching uses Symbol rather than
		/// KeySymbol, and a null issue tag on the catalog side compares as 0.
		/// </summary>
		public static IObservable<ICatalogPublication?> FindPublication(this ICatalog catalog, RefPublication refPub) =>
			catalog
			.FindLanguage(refPub.MepsLanguageIndex)
			.Where(language => language != null)
			.SelectMany(language => language.FindPublicationTypeSet((uint)Bradano.RenreRix.Meps.Unit.PublicationType.FromString(refPub.PublicationType!).Value))
			.Where(typeSet => typeSet != null)
			.SelectMany(typeSet => typeSet.Publications.Take(1))
			.Select(pubs => pubs.FirstOrDefault(pub => pub.Symbol == refPub.Symbol && pub.IssueTagNumber.GetValueOrDefault() == refPub.IssueTagNumber))
			.DefaultIfEmpty();

		/// <summary>
		/// Searches the Bibles in the card's language for one whose publication key symbol matches,
		/// and yields the first match, or null once the search completes without one.
		/// </summary>
		public static IObservable<ICatalogBible?> FindBible(this ICatalog catalog, IPublicationCard pubCard) =>
			catalog
			.FindLanguage((uint)pubCard.PublicationKey.MepsLanguage)
			.Where(language => language != null)
			.SelectMany(language => language.Bibles.Take(1))
			.SelectMany(bibles => bibles)
			.Where(bible => bible.Publication.KeySymbol == pubCard.PublicationKey.KeySymbol)
			.FirstOrDefaultAsync();

		/// <summary>
		/// Compares the type set's Id, cast to int, with the card's publication type value.
		/// </summary>
		public static IPublicationTypeSet? FindPublicationTypeSet(this IEnumerable<IPublicationTypeSet> publicationTypes, IPublicationCard card) =>
			publicationTypes.FirstOrDefault(type => (int)type.Id == card.PublicationType.Value);

		/// <summary>
		/// Keeps publications that have a convention release day number and whose
		/// general-availability date is still later than the local current time. ToList gathers
		/// matches from every type set into one emission after all of them complete.
		/// </summary>
		public static IObservable<IEnumerable<ICatalogPublication>> GetConventionReleases(this IEnumerable<IPublicationTypeSet> publicationTypes) =>
			publicationTypes
			.ToObservable()
			.SelectMany(typeSet => typeSet.Publications.Take(1))
			.SelectMany(publications => publications)
			.Where(pub => pub.GenerallyAvailableDate > DateTimeOffset.Now && pub.ConventionReleaseDayNumber is not null)
			.ToList();

		/// <summary>
		/// The non-null assertion relies on GetConventionReleases already filtering out
		/// publications without a day number.
		/// </summary>
		public static IObservable<IEnumerable<int>> GetConventionDayNumbersHavingReleases(this IEnumerable<IPublicationTypeSet> publicationTypes) =>
			publicationTypes.GetConventionReleases().Select(pubs => pubs.Select(pub => (int)pub.ConventionReleaseDayNumber!.Value));
		/// <summary>
		/// Integer division keeps the leading digits of the issue tag, so 30125 gives 3; a null tag
		/// stays null.
		/// </summary>
		public static uint? GetIssueYear(this ICatalogPublication publication) => publication.IssueTagNumber / 10_000;

		/// <summary>
		/// A missing issue tag becomes 0, which the FindPublication overloads map back to null.
		/// </summary>
		public static IPublicationKey GetPublicationKey(this ICatalogPublication publication) =>
			new PublicationKey((int)publication.MepsLanguageId, publication.KeySymbol, (int)(publication.IssueTagNumber ?? 0));

		/// <summary>
		/// Returns null when no type set in the first snapshot has the requested id.
		/// </summary>
		public static IObservable<IPublicationTypeSet?> FindPublicationTypeSet(this ILanguageContent languageSet, uint publicationType) =>
			languageSet
			.PublicationTypes
			.Take(1)
			.Select(typeSets => typeSets.FirstOrDefault(typeSet => typeSet.Id == publicationType));

		/// <summary>
		/// At each stage where the language or the type set is missing, Observable.Return(null) is
		/// substituted, so the result still emits null instead of completing empty.
		/// </summary>
		static IObservable<ICatalogPublication?> FindPublication(this ICatalog catalog, string keySymbol, uint mepsLanguageId, uint? issueTagNumber, uint pubType) =>
			catalog
			.FindLanguage(mepsLanguageId)
			.SelectMany(languageSet => languageSet?.FindPublicationTypeSet(pubType) ?? Observable.Return<IPublicationTypeSet?>(null))
			.SelectMany(typeSet => typeSet?.Publications.Take(1).Select(publications => publications.FirstOrDefault(pub => pub.KeySymbol == keySymbol && pub.IssueTagNumber == issueTagNumber)) ?? Observable.Return<ICatalogPublication?>(null));
	}

}
