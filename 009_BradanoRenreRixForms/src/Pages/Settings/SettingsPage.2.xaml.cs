/*
 * Builds the settings page in code rather than markup: InitializeComponent creates the controls,
 * binds their texts, commands, toggles and visibility to paths named after SettingsViewModel
 * members, and stacks them in one scrolling column. Three static helpers build the headings,
 * tappable items and switch rows, and the bindings resolve only once a binding context is set.
 */
using Bradano.RenreRix.App.ViewModels.Settings;
using Bradano.RenreRix.Forms.Views.Settings;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Pages.Settings
{
    public partial class SettingsPage : ContentPage
    {
        private void InitializeComponent()
        {
            this.SetBinding(TitleProperty, nameof(SettingsViewModel.Title));

            CreateBackupView = CreateItemView(nameof(SettingsViewModel.CreateBackupLabel), null, nameof(SettingsViewModel.CreateBackup));
            CreateBackupView.SetBinding(SettingsItemView.IsBusyProperty, nameof(SettingsViewModel.CreateBackupIsRunning));

            RestoreBackupView = CreateItemView(nameof(SettingsViewModel.RestoreBackupLabel), null, nameof(SettingsViewModel.RestoreBackup));
            RestoreBackupView.SetBinding(SettingsItemView.IsBusyProperty, nameof(SettingsViewModel.RestoreBackupIsRunning));

            StorageLocationView = CreateItemView(nameof(SettingsViewModel.DownloadVideosToLabel), nameof(SettingsViewModel.CurrentStorageLocation), nameof(SettingsViewModel.SwitchStorageLocation));
            StorageLocationView.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.ShouldShowStorageOptions));

            var stopAllDownloadsButton = new Button();
            stopAllDownloadsButton.SetBinding(Button.TextProperty, nameof(SettingsViewModel.StopAllDownloadsButtonLabel));
            stopAllDownloadsButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.StopAllDownloads));

            var stoppingAllDownloadsIndicator = new ActivityIndicator();
            stoppingAllDownloadsIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(SettingsViewModel.CurrentlyStoppingAllDownloads));
            stoppingAllDownloadsIndicator.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.CurrentlyStoppingAllDownloads));

            var videoDisplaySection = new StackLayout
            {
                Children =
                {
                    CreateHeading(nameof(SettingsViewModel.VideoDisplayHeading)),
                    CreateSwitchItem(nameof(SettingsViewModel.PlayOnSecondDisplayLabel), null, nameof(SettingsViewModel.ShouldPlayOnSecondDisplay))
                }
            };
            videoDisplaySection.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.IsProjectionSupported));

            PlaylistsStartActionView = CreateItemView(nameof(SettingsViewModel.StartActionLabel), nameof(SettingsViewModel.CurrentStartAction), nameof(SettingsViewModel.ChangeStartAction));
            PlaylistsDefaultEndActionView = CreateItemView(nameof(SettingsViewModel.DefaultEndActionLabel), nameof(SettingsViewModel.CurrentDefaultEndAction), nameof(SettingsViewModel.ChangeDefaultEndAction));

            var openSourceLicensesLabel = new Label();
            openSourceLicensesLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.OpenSourceLicensesLabel));

            CatalogView = new SettingsItemView();

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        CreateHeading(nameof(SettingsViewModel.BackupAndRestoreHeading)),
                        CreateBackupView,
                        RestoreBackupView,
                        CreateHeading(nameof(SettingsViewModel.StreamingAndDownloadsHeading)),
                        CreateSwitchItem(nameof(SettingsViewModel.OfflineModeLabel), nameof(SettingsViewModel.OfflineModeDetailText), nameof(SettingsViewModel.OfflineModeEnabled)),
                        CreateSwitchItem(nameof(SettingsViewModel.StreamOverCellularLabel), nameof(SettingsViewModel.MayResultInDataChargesText), nameof(SettingsViewModel.CanStreamOverCellular)),
                        CreateSwitchItem(nameof(SettingsViewModel.DownloadOverCellularLabel), nameof(SettingsViewModel.MayResultInDataChargesText), nameof(SettingsViewModel.CanDownloadOverCellular)),
                        StorageLocationView,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { stopAllDownloadsButton, stoppingAllDownloadsIndicator }
                        },
                        videoDisplaySection,
                        CreateHeading(nameof(SettingsViewModel.PlaylistsHeading)),
                        PlaylistsStartActionView,
                        PlaylistsDefaultEndActionView,
                        CatalogView,
                        CreateHeading(nameof(SettingsViewModel.LegalHeading)),
                        openSourceLicensesLabel
                    }
                }
            };
        }

        private static Label CreateHeading(string textPath)
        {
            var heading = new Label { FontAttributes = FontAttributes.Bold };
            heading.SetBinding(Label.TextProperty, textPath);
            return heading;
        }

        private static SettingsItemView CreateItemView(string titlePath, string detailPath, string commandPath)
        {
            var itemView = new SettingsItemView();
            itemView.SetBinding(SettingsItemView.TitleProperty, titlePath);
            // A null detail path leaves Detail unbound, as for both backup items.
            if (detailPath != null)
            {
                itemView.SetBinding(SettingsItemView.DetailProperty, detailPath);
            }
            itemView.SetBinding(SettingsItemView.CommandProperty, commandPath);
            return itemView;
        }

        private static View CreateSwitchItem(string labelPath, string detailPath, string valuePath)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, labelPath);

            // FillAndExpand gives the text column the spare width, which pushes the switch to the
            // row's right edge.
            var texts = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { label }
            };

            // The smaller detail label is added only when a path is given, so such rows show just
            // the label beside the switch.
            if (detailPath != null)
            {
                var detail = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                detail.SetBinding(Label.TextProperty, detailPath);
                texts.Children.Add(detail);
            }

            var toggle = new Switch { VerticalOptions = LayoutOptions.Center };
            toggle.SetBinding(Switch.IsToggledProperty, valuePath);

            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { texts, toggle }
            };
        }
    }
}
