/*
 * Represents a fixed launch tile whose required title and icon are set once. It has no background
 * image, its text is never right-to-left, and selecting it only emits Unit.Default.
 */
using System;
using ReactiveUI;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
	public sealed class PublicationsLaunchItemViewModel : ILaunchItemViewModel
	{
		public PublicationsLaunchItemViewModel(string title, string image)
		{
			Title = title ?? throw new ArgumentNullException(nameof(title));
			Icon = image ?? throw new ArgumentNullException(nameof(image));
		}

		public string Title { get; }

		public bool LanguageIsRtl => false;

		public string Icon { get; }

		public string BackgroundImage => null;

		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SelectCommand { get; } = ReactiveCommand.Create(() => System.Reactive.Unit.Default);
	}
}
