namespace Bradano.RenreRix.Meps.JWMedia
{
    public static class IssueTagEx
    {
        /// <summary>
        /// An issue tag ends in "00" for each part of the date its issue leaves out: "20240300"
        /// (March 2024) gives "202403", "20240000" gives "2024".
        /// </summary>
        public static string TrimSuperfluousZeros(this string issueTag)
        {
            while (issueTag.Length > 4 && issueTag.EndsWith("00"))
            {
                issueTag = issueTag.Substring(0, issueTag.Length - 2);
            }
            return issueTag;
        }
    }
}
