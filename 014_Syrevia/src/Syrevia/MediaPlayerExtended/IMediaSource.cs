/*
 * Declares the managed view of the Java MediaSource interface, with two getters: one for the audio
 * extractor and one for the video extractor. Their Register attributes name handler factories in
 * IMediaSourceInvoker, so calls from Java onto a managed implementation go through that class's
 * callbacks.
 */
using Android.Runtime;

namespace Syrevia.MediaPlayerExtended {
	/// <summary>
	/// DoNotGenerateAcw is set because the Java interface already exists, so no Java wrapper is
	/// generated for it.
	/// </summary>
	[global::Android.Runtime.Register ("net/syrevia/android/mediaplayer/MediaSource", DoNotGenerateAcw=true)]
	interface IMediaSource : IJavaObject {

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/interface[@name='MediaSource']/method[@name='getAudioExtractor' and count(parameter)=0]"
		[Register ("getAudioExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetAudioExtractorHandler:Syrevia.MediaPlayerExtended.IMediaSourceInvoker, Syrevia.MediaPlayerExtended")]
		global::Syrevia.MediaPlayerExtended.MediaExtractor AudioExtractor { [Register ("getAudioExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetAudioExtractorHandler:Syrevia.MediaPlayerExtended.IMediaSourceInvoker, Syrevia.MediaPlayerExtended")] get; }

		// Metadata.xml XPath method reference: path="/api/package[@name='net.syrevia.android.mediaplayer']/interface[@name='MediaSource']/method[@name='getVideoExtractor' and count(parameter)=0]"
		[Register ("getVideoExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetVideoExtractorHandler:Syrevia.MediaPlayerExtended.IMediaSourceInvoker, Syrevia.MediaPlayerExtended")]
		global::Syrevia.MediaPlayerExtended.MediaExtractor VideoExtractor { [Register ("getVideoExtractor", "()Lnet/syrevia/android/mediaplayer/MediaExtractor;", "GetGetVideoExtractorHandler:Syrevia.MediaPlayerExtended.IMediaSourceInvoker, Syrevia.MediaPlayerExtended")] get; }

	}
}
