/*
 * Returns the trimmed text from the first occurrence of a token up to the next newline, with the
 * token itself included; returns an empty string if the token or a following newline is missing.
 */
namespace dramerio.Obiwan.Printing
{
    public class StringExtractorHelper
    {
        public static string ExtractLineByToken(string token, string content)
        {
            var start = content.IndexOf(token);
            if (start < 0)
            {
                return string.Empty;
            }

            var end = content.IndexOf("\n", start);
            if (end < 0)
            {
                return string.Empty;
            }

            return content.Substring(start, end - start).Trim();
        }
    }
}
