using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Bradano.Meps.XPlat.Media.Forms.Extensions
{
	/// <summary>
	/// Helpers the fast renderers use around their native views and elements.
	/// </summary>
	public static class RendererExtensions
	{
		/// <summary>
		/// A disposed Java object has lost its handle.
		/// </summary>
		public static bool IsDisposed(this Java.Lang.Object obj) => obj.Handle == IntPtr.Zero;

		/// <summary>
		/// Forgets the renderer registered for the element.
		/// </summary>
		public static void ClearRenderer(this VisualElement element) => Platform.SetRenderer(element, null);
	}
}
