/*
 * Runs the player's share-file command while showing each share request it raises, scrolls the
 * media markers list to a marker, closes the share-position prompt on its first request, and fades
 * the title and markers overlays to match the controls. handleScrims awaits the title fade before
 * it starts the markers fade.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using ReactiveUI;
using Bradano.RenreRix.App;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;
using Bradano.RenreRix.Core;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.Meps.MepsUnit;
using Bradano.Meps.XPlat.Media;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.Meps.XPlat.Media.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lottie.Forms;
using Microsoft.AppCenter.Analytics;
using Plugin.Settings.Abstractions;
using Bradano.Meps.PubMedia;
using Bradano.Meps.XPlat.Core.FileBrokerage;
using Xamarin.Forms.Internals;

namespace Bradano.RenreRix.Forms.Pages.Player
{
  public partial class PlayerPage
  {
    private async Task handleShareFile(IPlayerViewModel viewModel)
    {
      // The using block disposes the subscription once Execute completes, so only requests raised
      // while the command runs open the share UI.
      using (viewModel.CurrentItem.ShareFileRequested.Subscribe(shareViewModel => ShareHelper.Show(shareViewModel, this)))
        await viewModel.CurrentItem.ShareFile.Execute();
    }

    private async Task scrollToReference(IPlayerViewModel viewModel, IMediaMarkerViewModel addedReference)
    {
      // Last throws unless at least one non-reference marker exists; only that marker's references
      // are checked.
      IMediaMarkerViewModel markerViewModel = viewModel.MarkersViewModel.ChildViewModels.Last(marker => !marker.IsReference);
      if (!markerViewModel.HasReferences)
        return;
      IEnumerable<IMediaMarkerViewModel> references = await markerViewModel.References;
      // The scroll happens only when the added reference belongs to that marker, and it is
      // animated with the marker at the top.
      if (!references.Contains(addedReference))
        return;
      this.MediaMarkersList.ScrollTo(markerViewModel, null, ScrollToPosition.Start, true);
    }

    private void scrollToFirstReference(IMediaMarkerViewModel firstMarker, Unit _)
    {
      // The Unit argument is ignored; the marker is centered without animation.
      this.MediaMarkersList.ScrollTo(firstMarker, null, ScrollToPosition.Center, false);
    }
    
    /// <summary>
    /// Subscribes to the prompt's SharePositionRequested for one notification only: the first request
    /// runs the prompt's Cancel command to close it, then ends its own subscription. The returned
    /// handle lets the caller end it earlier.
    /// </summary>
    private IDisposable handleShareLinkPrompt(IPlayerViewModel viewModel, IShareCurrentPositionPromptViewModel sharePositionPrompt)
    {
      // Declared before Subscribe so the handler can reach the handle and dispose its own
      // subscription.
      IDisposable shareLinkRequestedConnection = null;
      shareLinkRequestedConnection = sharePositionPrompt.SharePositionRequested.Subscribe(_ =>
      {
        // Execute returns an observable that does nothing until subscribed, so the empty Subscribe
        // is what runs Cancel.
        sharePositionPrompt.Cancel.Execute().Subscribe();
        shareLinkRequestedConnection.Dispose();
      });
      return shareLinkRequestedConnection;
    }

    /// <summary>
    /// Brings a scrim to the controls' current visibility.
    /// </summary>
    private Task handleScrim(Func<bool, Task> showScrim)
    {
      // _controlsVisible is read at each call, so the markers scrim gets the value current after
      // the title fade finishes.
      return showScrim(_controlsVisible);
    }

    private async Task handleScrims(IPlayerViewModel viewModel)
    {
      await handleScrim(async (bool isVisible) =>
      {
        if (isVisible)
        {
          // The view is shown before fading in so the fade is seen; on hide the order reverses so
          // the fade-out completes before the view disappears.
          TitleScrim.IsVisible = true;
          await TitleScrim.FadeTo(1, ControlsFadeDuration);
        } 
        else
        {
          await TitleScrim.FadeTo(0, ControlsFadeDuration);
          TitleScrim.IsVisible = false;
        }
      });
      
      await handleScrim(async (bool isVisible) =>
      {
        // Without media markers the markers overlay is left untouched for both showing and hiding.
        if (!viewModel.HasMediaMarkers)
          return;
        
        if (isVisible)
        {
          MediaMarkers.IsVisible = true;
          await MediaMarkers.FadeTo(1, ControlsFadeDuration);
        } 
        else
        {
          await MediaMarkers.FadeTo(0, ControlsFadeDuration);
          MediaMarkers.IsVisible = false;
        }
      });
    }
  }
}
