using System.Linq;

namespace Bradano.RenreRix.App.Strings
{
    /// <summary>
    /// Joins marker labels into one line.
    /// </summary>
    public static class LabelMaker
    {
        /// <summary>
        /// The first numberPerGroup labels joined by commas, followed by the "and {count} more"
        /// text when there are more.
        /// </summary>
        public static string CreateGroupedLabel(int numberPerGroup, params string[] labels)
        {
            var label = string.Join(", ", labels.Take(numberPerGroup));

            return labels.Length > numberPerGroup
                ? label + AppResources.label_languages_3_or_more
                    .Replace("{language}", string.Empty)
                    .Replace("{count}", (labels.Length - numberPerGroup).ToString())
                : label;
        }
    }
}
