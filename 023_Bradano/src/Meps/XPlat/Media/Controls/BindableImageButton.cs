/*
 * An ImageButton whose Image property reads the current drawable and sets a new one through
 * SetImageDrawable, so the image can be read and assigned like an ordinary property.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Util;

namespace Bradano.Meps.XPlat.Media.Controls
{
    public class BindableImageButton : ImageButton
    {
        /// <summary>
        /// The Xamarin.Android runtime calls this constructor to wrap a Java instance that already
        /// exists.
        /// </summary>
        public BindableImageButton(IntPtr javaReference, JniHandleOwnership transfer)
           : base(javaReference, transfer)
        {
        }

        public BindableImageButton(Context context) : this(context, null!)
        {
        }

        public BindableImageButton(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public BindableImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public Drawable Image
        {
            get => Drawable;
            set => SetImageDrawable(value);
        }
    }
}
