/*
 * Exposes a Java media-source object to managed code through JNI: each property getter calls the
 * matching Java getter, and each constructor creates the Java object and attaches it to this
 * wrapper. Calls go both ways. Managed reads go through the shared _members lookup with a
 * "name.signature" key. Java calls into a managed subclass go through registered handler methods,
 * which find the managed peer and pass the result back as a JNI local reference. Every getter
 * returns a new wrapper that takes ownership of the returned local reference. Every constructor
 * converts its arguments to raw handles and keeps them alive until the Java constructor has
 * finished.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Java.Interop;

namespace Syrevia.MediaPlayerExtended {
	// Metadata.xml XPath class reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']"
	[Register ("net/syrevia/android/mediaplayer/UriSource", DoNotGenerateAcw=true)]
	public partial class UriSource : global::Java.Lang.Object, global::Syrevia.MediaPlayerExtended.IMediaSource {
		/// <summary>
		/// Java class name and managed type, bound once and shared by all instances. Every method,
		/// constructor and type lookup below resolves through this object, so the Java name must
		/// match the Register attribute on the class.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("net/syrevia/android/mediaplayer/UriSource", typeof (UriSource));

		/// <summary>
		/// Raw JNI handle of the Java class, for code that needs the jclass directly rather than
		/// the member table.
		/// </summary>
		internal static IntPtr class_ref {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps a Java object that already exists, such as one returned from Java. The transfer
		/// value says whether this wrapper now owns the passed reference and must release it.
		/// </summary>
		protected UriSource (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		/// <summary>
		/// Cached marshalling delegate for the getContext callback, built on first request and
		/// reused afterwards.
		/// </summary>
		static Delegate cb_getContext;
		/// <summary>
		/// Named in the Register attribute on the Context getter. The runtime calls it when it
		/// binds a managed subclass, so Java calls to getContext reach n_GetContext.
		/// </summary>
		static Delegate GetGetContextHandler ()
		{
			if (cb_getContext == null)
				cb_getContext = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetContext));
			return cb_getContext;
		}

		/// <summary>
		/// Entry point Java calls when getContext runs on an object backed by a managed subclass.
		/// It finds the managed peer and returns its Context as a new local reference, which the
		/// Java caller then owns.
		/// </summary>
		static IntPtr n_GetContext (IntPtr jnienv, IntPtr native__this)
		{
			// DoNotTransfer because native__this belongs to the calling Java frame and must not be
			// released by the wrapper lookup.
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.ToLocalJniHandle (__this.Context);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getContext' and count(parameter)=0]"
		public virtual unsafe global::Android.Content.Context? Context {
			[Register ("getContext", "()Landroid/content/Context;", "GetGetContextHandler")]
			get {
				// Lookup key made of the Java method name joined to its JNI signature. It has to
				// match the Register attribute exactly, or the method lookup fails.
				var __id = "getContext.()Landroid/content/Context;";

				// Virtual invocation, so an override in a Java subclass is the one that runs.
				// TransferLocalRef hands the returned local reference to the new wrapper. A Java
				// null result comes back as a null Context.
				global::Android.Content.Context __ret = global::Java.Lang.Object.GetObject<global::Android.Content.Context>(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		static Delegate cb_getHeaders;
		/// <summary>
		/// Same lazy caching as the other handlers. Each Java getter has its own delegate field,
		/// because the attribute names one handler per method.
		/// </summary>
		static Delegate GetGetHeadersHandler ()
		{
			if (cb_getHeaders == null)
				cb_getHeaders = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetHeaders));
			return cb_getHeaders;
		}

		static IntPtr n_GetHeaders (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Converts the managed dictionary into a Java Map local reference. An override's
			// headers are visible to Java code only through this conversion.
			return global::Android.Runtime.JavaDictionary<string, string>.ToLocalJniHandle (__this.Headers);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getHeaders' and count(parameter)=0]"
		public virtual unsafe global::System.Collections.Generic.IDictionary<string?, string?>? Headers {
			[Register ("getHeaders", "()Ljava/util/Map;", "GetGetHeadersHandler")]
			get {
				var __id = "getHeaders.()Ljava/util/Map;";

				// Wraps the returned Java Map as an IDictionary view over the Java object, not a
				// managed copy. Reads therefore go through JNI.
				global::System.Collections.Generic.IDictionary<string?, string?> __ret = global::Android.Runtime.JavaDictionary<string, string>.FromJniHandle(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		static Delegate cb_getUri;
		static Delegate GetGetUriHandler ()
		{
			if (cb_getUri == null)
				cb_getUri = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetUri));
			return cb_getUri;
		}

		static IntPtr n_GetUri (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Returns the managed Uri's underlying Java object as a fresh local reference, so the
			// Java caller gets a reference it is free to release.
			return JNIEnv.ToLocalJniHandle (__this.Uri);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getUri' and count(parameter)=0]"
		public virtual unsafe global::Android.Net.Uri? Uri {
			[Register ("getUri", "()Landroid/net/Uri;", "GetGetUriHandler")]
			get {
				var __id = "getUri.()Landroid/net/Uri;";

				global::Android.Net.Uri __ret = global::Java.Lang.Object.GetObject<global::Android.Net.Uri>(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		static Delegate cb_getAudioHeaders;
		static Delegate GetGetAudioHeadersHandler ()
		{
			if (cb_getAudioHeaders == null)
				cb_getAudioHeaders = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetAudioHeaders));
			return cb_getAudioHeaders;
		}

		static IntPtr n_GetAudioHeaders (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Audio headers follow the same Map conversion as Headers, but come from the separate
			// audio getter.
			return global::Android.Runtime.JavaDictionary<string, string>.ToLocalJniHandle (__this.AudioHeaders);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getAudioHeaders' and count(parameter)=0]"
		public virtual unsafe global::System.Collections.Generic.IDictionary<string?, string?>? AudioHeaders {
			[Register ("getAudioHeaders", "()Ljava/util/Map;", "GetGetAudioHeadersHandler")]
			get {
				var __id = "getAudioHeaders.()Ljava/util/Map;";

				global::System.Collections.Generic.IDictionary<string?, string?> __ret = global::Android.Runtime.JavaDictionary<string, string>.FromJniHandle(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		static Delegate cb_getVideoExtractor;
		static Delegate GetGetVideoExtractorHandler ()
		{
			if (cb_getVideoExtractor == null)
				cb_getVideoExtractor = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetVideoExtractor));
			return cb_getVideoExtractor;
		}

		static IntPtr n_GetVideoExtractor (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// The extractor wrapper's Java object goes back to Java as a local reference. If the
			// managed property yields null, Java sees null.
			return JNIEnv.ToLocalJniHandle (__this.VideoExtractor);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getVideoExtractor' and count(parameter)=0]"
		public virtual unsafe global::Syrevia.MediaPlayerExtended.MediaExtractor? VideoExtractor {
			[Register ("getVideoExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetVideoExtractorHandler")]
			get {
				var __id = "getVideoExtractor.()Lnet/syrevia/android/mediaplayer/MediaExtractor;";

				// Wraps the returned Java object as this library's MediaExtractor type. The JNI
				// signature in the key has to name that same Java class.
				global::Syrevia.MediaPlayerExtended.MediaExtractor __ret = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.MediaExtractor>(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		static Delegate cb_getAudioUri;
		static Delegate GetGetAudioUriHandler ()
		{
			if (cb_getAudioUri == null)
				cb_getAudioUri = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetAudioUri));
			return cb_getAudioUri;
		}

		static IntPtr n_GetAudioUri (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.ToLocalJniHandle (__this.AudioUri);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getAudioUri' and count(parameter)=0]"
		public virtual unsafe global::Android.Net.Uri? AudioUri {
			[Register ("getAudioUri", "()Landroid/net/Uri;", "GetGetAudioUriHandler")]
			get {
				var __id = "getAudioUri.()Landroid/net/Uri;";

				// Reads the Java getAudioUri result. Its return type is the same Android Uri type
				// that Uri returns.
				global::Android.Net.Uri __ret = global::Java.Lang.Object.GetObject<global::Android.Net.Uri>(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		static Delegate cb_getAudioExtractor;
		static Delegate GetGetAudioExtractorHandler ()
		{
			if (cb_getAudioExtractor == null)
				cb_getAudioExtractor = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetAudioExtractor));
			return cb_getAudioExtractor;
		}

		static IntPtr n_GetAudioExtractor (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.UriSource> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JNIEnv.ToLocalJniHandle (__this.AudioExtractor);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/method[@name='getAudioExtractor' and count(parameter)=0]"
		public virtual unsafe global::Syrevia.MediaPlayerExtended.MediaExtractor? AudioExtractor {
			[Register ("getAudioExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetAudioExtractorHandler")]
			get {
				var __id = "getAudioExtractor.()Lnet/syrevia/android/mediaplayer/MediaExtractor;";

				// The audio extractor comes from its own Java getter, separate from the video
				// extractor path.
				global::Syrevia.MediaPlayerExtended.MediaExtractor __ret = global::Java.Lang.Object.GetObject<global::Syrevia.MediaPlayerExtended.MediaExtractor>(_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null).Handle, JniHandleOwnership.TransferLocalRef);
				return __ret;
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/constructor[@name='UriSource' and count(parameter)=2 and parameter[1][@type='android.content.Context'] and parameter[2][@type='android.net.Uri']]"
		[Register (".ctor", "(Landroid/content/Context;Landroid/net/Uri;)V", "")]
		public unsafe UriSource (global::Android.Content.Context? context, global::Android.Net.Uri? uri) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle that is already set means the Java object exists and is being paired with
			// this managed peer, so creating a second Java object is skipped.
			if (Handle != IntPtr.Zero)
				return;

			try {
				// Argument slots on the stack, one per Java constructor parameter and in signature
				// order. A null managed argument becomes a zero handle, which Java sees as null.
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				__args [1] = new JniArgumentValue ((uri == null) ? IntPtr.Zero : ((global::Java.Lang.Object) uri).Handle);
				// Allocates the Java instance for this.GetType(), so a managed subclass gets its
				// own Java counterpart class rather than the base one.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;)V", this.GetType (), __args);
				// The handle must be set before FinishCreateInstance runs the Java constructor.
				// Otherwise callbacks made from inside that constructor could not find this
				// managed peer.
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				// Runs the Java constructor with the packed arguments on the instance that was
				// just allocated.
				_members.InstanceMethods.FinishCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;)V", this, __args);
			} finally {
				// Raw handles were copied out of the wrappers, so the wrappers are kept reachable
				// until the Java call returns. This stops their Java references from being
				// released mid-call.
				global::System.GC.KeepAlive (context);
				global::System.GC.KeepAlive (uri);
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/constructor[@name='UriSource' and count(parameter)=3 and parameter[1][@type='android.content.Context'] and parameter[2][@type='android.net.Uri'] and parameter[3][@type='android.net.Uri']]"
		[Register (".ctor", "(Landroid/content/Context;Landroid/net/Uri;Landroid/net/Uri;)V", "")]
		public unsafe UriSource (global::Android.Content.Context? context, global::Android.Net.Uri? videoUri, global::Android.Net.Uri? audioUri) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// Same early return as the two-argument constructor, for the separate video and audio
			// Uri form.
			if (Handle != IntPtr.Zero)
				return;

			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				__args [1] = new JniArgumentValue ((videoUri == null) ? IntPtr.Zero : ((global::Java.Lang.Object) videoUri).Handle);
				// The audio Uri goes in the third slot, matching the third Uri in the signature
				// string.
				__args [2] = new JniArgumentValue ((audioUri == null) ? IntPtr.Zero : ((global::Java.Lang.Object) audioUri).Handle);
				// Create and finish must use the identical signature string, which selects this
				// three-argument Java constructor over the one that takes a Map.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;Landroid/net/Uri;)V", this.GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;Landroid/net/Uri;)V", this, __args);
			} finally {
				global::System.GC.KeepAlive (context);
				global::System.GC.KeepAlive (videoUri);
				global::System.GC.KeepAlive (audioUri);
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/constructor[@name='UriSource' and count(parameter)=3 and parameter[1][@type='android.content.Context'] and parameter[2][@type='android.net.Uri'] and parameter[3][@type='java.util.Map&lt;java.lang.String, java.lang.String&gt;']]"
		[Register (".ctor", "(Landroid/content/Context;Landroid/net/Uri;Ljava/util/Map;)V", "")]
		public unsafe UriSource (global::Android.Content.Context? context, global::Android.Net.Uri? uri, global::System.Collections.Generic.IDictionary<string?, string?>? headers) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			// The headers dictionary is turned into a new Java Map local reference before the
			// call. This constructor owns that reference and releases it in the finally block.
			IntPtr native_headers = global::Android.Runtime.JavaDictionary<string, string>.ToLocalJniHandle (headers);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				__args [1] = new JniArgumentValue ((uri == null) ? IntPtr.Zero : ((global::Java.Lang.Object) uri).Handle);
				__args [2] = new JniArgumentValue (native_headers);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;Ljava/util/Map;)V", this.GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;Ljava/util/Map;)V", this, __args);
			} finally {
				// Released even if the Java constructor throws. The Java object keeps its own
				// reference to the Map if it stores it.
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_headers);
				global::System.GC.KeepAlive (context);
				global::System.GC.KeepAlive (uri);
				// The dictionary stays reachable alongside the Uri and context until the call has
				// fully returned.
				global::System.GC.KeepAlive (headers);
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='UriSource']/constructor[@name='UriSource' and count(parameter)=5 and parameter[1][@type='android.content.Context'] and parameter[2][@type='android.net.Uri'] and parameter[3][@type='java.util.Map&lt;java.lang.String, java.lang.String&gt;'] and parameter[4][@type='android.net.Uri'] and parameter[5][@type='java.util.Map&lt;java.lang.String, java.lang.String&gt;']]"
		[Register (".ctor", "(Landroid/content/Context;Landroid/net/Uri;Ljava/util/Map;Landroid/net/Uri;Ljava/util/Map;)V", "")]
		public unsafe UriSource (global::Android.Content.Context? context, global::Android.Net.Uri? videoUri, global::System.Collections.Generic.IDictionary<string?, string?>? videoHeaders, global::Android.Net.Uri? audioUri, global::System.Collections.Generic.IDictionary<string?, string?>? audioHeaders) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			// Two separate Map references, one per stream. Both are owned here and both are
			// deleted in the finally block, in the same order they were created.
			IntPtr native_videoHeaders = global::Android.Runtime.JavaDictionary<string, string>.ToLocalJniHandle (videoHeaders);
			IntPtr native_audioHeaders = global::Android.Runtime.JavaDictionary<string, string>.ToLocalJniHandle (audioHeaders);
			try {
				// Five slots: context, video Uri, video headers, audio Uri, audio headers. This is
				// the parameter order of the Java signature, so swapping slots would pass the
				// wrong maps to the wrong streams.
				JniArgumentValue* __args = stackalloc JniArgumentValue [5];
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				__args [1] = new JniArgumentValue ((videoUri == null) ? IntPtr.Zero : ((global::Java.Lang.Object) videoUri).Handle);
				__args [2] = new JniArgumentValue (native_videoHeaders);
				__args [3] = new JniArgumentValue ((audioUri == null) ? IntPtr.Zero : ((global::Java.Lang.Object) audioUri).Handle);
				__args [4] = new JniArgumentValue (native_audioHeaders);
				// The five-part signature picks the Java constructor taking both Uri and Map
				// pairs.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;Ljava/util/Map;Landroid/net/Uri;Ljava/util/Map;)V", this.GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Landroid/content/Context;Landroid/net/Uri;Ljava/util/Map;Landroid/net/Uri;Ljava/util/Map;)V", this, __args);
			} finally {
				// Both temporary Map references are released whether or not construction
				// succeeded.
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_videoHeaders);
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_audioHeaders);
				// All five managed arguments stay alive until construction ends, so none of the
				// raw handles packed above can be released early.
				global::System.GC.KeepAlive (context);
				global::System.GC.KeepAlive (videoUri);
				global::System.GC.KeepAlive (videoHeaders);
				global::System.GC.KeepAlive (audioUri);
				global::System.GC.KeepAlive (audioHeaders);
			}
		}
	}
}
