/*
 * Steps through a list of Lottie coaching slides and copies each slide's fields into reactive
 * properties for display. The first slide is shown at once. Each run of NextOrCompletedCommand
 * moves to the next slide and returns true when no slide is left, which makes Acknowledged emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Services.Coaching;

namespace Bradano.RenreRix.App.ViewModels.Coaching {

	public class CoachingTipLottieViewModel : ReactiveObject, ICoachingTipViewModel, ICoachingTipLottieViewModel
	{
		
		private readonly IEnumerator<CoachingTipPresentationPayloadLottie> _slides;
		
		public CoachingTipLottieViewModel(IReadOnlyList<CoachingTipPresentationPayloadLottie> slides)
		{
			
			// Null for an empty list.
			var lastSlide = slides.LastOrDefault();
			
			NextOrCompletedCommand = ReactiveCommand.Create<Unit, bool>(
				_ =>
				{
					// _slides stays null for an empty list, so the command then always returns
					// true.
					var gotNext = _slides != null && _slides.MoveNext();
					
					if (gotNext) {
						var thisSlide = _slides.Current;
						
						if (thisSlide != null) {
							UpdateSlide(thisSlide, thisSlide == lastSlide);
						}
					}

					// With three slides, the second run shows slide three and returns false, and
					// the third run returns true.
					var allSlidesCompleted = !gotNext;
					
					return allSlidesCompleted;
				}
			);
			
			if (slides.Count == 0) {
				// An empty list has nothing to show, so acknowledgement fires at once.
				Acknowledged = Observable.Return(Unit.Default);
				return;
			}
			
			_slides = slides.GetEnumerator();

			// The first slide is shown here, so the command's first MoveNext lands on the second
			// slide.
			_slides.MoveNext();
			
			UpdateSlide(_slides.Current, _slides.Current == lastSlide);
			
			Acknowledged = this
				.NextOrCompletedCommand
				.Where(allSlidesCompleted => allSlidesCompleted)
				.Select(_ => Unit.Default);
		}
		
		public IObservable<Unit> Acknowledged { get; }
		public ReactiveCommand<Unit, bool> NextOrCompletedCommand { get; }
		
		[Reactive]
		public string ButtonImageSource { get; set; }
		
		[Reactive]
		public string Message { get; set; }
		
		[Reactive]
		public string Title { get; set; }
		
		[Reactive]
		public string Path { get; set; }

		[Reactive]
		public string ButtonText { get; set; }

		private void UpdateSlide(CoachingTipPresentationPayloadLottie slide, bool lastSlide)
		{
			ButtonImageSource = lastSlide ? "coaching_tip_done.png" : "coaching_tip_next.png";
			Path = slide.Path;
			Title = slide.Title;
			Message = slide.Message;
			ButtonText = slide.ButtonText;
		}
	}

}
