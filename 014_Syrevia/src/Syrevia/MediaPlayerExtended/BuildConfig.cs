/*
 * Binds a Java class of build constants and lets managed code create its instances. The constants
 * are C# const values, so reading them never calls into Java. Creation runs through _members in a
 * fixed order: start creating the Java object, adopt the returned reference as this wrapper's
 * handle, then finish.
 */
using System;
using Android.Runtime;

namespace Syrevia.MediaPlayerExtended {
	[global::Android.Runtime.Register ("net/syrevia/android/mediaplayer/BuildConfig", DoNotGenerateAcw=true)]
	public sealed class BuildConfig : global::Java.Lang.Object {

		// Metadata.xml XPath field reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/field[@name='APPLICATION_ID']"
		[Register ("APPLICATION_ID")]
		public const string ApplicationId = (string) "net.syrevia.android.mediaplayer";

		// Metadata.xml XPath field reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/field[@name='BUILD_TYPE']"
		[Register ("BUILD_TYPE")]
		public const string BuildType = (string) "release";

		// Metadata.xml XPath field reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/field[@name='DEBUG']"
		[Register ("DEBUG")]
		public const bool Debug = (bool) false;

		// Metadata.xml XPath field reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/field[@name='FLAVOR']"
		[Register ("FLAVOR")]
		public const string Flavor = (string) "";

		// Metadata.xml XPath field reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/field[@name='VERSION_CODE']"
		[Register ("VERSION_CODE")]
		public const int VersionCode = (int) 35;

		// Metadata.xml XPath field reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/field[@name='VERSION_NAME']"
		[Register ("VERSION_NAME")]
		public const string VersionName = (string) "4.4.1";

		/// <summary>
		/// Links the JNI class name to this managed type; class_ref, ThresholdClass and
		/// ThresholdType all read from it.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("net/syrevia/android/mediaplayer/BuildConfig", typeof (BuildConfig));

		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java object; transfer tells whether the wrapper takes over the given
		/// reference.
		/// </summary>
		internal BuildConfig (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/class[@name='BuildConfig']/constructor[@name='BuildConfig' and count(parameter)=0]"
		[Register (".ctor", "()V", "")]
		public unsafe BuildConfig () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle that is already set means the Java object exists, so creating another one
			// is skipped.
			if (Handle != IntPtr.Zero)
				return;

			// "()V" is the JNI signature of the no-argument constructor, and the runtime type is
			// passed so that a derived managed type is used.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", this.GetType (), null);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			// Runs only after SetHandle, because finishing works on this peer through its handle.
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}
	}
}
