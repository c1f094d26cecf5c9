using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Pages.Playlists
{
    /// <summary>
    /// The add-or-replace popup of a playlist: its title, glyph and tip over two choices, replacing
    /// every item (the curated description and the global confirm button) or adding to the items
    /// (the add title and the confirm button). A choice closes the popup and then runs; a tap
    /// outside closes it with no choice. Initialize builds the content before the popup is shown.
    /// </summary>
    public sealed class PlaylistAction : PopupPage
    {
        private readonly string _title;
        private readonly string _addTitle;
        private readonly string _tip;
        private readonly string _replaceDescription;
        private readonly string _glyph;
        private readonly Func<Task> _replaceChoice;
        private readonly string _confirmAction;
        private readonly string _globalConfirmAction;
        private readonly Func<Task> _addChoice;

        public PlaylistAction(string title, string addTitle, string tip, string replaceDescription, string glyph, Func<Task> replaceChoice, string confirmAction, string globalConfirmAction, Func<Task> addChoice)
        {
            _title = title;
            _addTitle = addTitle;
            _tip = tip;
            _replaceDescription = replaceDescription;
            _glyph = glyph;
            _replaceChoice = replaceChoice;
            _confirmAction = confirmAction;
            _globalConfirmAction = globalConfirmAction;
            _addChoice = addChoice;
        }

        public void Initialize()
        {
            Title = _title;
            Content = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(24),
                Content = new StackLayout
                {
                    Children =
                    {
                        new Label { Text = _title, FontAttributes = FontAttributes.Bold },
                        new Image { Source = _glyph },
                        new Label { Text = _tip },
                        new Label { Text = _replaceDescription },
                        ChoiceButton(_globalConfirmAction, _replaceChoice),
                        new Label { Text = _addTitle },
                        ChoiceButton(_confirmAction, _addChoice)
                    }
                }
            };
        }

        private Button ChoiceButton(string text, Func<Task> choice) =>
            new Button
            {
                Text = text,
                Command = new Command(async () =>
                {
                    await PopupNavigation.Instance.RemovePageAsync(this);
                    await choice();
                })
            };
    }
}
