/*
 * Picks the cell template for each playlist row: rows still being imported get
 * PendingImportTemplate, and all others get PlaylistItemTemplate.
 */
using System;
using Bradano.RenreRix.App.Playlists;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Playlists
{
    public sealed class PlaylistItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate PlaylistItemTemplate { get; set; }

        public DataTemplate PendingImportTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Any item that is not an IPlaylistItemViewModel throws instead of falling back to a
            // template.
            if (item is not IPlaylistItemViewModel vm)
            {
                throw new ArgumentException("Expected IPlaylistItemViewModel for template selector.");
            }

            if (!vm.IsPendingImport)
            {
                return PlaylistItemTemplate;
            }

            return PendingImportTemplate;
        }
    }
}
