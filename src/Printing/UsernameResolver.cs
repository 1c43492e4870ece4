/*
 * Extracts the user name from a %%For: PostScript comment or from a PJL Username comment; returns
 * an empty string when the token is absent.
 */
using System;

namespace dramerio.Obiwan.Printing
{
    public class UsernameResolver
    {
        public static string ReadUsernameFromDriverComment(string streamContent)
        {
            var token = "%%For:";

            var forLine = StringExtractorHelper.ExtractLineByToken(token, streamContent);

            return forLine.Replace(token, "").Trim();
        }

        public static string ReadUsernameFromPjlComment(string streamContent)
        {
            var fullStartToken = "@PJL COMMENT \"Username: ";
            var valueStartToken = "Username:";

            var forLine = StringExtractorHelper.ExtractLineByToken(fullStartToken, streamContent);

            var start = forLine.IndexOf(valueStartToken);
            if (start < 0)
            {
                return string.Empty;
            }

            var end = forLine.IndexOf(';', start);
            // Takes the text between Username: and the next semicolon, e.g. @PJL COMMENT
            // "Username: u1; yields u1. A line without a semicolon makes Substring throw, and
            // FileNameResolver.Resolve turns that into a null name.
            return forLine.Substring(start, end - start).Replace(valueStartToken, "").Trim();
        }
    }
}
