using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Plugins;
using Xamarin.Forms;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class FormsUiTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        public FormsUiTests()
        {
            Forms.Init(Android.App.Application.Context, null);
        }

        private static Task<T> OnMainThread<T>(Func<T> func) => Device.InvokeOnMainThreadAsync(func);

        private static Task OnMainThread(Action action) => Device.InvokeOnMainThreadAsync(action);

        private static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => Descendants(child).Prepend(child));

        /// <summary>The page shown on top of the application's modal stack, once there is one.</summary>
        private static async Task<Page> ShownDialogAsync()
        {
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < Wait)
            {
                var top = await OnMainThread(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault());
                if (top != null)
                {
                    return top;
                }

                await Task.Delay(20);
            }

            throw new TimeoutException("No dialog was shown.");
        }

        private static Button ButtonOf(Page page, string text) =>
            Descendants(page).OfType<Button>().Single(button => button.Text == text);

        [Fact]
        public async Task DialogsShowOverTheMainPageAndAnswerWhatTheUserDid()
        {
            await OnMainThread(() => Application.Current = new Application { MainPage = new ContentPage() });

            var alert = Dialogs.AlertAsync("No internet", "Connect and try again.", "OK");
            var alertPage = await ShownDialogAsync();
            Assert.Contains(Descendants(alertPage).OfType<Label>(), label => label.Text == "Connect and try again.");
            await OnMainThread(() => ((IButtonController)ButtonOf(alertPage, "OK")).SendClicked());
            await alert.WaitAsync(Wait);
            Assert.Empty(await OnMainThread(() => Application.Current.MainPage.Navigation.ModalStack));

            // Accept follows the text-changed callback; the result carries the text and the button.
            var entry = Dialogs.EntryAsync(EntryDialog.Create().SetTitle("Create a playlist").SetPlaceholder("Name")
                .SetAcceptButton("Create").SetCancelButton("Cancel")
                .SetOnTextChanged(args => args.IsValid = !string.IsNullOrWhiteSpace(args.Value)));
            var entryPage = await ShownDialogAsync();
            var create = ButtonOf(entryPage, "Create");
            Assert.False(await OnMainThread(() => create.IsEnabled));
            await OnMainThread(() => Descendants(entryPage).OfType<Entry>().Single().Text = "Mix");
            Assert.True(await OnMainThread(() => create.IsEnabled));
            await OnMainThread(() => ((IButtonController)create).SendClicked());
            var entered = await entry.WaitAsync(Wait);
            Assert.True(entered.Accepted);
            Assert.Equal("Mix", entered.Text);

            // The back button dismisses a confirm dialog: no button, not accepted.
            var confirm = Dialogs.ConfirmAsync(ConfirmDialog.Create().SetTitle("Delete").SetAcceptButton("OK").SetCancelButton("Cancel"));
            var confirmPage = await ShownDialogAsync();
            await OnMainThread(() => confirmPage.SendBackButtonPressed());
            var confirmed = await confirm.WaitAsync(Wait);
            Assert.True(confirmed.Dismissed);
            Assert.False(confirmed.Accepted);
        }
    }
}
