/*
 * Finds the navigation stack of the tab now shown. This works only when the app's main page is the
 * tabbed page type for the running platform (Android, iOS or UWP) and its selected tab is a
 * NavigationPage.
 */
using System;
using Bradano.RenreRix.Forms.Pages;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class ApplicationExtensions
    {
        public static INavigation GetCurrentNavigation(this Application application)
        {
            // Each platform checks only its own tabbed page type. Any other main page, a selected
            // tab that is not a NavigationPage, or any other platform falls through to the
            // exception below.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    if (application.MainPage is TabbedPageDroid tabbedPageDroid &&
                        tabbedPageDroid.CurrentPage is NavigationPage currentPageDroid)
                    {
                        return currentPageDroid.Navigation;
                    }
                    break;
                case Device.iOS:
                    if (application.MainPage is TabbedPageiOS tabbedPageiOS &&
                        tabbedPageiOS.CurrentPage is NavigationPage currentPageiOS)
                    {
                        return currentPageiOS.Navigation;
                    }
                    break;
                case Device.UWP:
                    if (application.MainPage is TabbedPageWindows tabbedPageWin &&
                        tabbedPageWin.CurrentPage is NavigationPage currentPageWin)
                    {
                        return currentPageWin.Navigation;
                    }
                    break;
            }

            throw new NotImplementedException("Unable to determine current navigation stack.");
        }
    }
}
