/*
 * Shows a sequence of coaching-tip slides one at a time, each with an animation path, a title and
 * a message. The constructor shows the first slide. Each run of NextOrCompletedCommand advances a
 * shared enumerator and refreshes the bindable properties, returning true once the slides run out.
 * Acknowledged emits at that point, and an empty list makes Acknowledged emit at once instead.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.Services.Coaching;

namespace Bradano.RenreRix.Forms.ViewModels.Coaching {
    public class CoachingTipLottieViewModel : ReactiveObject, ICoachingTipViewModel, ICoachingTipLottieViewModel {
        /// <summary>
        /// Held across command runs, so its position is the slide being shown; it stays unset when
        /// the list is empty.
        /// </summary>
        private readonly IEnumerator<CoachingTipPresentationPayloadLottie> _slides;

        private ImageSource _buttonImageSource;
        private string _message;
        private string _title;
        private string _path;

        public CoachingTipLottieViewModel(IReadOnlyList<CoachingTipPresentationPayloadLottie> slides) {
            // Captured so each update can tell, by reference, whether the shown slide is the last
            // one, which switches the button to the done image.
            var lastSlide = slides.LastOrDefault();
            NextOrCompletedCommand = ReactiveCommand.Create<Unit, bool>(_ => {
                // With three slides, the constructor shows the first, the first run shows the
                // second, the second run shows the third, and the third run returns true.
                var allSlidesCompleted = !_slides.MoveNext();
                if (!allSlidesCompleted && _slides.Current != null) UpdateSlide(_slides.Current, ReferenceEquals(_slides.Current, lastSlide));
                return allSlidesCompleted;
            });
            if (slides.Count == 0) {
                Acknowledged = Observable.Return(Unit.Default);
                return;
            }
            _slides = slides.GetEnumerator();
            // Advanced once here so that the first slide is visible before the command ever runs.
            _slides.MoveNext();
            UpdateSlide(_slides.Current, ReferenceEquals(_slides.Current, lastSlide));
            // Only true results pass the filter, so Acknowledged emits once per run that finds no
            // more slides.
            Acknowledged = NextOrCompletedCommand.Where(allSlidesCompleted => allSlidesCompleted).Select(_ => Unit.Default);
        }

        public IObservable<Unit> Acknowledged { get; }

        public ReactiveCommand<Unit, bool> NextOrCompletedCommand { get; }

        public ImageSource ButtonImageSource {
            get => _buttonImageSource;
            set => this.RaiseAndSetIfChanged(ref _buttonImageSource, value);
        }

        public string Message {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }

        public string Title {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string Path {
            get => _path;
            set => this.RaiseAndSetIfChanged(ref _path, value);
        }

        private void UpdateSlide(CoachingTipPresentationPayloadLottie slide, bool lastSlide) {
            var buttonImageFileName = lastSlide ? "coaching_tip_done.png" : "coaching_tip_next.png";
            ButtonImageSource = ImageSource.FromFile(Markup.ResourcePathExtension.ToPlatformPath(buttonImageFileName));
            Path = slide.Path;
            Title = slide.Title;
            Message = slide.Message;
        }
    }
}
