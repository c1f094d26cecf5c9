/*
 * Creates the home view model and each of its nested section view models. The what's-new section
 * is built for a target date the caller passes; the other sections take no input.
 */
using Bradano.RenreRix.App.Home;
using System;

namespace Bradano.RenreRix.App.ViewModels.Home
{
    public interface IHomeNavigationViewModelGenerator
    {
        IHomeViewModel CreateHomeViewModel();
        IHomeViewModel.ITeachingToolboxSectionViewModel CreateTeachingToolboxSection();
        IHomeViewModel.IWhatsNewSectionViewModel CreateWhatsNewSection(DateTime targetDate);
        IHomeViewModel.IMeetingsSectionViewModel CreateMeetingsSection();
        IHomeViewModel.IOnlineSectionViewModel CreateOnlineSection();
    }
}
