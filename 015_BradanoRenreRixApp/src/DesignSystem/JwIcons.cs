/*
 * Loads a glyph-name-to-codepoint table once from a JSON file in the app package and answers glyph
 * lookups from it. The table is read lazily on the first subscription, on the default scheduler.
 * Every later lookup replays that one cached result, so the file is parsed only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xamarin.Essentials;

namespace Bradano.RenreRix.App.DesignSystem
{
    public static class JwIcons
    {
        class JwIconsCodepoints
        {
            public Dictionary<string, int> codepoints { get; set; }
            public string[] mirrorForRTL { get; set; }
        }

        /// <summary>
        /// Defer plus Replay(1).AutoConnect starts the load at the first subscriber and shares its
        /// single result with all later ones. A failed load is replayed as an error too, not
        /// retried.
        /// </summary>
        static readonly IObservable<IReadOnlyDictionary<string, string>> LoadCodepoints =
            Observable.Defer(() =>
                Observable.FromAsync(async () =>
                {
                    // On UWP the file sits under Assets; elsewhere Path.Combine with an empty
                    // first part yields the bare file name.
                    using var stream = await FileSystem.OpenAppPackageFileAsync(
                        Path.Combine(DeviceInfo.Platform == DevicePlatform.UWP ? "Assets" : string.Empty, "jw-icons-external-codepoints.json")).ConfigureAwait(false);
                    using var reader = new StreamReader(stream);
                    return JsonSerializer.Deserialize<JwIconsCodepoints>(reader.ReadToEnd()).codepoints
                        .ToDictionary(
                            kv => kv.Key,
                            kv => $@"\u{Convert.ToUInt16(kv.Value).ToString("X2")}");
                }, Scheduler.Default)
            ).Replay(1).AutoConnect();

        /// <summary>
        /// Regex.Unescape turns the stored escape into the actual character; an unknown name yields
        /// null.
        /// </summary>
        public static IObservable<string> FindGlyphUnicodeValue(string glyphName) =>
            LoadCodepoints.Select(dict => dict.TryGetValue(glyphName, out var cp) ? Regex.Unescape(cp) : null);
    }
}
