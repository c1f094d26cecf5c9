/*
 * A Grid that draws one image twice: a zoomed, blurred copy fills the background and the normal
 * image sits on top. Setting Source raises OnPropertyChanged. That call copies the source into
 * both child images, sets the background image to AspectFill and attaches the blur effect, which
 * is looked up by its registered id. The Grid gives each child the full cell, so the two images
 * overlap.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Controls
{
    /// <summary>
    /// A Grid for displaying a 16:9 image as a 4:3 image on a background of its same source image zoomed-to-fill and blur-effected.
    /// </summary>
    public class LandscapeTileImage : Grid
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(
                propertyName: "Source",
                returnType: typeof(ImageSource),
                declaringType: typeof(LandscapeTileImage),
                defaultValue: default(ImageSource),
                defaultBindingMode: BindingMode.OneWay);

        private readonly Image _foregroundImage;
        private readonly Image _backgroundImage;

        public LandscapeTileImage()
        {
            _foregroundImage = new Image();
            _backgroundImage = new Image();
            // The order of adding matters: later children draw on top, so the background image
            // must go in first.
            this.Children.Add(_backgroundImage);
            this.Children.Add(_foregroundImage);
        }

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        protected override void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only changes to Source rebuild the images; other property changes just go to the
            // base class.
            if (propertyName == SourceProperty.PropertyName)
            {
                UpdateTileAndBlurredBackground();
            }
        }

        private void UpdateTileAndBlurredBackground()
        {
            // AspectFill crops the background image so it covers the whole tile, while the
            // foreground keeps its default aspect.
            _backgroundImage.Aspect = Aspect.AspectFill;
            _backgroundImage.Source = Source;
            _foregroundImage.Source = Source;

            // add the blur effect only once
            if (_backgroundImage.Effects.Count == 0)
            {
                // The check counts every effect on the background image, so a new Source reuses
                // the blur that is already attached instead of stacking another.
                _backgroundImage.Effects.Add(Effect.Resolve("RenreRix.ImageBlurEffect"));
            }
        }
    }
}
