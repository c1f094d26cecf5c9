/*
 * Extension methods that turn option-menu view models into popups, show them through an
 * IPopupService anchored to a toolbar item, a page or a view, and then run the command for the
 * result. Options map to buttons in order, so the returned index points straight back into
 * menu.Options. Simple menus run Dismiss when no index comes back, while selected-option menus
 * then run nothing.
 */
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services.Popup {
  public static class PopupHelper {
    public static async Task Show(this IPopupService popupService, ISelectedOptionMenuViewModel menu, IPageController anchor, int anchorToolbarItemIndex) {
      // A selected option is marked with PopupButtonType.Selected and every other option gets the
      // enum's default value.
      var selectedIndex = await popupService.Show(new Popup(
        menu.Options.Select(option => new PopupButton(option.Text, option.Selected ? PopupButtonType.Selected : default)).ToList(),
        title: menu.Title
      ), anchor, anchorToolbarItemIndex);

      // A null index runs no command here, unlike the simple-menu overloads.
      if (selectedIndex is int index) await menu.Options[index].Select.Execute();
    }

    public static async Task Show(this IPopupService popupService, ISimpleOptionMenuViewModel menu, IPageController anchor, int anchorToolbarItemIndex) {
      var selectedIndex = await popupService.Show(new Popup(
        menu.Options.Select(option => new PopupButton(option.Text, option.Destructive ? PopupButtonType.Destructive : default)).ToList(),
        title: menu.Title
      ), anchor, anchorToolbarItemIndex);

      // Exactly one command runs: the chosen option's Select, or Dismiss when the index is null.
      await (selectedIndex is int index
        ? menu.Options[index].Select.Execute()
        : menu.Dismiss.Execute());
    }

    public static async Task Show(this IPopupService popupService, ISelectedOptionMenuViewModel menu, Page popupPage) {
      var selectedIndex = await popupService.Show(new Popup(
        menu.Options.Select(option => new PopupButton(option.Text, option.Selected ? PopupButtonType.Selected : default)).ToList(),
        title: menu.Title
      ), popupPage);

      if (selectedIndex is int index) await menu.Options[index].Select.Execute();
    }

    /// <summary>
    /// The context defaults to ToolbarContext.Top and is handed on to the service unchanged.
    /// </summary>
    public static async Task Show(this IPopupService popupService, ISimpleOptionMenuViewModel menu, Page popupPage, ToolbarContext context = ToolbarContext.Top) {
      var selectedIndex = await popupService.Show(new Popup(
        menu.Options.Select(option => new PopupButton(option.Text, option.Destructive ? PopupButtonType.Destructive : default)).ToList(),
        title: menu.Title
      ), popupPage, context);

      await (selectedIndex is int index
        ? menu.Options[index].Select.Execute()
        : menu.Dismiss.Execute());
    }

    public static async Task Show(this IPopupService popupService, ISimpleOptionMenuViewModel menu, IViewController anchor) {
      // Only this overload wraps the service call in Device.InvokeOnMainThreadAsync, so the popup
      // is shown from the main thread.
      var selectedIndex = await Device.InvokeOnMainThreadAsync(async () => await popupService.Show(new Popup(
        menu.Options.Select(option => new PopupButton(option.Text, option.Destructive ? PopupButtonType.Destructive : default)).ToList(),
        title: menu.Title
      ), anchor));

      await (selectedIndex is int index
        ? menu.Options[index].Select.Execute()
        : menu.Dismiss.Execute());
    }
  }
}
