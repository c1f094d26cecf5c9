/*
 * Lets the runtime find the managed type for a Java class in one package. RegisterPackages gives
 * TypeManager the package prefix and a lookup delegate. On a lookup, that delegate builds its
 * table of "java:managed" name pairs on first use, and Lookup turns the matching managed name into
 * a System.Type. The table is built once and then reused.
 */
using Android.Runtime;

// This file was automatically generated and will be overwritten each time you build your project.
// Changes to this file may cause incorrect behavior and will be lost if the code is regenerated.

namespace Java.Interop {
	internal class __TypeRegistrations {

		public static void RegisterPackages ()
		{
			global::Java.Interop.TypeManager.RegisterPackages (
				new[] {
					"net/syrevia/android/mediaplayer",
				},
				new[] {
					new global::System.Converter <string, global::System.Type> (lookup_net_syrevia_android_mediaplayer_package),
				}
			);
		}

		static global::System.Type Lookup (string [] mappings, string javaType)
		{
			var type = global::Java.Interop.TypeManager.LookupTypeMapping (mappings, javaType);
			// A null mapping means the Java class has no entry, so null is returned without
			// calling Type.GetType.
			return type == null? null : global::System.Type.GetType (type);
		}

		static global::System.Type? lookup_net_syrevia_android_mediaplayer_package (string klass)
		{
			// The array is built on the first lookup only, and later calls reuse it.
			if (package_net_syrevia_android_mediaplayer_mappings == null) {
				package_net_syrevia_android_mediaplayer_mappings = new global::System.String [] {
					"net/syrevia/android/mediaplayer/BuildConfig:Syrevia.MediaPlayerExtended.BuildConfig",
					"net/syrevia/android/mediaplayer/Cue:Syrevia.MediaPlayerExtended.Cue",
					"net/syrevia/android/mediaplayer/FileSource:Syrevia.MediaPlayerExtended.FileSource",
					"net/syrevia/android/mediaplayer/MediaExtractor:Syrevia.MediaPlayerExtended.MediaExtractor",
					"net/syrevia/android/mediaplayer/MediaPlayer:Syrevia.MediaPlayerExtended.MediaPlayer",
					"net/syrevia/android/mediaplayer/MediaPlayer$SeekMode:Syrevia.MediaPlayerExtended.MediaPlayer/SeekMode",
					"net/syrevia/android/mediaplayer/UriSource:Syrevia.MediaPlayerExtended.UriSource",
					"net/syrevia/android/mediaplayer/VideoView:Syrevia.MediaPlayerExtended.VideoView",
				};
			}
			return Lookup (package_net_syrevia_android_mediaplayer_mappings, klass);
		}

		static global::System.String[]? package_net_syrevia_android_mediaplayer_mappings;
	}
}
