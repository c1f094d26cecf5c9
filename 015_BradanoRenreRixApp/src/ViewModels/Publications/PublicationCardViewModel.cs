/*
 * Presents one publication as a library card with a tile image, a context title and an age label.
 * One factory builds a card from a catalog entry, which supplies a remote tile and a published
 * age; the other builds one for a sideload, which has neither. The constructor watches the
 * publication's installation state and re-picks Image on each emission: an installed tile first,
 * then a non-generic remote tile, then a gray type placeholder. Dispose ends that watch.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.App.Services.MepsUnit;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;
using Bradano.RenreRix.Services.Meps.Images;
using static Bradano.RenreRix.App.Strings.PublicationStringMapping;

namespace Bradano.RenreRix.App.ViewModels.Publications;

public sealed class PublicationCardViewModel :
    ReactiveObject, IPublicationCardViewModel
{
    private readonly CompositeDisposable _disposables = new();

    [Reactive] public string? Image { get; private set; } = "pub_type_placeholder_gray.png";

    public string? ContextTitle { get; }

    public string AgeLabel { get; }

    public IPublicationItemViewModel Publication { get; }

    public static PublicationCardViewModel FromCatalogedPublication(
        ICatalogPublication catalogItem,
        IInstallationTracker installer,
        IImageLocatorService imageLocator,
        IPublicationItemViewModel publicationItem) => new(
            catalogItem.GetPublicationKey(),
            (int)catalogItem.PublicationTypeId,
            publicationItem,
            installer,
            imageLocator,
            imageLocator.LocateImage(catalogItem, TileImage.LibraryItem),
            LibraryItemFormatting.GetAgeLabel(GetPublishedDate(catalogItem).DateTime, DateTime.UtcNow));

    /// <summary>
    /// Without catalog data, the remote tile observable yields null and the age label is empty, so
    /// only an installed tile or the type placeholder can fill Image.
    /// </summary>
    public static PublicationCardViewModel FromUncatalogedSideload(
        IPublicationCard publicationCard,
        IInstallationTracker installer,
        IImageLocatorService imageLocator,
        IPublicationItemViewModel publicationItem) => new(
            publicationCard.PublicationKey,
            publicationCard.PublicationType.Value,
            publicationItem,
            installer,
            imageLocator,
            Observable.Return<string?>(null),
            string.Empty);

    private PublicationCardViewModel(
        IPublicationKey publicationKey,
        int publicationTypeId,
        IPublicationItemViewModel publicationItem,
        IInstallationTracker installer,
        IImageLocatorService imageLocator,
        IObservable<string?> remoteTileImage,
        string publishedAge)
    {
        Publication = publicationItem;
        AgeLabel = publishedAge;
        // An issue title wins. Otherwise the mapped type name is used, or null when the type id is
        // not in the map.
        ContextTitle = publicationItem.IssueTitle ?? (PublicationTypeMap.ContainsKey(publicationTypeId)
            ? PublicationTypeMap[publicationTypeId]
            : null);

        // Replay(1) plus Connect subscribes to the tracker once and keeps the latest installation
        // state, so the subscription below still sees a value that arrived first. The connection
        // lasts until Dispose.
        var publicationCardObservable = installer.TrackInstallation(publicationKey).Replay(1);
        publicationCardObservable.Connect().DisposeWith(_disposables);
        // Each emission starts its own async lookup whose task is discarded, and each lookup sets
        // Image when it completes.
        publicationCardObservable.Select(async pubCard =>
        {
            if (pubCard is { } i
                && await imageLocator.LocateImage(i, TileImage.LibraryItem) is { } tileImagePath)
            {
                Image = tileImagePath;
            }
            // A remote tile image might have been provided
            else if (await remoteTileImage is { } remoteTileImagePath
                && !ImageLocatorService.IsGenericTile(Path.GetFileName(remoteTileImagePath)))
            {
                Image = remoteTileImagePath;
            }
            else
            {
                Image = PublicationTypeEx.GetPubTypeImage(publicationTypeId, "_gray");
            }
        }).Subscribe();
    }

    public void Dispose() => _disposables.Dispose();

    /// <summary>
    /// Uses the later of the general availability date and the cataloging date. With no
    /// availability date, or one on or before cataloging, CatalogedOn is used; an availability date
    /// two days after cataloging is used instead.
    /// </summary>
    private static DateTimeOffset GetPublishedDate(ICatalogPublication catalogItem) =>
        !catalogItem.GenerallyAvailableDate.HasValue
            || catalogItem.GenerallyAvailableDate.Value.CompareTo(catalogItem.CatalogedOn) <= 0
        ? catalogItem.CatalogedOn
        : catalogItem.GenerallyAvailableDate.Value;
}
