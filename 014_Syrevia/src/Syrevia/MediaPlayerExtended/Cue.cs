/*
 * Binds a Java class that exposes a time, an optional data object and whether that data is
 * present. Each property getter calls the Java virtual method through _members. The paired n_
 * method and the handler factory named in each Register attribute serve the reverse direction,
 * letting Java calls reach a managed override. Each factory builds its delegate on the first
 * request and caches it in a static field.
 */
using System;
using Android.Runtime;

namespace Syrevia.MediaPlayerExtended {
	// Metadata.xml XPath class reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='Cue']"
	[global::Android.Runtime.Register ("net/syrevia/android/mediaplayer/Cue", DoNotGenerateAcw=true)]
	public class Cue : global::Java.Lang.Object {

		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Wraps an existing Java object; transfer tells whether this wrapper takes over the given
		/// reference.
		/// </summary>
		protected Cue (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		static Delegate cb_getData;
#pragma warning disable 0169
		static Delegate GetGetDataHandler ()
		{
			// The delegate is created once and reused for every later request.
			if (cb_getData == null)
				cb_getData = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetData);
			return cb_getData;
		}

		static IntPtr n_GetData (IntPtr jnienv, IntPtr native__this)
		{
			// Finds the managed peer for the Java this without taking over its reference, reads
			// Data, and returns the result to Java as a new local reference.
			return JNIEnv.ToLocalJniHandle (global::Java.Lang.Object.GetObject<Cue> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).Data);
		}
#pragma warning restore 0169

		public virtual unsafe global::Java.Lang.Object Data {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='Cue']/method[@name='getData' and count(parameter)=0]"
			[Register ("getData", "()Ljava/lang/Object;", "GetGetDataHandler")]
			get {
				// The call dispatches on the Java object, so a Java override runs; GetObject takes
				// over the returned local reference.
				return global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (_members.InstanceMethods.InvokeVirtualObjectMethod ("getData.()Ljava/lang/Object;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate cb_hasData;
#pragma warning disable 0169
		static Delegate GetHasDataHandler ()
		{
			if (cb_hasData == null)
				cb_hasData = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasData);
			return cb_hasData;
		}

		static bool n_HasData (IntPtr jnienv, IntPtr native__this)
		{
			return global::Java.Lang.Object.GetObject<Cue> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).HasData;
		}
#pragma warning restore 0169

		public virtual unsafe bool HasData {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='Cue']/method[@name='hasData' and count(parameter)=0]"
			[Register ("hasData", "()Z", "GetHasDataHandler")]
			get {
				// The result is a primitive, so no reference has to be released.
				return _members.InstanceMethods.InvokeVirtualBooleanMethod ("hasData.()Z", this, null);
			}
		}

		static Delegate cb_getTime;
#pragma warning disable 0169
		static Delegate GetGetTimeHandler ()
		{
			if (cb_getTime == null)
				cb_getTime = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_I) n_GetTime);
			return cb_getTime;
		}

		static int n_GetTime (IntPtr jnienv, IntPtr native__this)
		{
			// Follows the same path as n_GetData, but an int needs no handle conversion.
			return global::Java.Lang.Object.GetObject<Cue> (jnienv, native__this, JniHandleOwnership.DoNotTransfer).Time;
		}
#pragma warning restore 0169

		public virtual unsafe int Time {
			// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='Cue']/method[@name='getTime' and count(parameter)=0]"
			[Register ("getTime", "()I", "GetGetTimeHandler")]
			get {
				return _members.InstanceMethods.InvokeVirtualInt32Method ("getTime.()I", this, null);
			}
		}

		/// <summary>
		/// Shared by all the getters for the class handle and the method calls.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("net/syrevia/android/mediaplayer/Cue", typeof (Cue));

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
