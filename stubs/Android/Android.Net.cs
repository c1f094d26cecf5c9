// Stand-in for Android.Net (Mono.Android): Uri as a parsed string.
namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private readonly System.Uri _parsed;

        private Uri(string text)
        {
            _text = text;
            // Relative text keeps its query and fragment in Path, which Android strips from the
            // path.
            System.Uri.TryCreate(text, System.UriKind.Absolute, out _parsed);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Scheme => _parsed?.Scheme;

        public string Authority => _parsed?.Authority;

        /// <summary>The decoded path.</summary>
        public string Path => _parsed != null ? System.Uri.UnescapeDataString(_parsed.AbsolutePath) : _text;

        public string LastPathSegment => System.IO.Path.GetFileName(Path);

        public override string ToString() => _text;

        public override bool Equals(object obj) => obj is Uri other && other._text == _text;

        public override int GetHashCode() => _text.GetHashCode();
    }
}
