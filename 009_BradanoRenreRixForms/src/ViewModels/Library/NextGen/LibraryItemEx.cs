/*
 * Extension methods that work out a library item's starting state, build view models from library
 * items, and group publications by attribute for display. Image lookups for local and remote items
 * both start on one shared scheduler that limits how many run at once, and a placeholder file is
 * used when no image is found. Grouping sorts first and then groups; because GroupBy keeps
 * first-seen order, groups follow the attribute map's sort order, with items inside each group
 * ordered by issue tag number and then title.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bradano.RenreRix.Core;
using Bradano.RenreRix.Core.Helpers.Scheduler;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core.Primitives;
using Bradano.RenreRix.Forms.Services.MepsUnit;
using Bradano.RenreRix.Forms.Strings;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen {
	public static class LibraryItemEx {
		/// <summary>
		/// Static and shared by both locate methods, so the limit of twice the processor count
		/// applies across every item in the process, not per call.
		/// </summary>
		private static readonly TaskScheduler ImageLoadThrottlingScheduler =
			new LimitedConcurrencyLevelTaskScheduler(Environment.ProcessorCount * 2);

		/// <summary>
		/// Out-of-date is checked before local, so a local item that needs an update reports
		/// LocalUpdatable. A null item skips those checks, matches no type pattern below and
		/// returns Remote.
		/// </summary>
		internal static async Task<LibraryItemLogicalState> GetInitialStateAsync(
			this ILibraryItem libraryItem, ILibraryInstallationService libraryInstallationService) {
			if (libraryItem != null) {
				if (libraryItem.IsOutOfDate) {
					return LibraryItemLogicalState.LocalUpdatable;
				}

				if (libraryItem.IsLocal) {
					return LibraryItemLogicalState.Local;
				}
			}

			switch (libraryItem) {
				// Both cases share one return, and the download service is only asked when the key
				// is non-null; an item with a null key falls through to Remote.
				case ILibraryMediaItem libraryMediaItem
					when libraryMediaItem.MediaKey is { } mediaKey && await libraryInstallationService
						.IsWithDownloadServiceAsync(mediaKey.ToString()):
				case ILibraryPublicationItem libraryPublicationItem
					when libraryPublicationItem.PublicationKey is { } publicationKey && await libraryInstallationService
						.IsWithDownloadServiceAsync(publicationKey.ToString()):
					return LibraryItemLogicalState.Downloading;
				default:
					return LibraryItemLogicalState.Remote;
			}
		}

		internal static string GetLocalizedLanguageName(this ILibraryItem libraryItem, IMepsUnit mepsUnit) {
			return mepsUnit.GetLocalizedUiLanguageName(mepsUnit.GetLanguage(libraryItem.MepsLanguage));
		}

		/// <summary>
		/// View models are awaited one at a time in input order; items that are neither publication
		/// nor media items are dropped without error.
		/// </summary>
		internal static async Task<IEnumerable<ILibraryItemViewModel>> CreateViewModelsAsync<T>(
			this IEnumerable<T> libraryItems, SizeF desiredImageSize) where T : ILibraryItem {
			var models = new List<ILibraryItemViewModel>();

			foreach (T libraryItem in libraryItems) {
				switch (libraryItem) {
					case ILibraryPublicationItem publicationItem:
						models.Add(await LibraryPublicationItemViewModel.CreateAsync(publicationItem,
							desiredImageSize));
						break;
					case ILibraryMediaItem mediaItem:
						models.Add(await LibraryMediaItemViewModel.CreateAsync(mediaItem, desiredImageSize));
						break;
				}
			}

			return models;
		}

		internal static async Task<IEnumerable<ILibraryPublicationItemViewModel>> CreateLanguageViewModelsAsync(
			this IEnumerable<ILibraryPublicationItem> libraryPublicationItems) {
			var publicationItems = new List<ILibraryPublicationItemViewModel>();
			foreach (ILibraryPublicationItem libraryPublicationItem in libraryPublicationItems) {
				publicationItems.Add(
					await LibraryPublicationItemViewModel.CreateForLanguageAsync(libraryPublicationItem));
			}

			// Languages are ordered by ordinal comparison of their names after StripPunctuation,
			// so the comparison is by character code and is case-sensitive.
			return publicationItems.OrderBy(
				q => q.LanguageName,
				Comparer<string>.Create((t1, t2) =>
					string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())));
		}

		internal static async Task<IEnumerable<ListGroup<ILibraryItemViewModel>>> CreateViewModelsByAttributeAsync(
			this IEnumerable<ILibraryPublicationItem> libraryPublicationItems, SizeF desiredImageSize) {
			var publicationGroupings = libraryPublicationItems.LocalizeGroupingsAndSort();
			var groups = new List<ListGroup<ILibraryItemViewModel>>();

			// The group title is the first element of the key, which is null for the group of
			// unmapped attributes.
			foreach (var group in publicationGroupings) {
				groups.Add(new ListGroup<ILibraryItemViewModel>(
					await group.CreateViewModelsAsync(desiredImageSize)) {
					Title = group.Key.Item1
				});
			}

			return groups;
		}

		internal static IEnumerable<IGrouping<(string, int), ILibraryPublicationItem>> LocalizeGroupingsAndSort(
			this IEnumerable<ILibraryPublicationItem> libraryItems) {
			return libraryItems
				.OrderBy(q => {
					// Only the last attribute decides placement. Items with no attributes or an
					// unmapped one get int.MinValue, so they sort no later than any mapped item.
					var actualAttribute = q.Attributes?.LastOrDefault() ?? string.Empty;
					return FormattedUIStrings.PublicationAttributeMap.TryGetValue(actualAttribute, out var tuple)
						? tuple.sortOrder
						: int.MinValue;
				})
				.ThenBy(q => q.PublicationKey?.IssueTagNumber ?? 0)
				.ThenBy(q => q.Title, Comparer<string>.Create((t1, t2) =>
						string.CompareOrdinal(t1.StripPunctuation(), t2.StripPunctuation())))
				.GroupBy(q => {
					// The key comes from the same map lookup as the sort key, so each group is
					// contiguous and all unmapped items collapse into a single (null,
					// int.MinValue) group.
					var actualAttribute = q.Attributes?.LastOrDefault() ?? string.Empty;
					return FormattedUIStrings.PublicationAttributeMap.TryGetValue(actualAttribute, out var tuple)
						? tuple
						: (null, int.MinValue);
				});
		}

		internal static Task<ImageSource> LocateLocalImageSourceAsync(
			this ILibraryPublicationItem libraryPublicationItem, SizeF desiredImageSize,
			string placeholderImagePath, IImageLocatorService imageLocatorService) {
			async Task<ImageSource> LocateImageSource() {
				var imageFile =
					await imageLocatorService.LocateImageAsync(libraryPublicationItem.PublicationCard,
						desiredImageSize).ConfigureAwait(false);

				if (imageFile != null) {
					var locatedUriImageSource = await imageFile.LoadImageSourceAsync().ConfigureAwait(false);
					if (locatedUriImageSource != null) {
						return locatedUriImageSource;
					}
				}

				// Either no image was located or it could not be loaded.
				// Default to a placeholder image.
				return ImageSource.FromFile(placeholderImagePath);
			}

			// StartNew with an async delegate returns a nested task, and Unwrap yields the inner
			// one. Because the awaits use ConfigureAwait(false), only the part before the first
			// await runs on the throttling scheduler.
			return Task.Factory.StartNew(LocateImageSource, CancellationToken.None, TaskCreationOptions.None,
				ImageLoadThrottlingScheduler).Unwrap();
		}

		internal static Task<(ImageSource imageSource, bool isMissing)> LocateRemoteImageSourceAsync(
			this ILibraryItem libraryItem, SizeF desiredImageSize, string placeholderImagePath,
			IImageLocatorService imageLocatorService) {
			async Task<(ImageSource imageSource, bool isMissing)> LocateCachedImageSource() {
				var locatedUri =
					await imageLocatorService.LocateImageAsync(libraryItem, desiredImageSize).ConfigureAwait(false);
				// The flag is true when a URI was located and false when the placeholder is
				// returned.
				return locatedUri != null
					? (ImageSource.FromUri(locatedUri), true)
					: (ImageSource.FromFile(placeholderImagePath), false);
			}

			return Task.Factory.StartNew(LocateCachedImageSource, CancellationToken.None, TaskCreationOptions.None,
				ImageLoadThrottlingScheduler).Unwrap();
		}

		/// <summary>
		/// Any exception from reading is swallowed and null is returned, which sends the caller to
		/// the placeholder image.
		/// </summary>
		private static async Task<ImageSource> LoadImageSourceAsync(this IFile file) {
			try {
				if (file != null) {
					var bytes = await file.ReadAllBytesAsync().ConfigureAwait(false);
					if (bytes != null) {
						// The bytes are captured, so every call of the stream factory gets a fresh
						// MemoryStream over the same array.
						return ImageSource.FromStream(() => new MemoryStream(bytes));
					}
				}
			} catch {
				// ignored
			}

			return null;
		}
	}
}
