/*
 * Binds a Java media source built either from one file or from a separate video file and audio
 * file, and exposes it as IMediaSource. Both constructors pass the Java handles of their File
 * arguments to the Java constructor whose signature they name, then adopt the new object's
 * reference as the wrapper's handle. The getters return the files and the video and audio
 * extractors by calling Java virtual methods through _members. Each getter also has a cached
 * delegate and an n_ callback, so Java calls can reach a managed override.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Syrevia.MediaPlayerExtended {
	// Metadata.xml XPath class reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']"
	[global::Android.Runtime.Register ("net/syrevia/android/mediaplayer/FileSource", DoNotGenerateAcw=true)]
	public class FileSource : global::Java.Lang.Object, global::Syrevia.MediaPlayerExtended.IMediaSource {

		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Wraps an existing Java object; transfer tells whether this wrapper takes over the given
		/// reference.
		/// </summary>
		protected FileSource (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']/constructor[@name='FileSource' and count(parameter)=1 and parameter[1][@type='java.io.File']]"
		[Register (".ctor", "(Ljava/io/File;)V", "")]
		public unsafe FileSource (global::Java.IO.File file) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// If a handle is already set, the Java object exists and building a second one is
			// skipped.
			if (Handle != IntPtr.Zero)
				return;

			try {
				// One argument slot on the stack; it lives only for this call, which is all the
				// Java constructor needs.
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				// A null file is sent as a null Java reference, because the managed side does not
				// reject it.
				__args [0] = new JniArgumentValue ((file == null) ? IntPtr.Zero : ((global::Java.Lang.Object) file).Handle);
				// The signature string picks the one-File Java constructor.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/io/File;)V", this.GetType (), __args);
				// The wrapper takes over the local reference to the new object.
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/io/File;)V", this, __args);
			} finally {
				// Keeps the File wrapper reachable until the Java calls are done, so its handle is
				// not released mid-call; the finally block makes this hold on exceptions too.
				GC.KeepAlive (file);
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']/constructor[@name='FileSource' and count(parameter)=2 and parameter[1][@type='java.io.File'] and parameter[2][@type='java.io.File']]"
		[Register (".ctor", "(Ljava/io/File;Ljava/io/File;)V", "")]
		public unsafe FileSource (global::Java.IO.File videoFile, global::Java.IO.File audioFile) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			try {
				// Two slots whose order must match the signature: the video file first, the audio
				// file second.
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue ((videoFile == null) ? IntPtr.Zero : ((global::Java.Lang.Object) videoFile).Handle);
				__args [1] = new JniArgumentValue ((audioFile == null) ? IntPtr.Zero : ((global::Java.Lang.Object) audioFile).Handle);
				// The constructor is named by its two-File signature; both arguments have the same
				// type, so only their position tells video from audio.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/io/File;Ljava/io/File;)V", this.GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/io/File;Ljava/io/File;)V", this, __args);
			} finally {
				// Both wrappers stay reachable until the calls above return, even when an
				// exception is thrown.
				GC.KeepAlive (videoFile);
				GC.KeepAlive (audioFile);
			}
		}

		static Delegate cb_getAudioExtractor;
#pragma warning disable 0169
		/// <summary>
		/// Builds the delegate for getAudioExtractor callbacks on the first request and caches it;
		/// later requests return the same delegate.
		/// </summary>
		static Delegate GetGetAudioExtractorHandler ()
		{
			if (cb_getAudioExtractor == null)
				cb_getAudioExtractor = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetAudioExtractor);
			return cb_getAudioExtractor;
		}

		static IntPtr n_GetAudioExtractor (IntPtr jnienv, IntPtr native__this)
		{
			// Called from Java: looks up the managed peer without taking over its reference, reads
			// AudioExtractor (possibly a managed override), and returns a new local reference.
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<FileSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).AudioExtractor);
		}
#pragma warning restore 0169

		public virtual unsafe global::Syrevia.MediaPlayerExtended.MediaExtractor AudioExtractor {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']/method[@name='getAudioExtractor' and count(parameter)=0]"
			[Register ("getAudioExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetAudioExtractorHandler")]
			get {
				// The Java result comes back as a local reference, which GetObject takes over
				// while wrapping it as a MediaExtractor.
				return global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.MediaExtractor> (_members.InstanceMethods.InvokeVirtualObjectMethod ("getAudioExtractor.()Lnet/syrevia/android/mediaplayer/MediaExtractor;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate cb_getAudioFile;
#pragma warning disable 0169
		static Delegate GetGetAudioFileHandler ()
		{
			if (cb_getAudioFile == null)
				cb_getAudioFile = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetAudioFile);
			return cb_getAudioFile;
		}

		static IntPtr n_GetAudioFile (IntPtr jnienv, IntPtr native__this)
		{
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<FileSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).AudioFile);
		}
#pragma warning restore 0169

		public virtual unsafe global::Java.IO.File AudioFile {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']/method[@name='getAudioFile' and count(parameter)=0]"
			[Register ("getAudioFile", "()Ljava/io/File;", "GetGetAudioFileHandler")]
			get {
				// Same pattern as AudioExtractor, but the Java result is wrapped as a File.
				return global::Java.Lang.Object.GetObject<global::Java.IO.File> (_members.InstanceMethods.InvokeVirtualObjectMethod ("getAudioFile.()Ljava/io/File;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate cb_getFile;
#pragma warning disable 0169
		static Delegate GetGetFileHandler ()
		{
			if (cb_getFile == null)
				cb_getFile = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetFile);
			return cb_getFile;
		}

		static IntPtr n_GetFile (IntPtr jnienv, IntPtr native__this)
		{
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<FileSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).File);
		}
#pragma warning restore 0169

		public virtual unsafe global::Java.IO.File File {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']/method[@name='getFile' and count(parameter)=0]"
			[Register ("getFile", "()Ljava/io/File;", "GetGetFileHandler")]
			get {
				return global::Java.Lang.Object.GetObject<global::Java.IO.File> (_members.InstanceMethods.InvokeVirtualObjectMethod ("getFile.()Ljava/io/File;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate cb_getVideoExtractor;
#pragma warning disable 0169
		static Delegate GetGetVideoExtractorHandler ()
		{
			if (cb_getVideoExtractor == null)
				cb_getVideoExtractor = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetVideoExtractor);
			return cb_getVideoExtractor;
		}

		static IntPtr n_GetVideoExtractor (IntPtr jnienv, IntPtr native__this)
		{
			// Mirrors n_GetAudioExtractor for the video extractor.
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<FileSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).VideoExtractor);
		}
#pragma warning restore 0169

		public virtual unsafe global::Syrevia.MediaPlayerExtended.MediaExtractor VideoExtractor {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='FileSource']/method[@name='getVideoExtractor' and count(parameter)=0]"
			[Register ("getVideoExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetVideoExtractorHandler")]
			get {
				return global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.MediaExtractor> (_members.InstanceMethods.InvokeVirtualObjectMethod ("getVideoExtractor.()Lnet/syrevia/android/mediaplayer/MediaExtractor;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// Ties the JNI class name to this type; every getter and constructor here calls Java
		/// through it.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("net/syrevia/android/mediaplayer/FileSource", typeof (FileSource));

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}
	}
}
