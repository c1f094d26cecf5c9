/*
 * Wraps a Java object known only to implement MediaSource, so managed code can call its two
 * getters. The constructor checks the object's type, then keeps a global reference to its actual
 * class. Each getter looks up its method ID on that class the first time it runs and then calls
 * the method, taking over the returned local reference. Dispose frees the class reference. The
 * static n_ callbacks serve calls that come from Java.
 */
using System;
using Android.Runtime;

namespace Syrevia.MediaPlayerExtended {
	// The IMediaSource for JNI method declarations for interface net/syrevia/android/mediaplayer/MediaSource
	[global::System.Runtime.Versioning.SupportedOSPlatform ("android21.0")]
	[global::Android.Runtime.Register ("net/syrevia/android/mediaplayer/MediaSource", DoNotGenerateAcw=true)]
	internal class IMediaSourceInvoker : global::Java.Lang.Object, global::Syrevia.MediaPlayerExtended.IMediaSource {

		/// <summary>
		/// Global reference to the wrapped object's own class, used for method lookups and as
		/// ThresholdClass; it is released in Dispose.
		/// </summary>
		IntPtr class_ref;

		/// <summary>
		/// The interface class itself, which Validate tests against.
		/// </summary>
		static IntPtr java_class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		public static new IMediaSource GetObject (IntPtr handle, JniHandleOwnership transfer)
		{
			return global::Java.Lang.Object.GetObject<IMediaSource> (handle, transfer)!;
		}

		static IntPtr Validate (IntPtr handle)
		{
			// A handle that is not a MediaSource instance is refused, with its Java class name in
			// the message.
			if (!JNIEnv.IsInstanceOf (handle, java_class_ref))
				throw new InvalidCastException ($"Unable to convert instance of type '{JNIEnv.GetClassNameFromInstance (handle)}' to type 'net.syrevia.android.mediaplayer.MediaSource'.");
			return handle;
		}

		protected override void Dispose (bool disposing)
		{
			// Frees the class reference before the base releases the object; setting it to zero
			// keeps a second Dispose from freeing it again.
			if (this.class_ref != IntPtr.Zero)
				JNIEnv.DeleteGlobalRef (this.class_ref);
			this.class_ref = IntPtr.Zero;
			base.Dispose (disposing);
		}

		/// <summary>
		/// Validate runs as the base argument, so a wrongly typed handle is refused before the
		/// wrapper takes it over.
		/// </summary>
		public IMediaSourceInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
		{
			// GetObjectClass returns a local reference, which is promoted to a global one so it
			// outlives this JNI call; the local one is then freed.
			IntPtr local_ref = JNIEnv.GetObjectClass (((global::Java.Lang.Object) this).Handle);
			this.class_ref = JNIEnv.NewGlobalRef (local_ref);
			JNIEnv.DeleteLocalRef (local_ref);
		}

		static Delegate? cb_getAudioExtractor;
#pragma warning disable 0169
		static Delegate? GetGetAudioExtractorHandler ()
		{
			if (cb_getAudioExtractor is null)
				cb_getAudioExtractor = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetAudioExtractor);
			return cb_getAudioExtractor;
		}

		static IntPtr n_GetAudioExtractor (IntPtr jnienv, IntPtr native__this)
		{
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.IMediaSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).AudioExtractor);
		}
#pragma warning restore 0169

		IntPtr id_getAudioExtractor;
		public unsafe global::Syrevia.MediaPlayerExtended.MediaExtractor AudioExtractor {
			[global::System.Runtime.Versioning.SupportedOSPlatform ("android21.0")]
			get {
				// The method ID is looked up once per wrapper and kept in id_getAudioExtractor.
				if (id_getAudioExtractor == IntPtr.Zero)
					id_getAudioExtractor = JNIEnv.GetMethodID (class_ref, "getAudioExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;");
				// CallObjectMethod returns a local reference, which GetObject takes over while
				// wrapping it.
				return global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.MediaExtractor> (JNIEnv.CallObjectMethod (((global::Java.Lang.Object) this).Handle, id_getAudioExtractor), JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate? cb_getVideoExtractor;
#pragma warning disable 0169
		static Delegate? GetGetVideoExtractorHandler ()
		{
			if (cb_getVideoExtractor is null)
				cb_getVideoExtractor = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetVideoExtractor);
			return cb_getVideoExtractor;
		}

		static IntPtr n_GetVideoExtractor (IntPtr jnienv, IntPtr native__this)
		{
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.IMediaSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).VideoExtractor);
		}
#pragma warning restore 0169

		IntPtr id_getVideoExtractor;
		public unsafe global::Syrevia.MediaPlayerExtended.MediaExtractor VideoExtractor {
			[global::System.Runtime.Versioning.SupportedOSPlatform ("android21.0")]
			get {
				// Cached in the same way as id_getAudioExtractor.
				if (id_getVideoExtractor == IntPtr.Zero)
					id_getVideoExtractor = JNIEnv.GetMethodID (class_ref, "getVideoExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;");
				return global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.MediaExtractor> (JNIEnv.CallObjectMethod (((global::Java.Lang.Object) this).Handle, id_getVideoExtractor), JniHandleOwnership.TransferLocalRef);
			}
		}

		static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("net/syrevia/android/mediaplayer/MediaSource", typeof (IMediaSourceInvoker));
	}
}
