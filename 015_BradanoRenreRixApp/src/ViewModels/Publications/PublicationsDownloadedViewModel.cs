using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Publications;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
	/// <summary>
	/// Screen model for the downloaded publications list. Empty, Loading and DownloadedItems can
	/// only be set from inside this class, and each setter raises a change notification only when
	/// the value actually differs.
	/// </summary>
	public class PublicationsDownloadedViewModel : ReactiveObject, IPublicationsDownloadedViewModel, IDisposable
	{
		private CompositeDisposable _disposables;
		private bool _empty;
		private bool _loading;
		private ObservableCollection<ListGroup<IPublicationCardViewModel>> _downloadedItems;

		public string Title { get; }
		public string EmptyStateLabel { get; }

		[Reactive]
		public bool Empty
		{
			get => _empty;
			private set => this.RaiseAndSetIfChanged(ref _empty, value);
		}

		[Reactive]
		public bool Loading
		{
			get => _loading;
			private set => this.RaiseAndSetIfChanged(ref _loading, value);
		}

		[Reactive]
		public ObservableCollection<ListGroup<IPublicationCardViewModel>> DownloadedItems
		{
			get => _downloadedItems;
			private set => this.RaiseAndSetIfChanged(ref _downloadedItems, value);
		}

		public ReactiveCommand<Unit, SelectedOptionMenuViewModel> ShowSortMenuCommand { get; }

		/// <summary>
		/// Releases every subscription gathered in _disposables. _disposables is never assigned in
		/// this class, so calling this while it is null throws.
		/// </summary>
		public void Dispose()
		{
			_disposables.Dispose();
		}
	}
}
