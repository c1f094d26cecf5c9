// Stand-in for Android.Widget (Mono.Android): the widgets the app's layouts hold, kept in memory.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Widget
{
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public Color TextColor { get; private set; }

        public void SetTextColor(Color color) => TextColor = color;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public int Progress { get; set; }

        public int Max { get; set; } = 100;

        public bool Indeterminate { get; set; }

        public Drawable ProgressDrawable { get; set; } = new Drawable();

        public Drawable IndeterminateDrawable { get; set; } = new Drawable();
    }
}
