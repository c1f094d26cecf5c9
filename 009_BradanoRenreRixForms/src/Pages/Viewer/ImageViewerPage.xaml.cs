/*
 * Shows an image viewer page with a toolbar action that opens a playlist selector popup, and
 * toggles system UI flags when the viewer reports a visibility change. The visibility subscription
 * lives in a disposable bag that Dispose releases, while the back button restores the flags set at
 * construction.
 */
using Rg.Plugins.Popup.Services;

using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using ReactiveUI;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Player.Images;
using Bradano.RenreRix.App.Playlists;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Forms.Markup;
using Bradano.RenreRix.Forms.Pages.Playlists;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bradano.RenreRix.Forms.Pages.Viewer
{
  public partial class ImageViewerPage : ContentPage, IDisposable
  {
    private readonly CompositeDisposable _disposable = new CompositeDisposable();
    public ImageViewerPage()
    {
      this.InitializeComponent();
      this.ToolbarItems.Add(new ToolbarItem(AppResources.action_add_to_playlist, "appbar_add_to_playlist_white.png".ToPlatformPath(false), () =>
      {
        // Without a binding context of the image viewer type, tapping the action does nothing.
        if (!(this.BindingContext is IImageViewerViewModel bindingContext))
          return;
        // Subscribing is what runs the command; the selector starts loading its children, without
        // waiting, before the popup is pushed on the main thread.
        bindingContext.AddToPlaylistCommand.Execute().ObserveOn(RxApp.MainThreadScheduler).Do(selectorVm => selectorVm.LoadChildrenAsync()).Select(selectorVm => PopupNavigation.Instance.PushAsync(new PlaylistSelectorPage()
        {
          BindingContext = selectorVm
        })).Subscribe();
      }, ToolbarItemOrder.Default, 0));
      PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);
      // Flips SystemUiHidden: when it is set, the result clears it and NavigationBarTransparent;
      // otherwise it sets both. KeepScreenOn is on either way.
      this.Viewer.ViewerEvents.Where(ev => ev == global::Bradano.Meps.XPlat.Media.Models.ViewerEvent.UiVisibilityChanged).Select(_ => PageProperties.GetPageFlags(this).HasFlag(PageFlags.SystemUiHidden)).Subscribe(hidden => PageProperties.SetPageFlags(this, hidden ? PageFlags.NavigationBarOverlaid | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent | PageFlags.KeepScreenOn : PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent | PageFlags.SystemUiHidden | PageFlags.KeepScreenOn)).DisposeWith(this._disposable);
    }

    public void Dispose() => this._disposable.Dispose();

    protected override bool OnBackButtonPressed()
    {
      // Clears SystemUiHidden and KeepScreenOn before leaving the page.
      PageProperties.SetPageFlags(this, PageFlags.NavigationBarOverlaid | PageFlags.NavigationBarTransparent | PageFlags.TabBarOverlaid | PageFlags.TabBarTransparent);
      return base.OnBackButtonPressed();
    }
  }
}
