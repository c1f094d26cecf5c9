/*
 * Builds a compact thumbnail strip from a marker's references, keeping only those whose
 * ReferenceType is Image. With three or fewer images, all of them become thumbnails. With more
 * than three, two thumbnails are shown, followed by an overflow tile that displays the third image
 * and a "+N" count. Each tile runs its marker's Load when it is constructed and copies ImagePath
 * into Thumbnail once Load emits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Bradano.RenreRix.App.Player.Markers;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class ImageReferencesPreviewViewModel : ReactiveObject, IReferencesPreviewViewModel
    {
        public IReferencePreviewOverflowViewModel OverflowItem { get; }
        public ObservableCollection<IReferencePreviewItemViewModel> Thumbnails { get; }
        public bool HasOverflow { get; }

        public ImageReferencesPreviewViewModel(
            IEnumerable<IMediaMarkerViewModel> references,
            ReactiveCommand<Unit, Unit> toggleShowReferences)
        {
            var items = references
                .Where(reference => reference.ReferenceType == MediaReferenceType.Image)
                .ToList();

            // The overflow item is built from the full list before the list is truncated, because
            // it needs the total count and the element at index 2. For example, five images give
            // two thumbnails and an overflow labelled "+3" showing the third image. Exactly three
            // images give three thumbnails and no overflow.
            if (items.Count > 3)
            {
                HasOverflow = true;
                OverflowItem = new ReferenceOverflowViewModel(items, toggleShowReferences);
                items = items.Take(2).ToList();
            }
            else
            {
                HasOverflow = false;
                items = items.Take(3).ToList();
            }

            Thumbnails = new ObservableCollection<IReferencePreviewItemViewModel>(
                items.Select(image => new ReferencePreviewItemViewModel(image))
            );
        }

        private sealed class ReferencePreviewItemViewModel : ReactiveObject, IReferencePreviewItemViewModel
        {
            public ReferencePreviewItemViewModel(IMediaMarkerViewModel reference)
            {
                GoToReference = reference.GoToMarker;

                // Execute returns a cold observable, and Subscribe is what starts Load. Thumbnail
                // is set when Load emits, by which time the marker has already filled ImagePath.
                reference.Load.Execute().Subscribe(_ => Thumbnail = reference.ImagePath);
            }

            [Reactive] public string Thumbnail { get; private set; }
            public ReactiveCommand<Unit, Unit> GoToReference { get; }
        }

        private sealed class ReferenceOverflowViewModel : ReactiveObject, IReferencePreviewOverflowViewModel
        {
            public string RemainingItemsLabel { get; }
            [Reactive] public string Thumbnail { get; private set; }
            public ReactiveCommand<Unit, Unit> ToggleShowReferences { get; }

            public ReferenceOverflowViewModel(IReadOnlyList<IMediaMarkerViewModel> references, ReactiveCommand<Unit, Unit> toggleShowReferences)
            {
                // The two leading images are shown as thumbnails, so the count covers every image
                // from the third one onward, including the image shown on this tile.
                RemainingItemsLabel = $"+{references.Count - 2}";
                ToggleShowReferences = toggleShowReferences;
                var overflowReference = references[2];

                overflowReference.Load.Execute().Subscribe(_ => Thumbnail = overflowReference.ImagePath);
            }
        }
    }
}
