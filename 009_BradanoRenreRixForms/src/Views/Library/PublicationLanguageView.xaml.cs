using System;
using System.Linq;
using Bradano.Meps.XPlat.Plugins;
using Bradano.RenreRix.Forms.Interactions;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.App.Publications;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using Splat;
using Bradano.RenreRix.App.Strings;

using System.Reactive.Linq;
using System.Reactive.Disposables;
using Bradano.RenreRix.Forms.Extensions;
using System.Reactive;
using CommonServiceLocator;
using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.Views.Library
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicationLanguageView : Grid, IEnableLogger
    {
        /// <summary>
        /// Defaults to true. When false, the more-menu button is hidden in the Local and
        /// LocalUpdatable states.
        /// </summary>
        public static readonly BindableProperty ContextMenuVisibleProperty = BindableProperty.Create(
           nameof(ContextMenuVisible),
           typeof(bool),
           typeof(PublicationLanguageView),
           true,
           BindingMode.OneWay,
           null);

        public PublicationLanguageView()
        {
            InitializeComponent();
        }

        public bool ContextMenuVisible
        {
            get { return (bool)GetValue(ContextMenuVisibleProperty); }
            set { SetValue(ContextMenuVisibleProperty, value); }
        }

        /// <summary>
        /// Raised by the more-menu button, which exists only in the Local and LocalUpdatable
        /// states.
        /// </summary>
        private async void OnMenuTapped(object sender, EventArgs e)
        {
            // The row's prompts are answered by the page that shows the language list.
            if (BindingContext is IPublicationLanguageItemViewModel viewModel)
            {
                var menu = await viewModel.Publication.SelectMenu.Execute();
                await ServiceLocator.Current.GetInstance<IPopupService>().Show(menu, MoreMenu);
            }
        }
    }
}
