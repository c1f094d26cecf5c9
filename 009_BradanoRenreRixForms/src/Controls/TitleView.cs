namespace Bradano.RenreRix.Forms.Controls
{
    using Xamarin.Forms;

    /// <summary>
    ///     A view that displays a title and subtitle.
    /// </summary>
    public class TitleView : Grid
    {
        /// <summary>
        ///     Identifies the <see cref="Title"/> property.
        /// </summary>
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(TitleView));

        /// <summary>
        /// Identifies the <see cref="TitleColor"/> property.
        /// </summary>
        public static readonly BindableProperty TitleColorProperty =
            BindableProperty.Create(nameof(TitleColor), typeof(Color), typeof(TitleView), Color.White);

        /// <summary>
        /// Identifies the <see cref="SubtitleColor"/> property.
        /// </summary>
        public static readonly BindableProperty SubtitleColorProperty =
            BindableProperty.Create(nameof(SubtitleColor), typeof(Color), typeof(TitleView), Color.White);

        /// <summary>
        ///     Identifies the <see cref="Subtitle"/> property.
        /// </summary>
        public static readonly BindableProperty SubtitleProperty =
            BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(TitleView));

        /// <summary>
        ///     Initializes a new instance of the <see cref="TitleView"/> class.
        /// </summary>
        public TitleView()
        {
            // Zero spacing keeps title and subtitle directly stacked, so any gap between them
            // comes only from the label margins below.
            RowSpacing = 0;

            // The two star rows split the leftover height equally. This keeps the auto-sized title
            // (row 1) and subtitle (row 2) vertically centered as a pair.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Star});

            // Each label binds to this view, so later changes to Title or Subtitle update the
            // text. Long text is cut at the end with an ellipsis.
            var primaryLabel = new Label { BindingContext = this, LineBreakMode = LineBreakMode.TailTruncation };
            primaryLabel.SetBinding(Label.TextProperty, new Binding(TitleProperty.PropertyName));
            Grid.SetRow(primaryLabel, 1);

            var secondaryLabel = new Label { BindingContext = this, LineBreakMode = LineBreakMode.TailTruncation };
            secondaryLabel.SetBinding(Label.TextProperty, new Binding(SubtitleProperty.PropertyName));
            Grid.SetRow(secondaryLabel, 2);

            // Font size and alignment vary by platform. Any platform not listed keeps the label
            // defaults.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    primaryLabel.FontSize = 18;
                    primaryLabel.FontAttributes = FontAttributes.Bold;

                    secondaryLabel.FontSize = 14;

                    break;

                case Device.iOS:
                    primaryLabel.FontSize = 15;
                    primaryLabel.FontAttributes = FontAttributes.Bold;
                    primaryLabel.HorizontalTextAlignment = TextAlignment.Center;
                    // Both labels get the same 42-unit left margin, so their centered text stays
                    // aligned with each other.
                    primaryLabel.Margin = new Thickness(42, 0, 0, 0);

                    secondaryLabel.FontSize = 13;
                    secondaryLabel.HorizontalTextAlignment = TextAlignment.Center;
                    secondaryLabel.Margin = new Thickness(42, 0, 0, 0);

                    break;

                case Device.UWP:
                    primaryLabel.FontSize = 15;
                    primaryLabel.FontAttributes = FontAttributes.Bold;

                    secondaryLabel.FontSize = 15;
                    // The negative top margin pulls the subtitle 2 units up toward the title.
                    secondaryLabel.Margin = new Thickness(0, -2, 0, 0);

                    break;
            }

            // Colors are bound to this view, so later changes to TitleColor or SubtitleColor
            // update the labels. Both default to white.
            primaryLabel.SetBinding(Label.TextColorProperty, new Binding(TitleColorProperty.PropertyName));
            secondaryLabel.SetBinding(Label.TextColorProperty, new Binding(SubtitleColorProperty.PropertyName));

            Children.Add(primaryLabel);
            Children.Add(secondaryLabel);
        }

        /// <summary>
        /// Gets or sets the title to display.
        /// </summary>
        public string Title
        {
            get => (string) GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// Gets or sets the subtitle to display.
        /// </summary>
        public string Subtitle
        {
            get => (string) GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        /// <summary>
        /// Gets or sets the color of the title text.
        /// </summary>
        public Color TitleColor
        {
            get => (Color) GetValue(TitleColorProperty);
            set => SetValue(TitleColorProperty, value);
        }

        /// <summary>
        /// Gets or sets the color of the subtitle text.
        /// </summary>
        public Color SubtitleColor
        {
            get => (Color) GetValue(SubtitleColorProperty);
            set => SetValue(SubtitleColorProperty, value);
        }
    }
}
