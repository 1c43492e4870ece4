/*
 * Reads a print job title from a %%Title: line, or from a PJL JOB NAME line, and strips the token
 * and surrounding spaces.
 */
using System;
using NLog;

namespace dramerio.Obiwan.Printing
{
    public class TitleResolver
    {
        public static string ReadFromDriverComments(string streamContent)
        {
            var token = "%%Title:";

            var titleLine = StringExtractorHelper.ExtractLineByToken(token, streamContent);
            return titleLine.Replace(token, "").Trim();
        }

        public static string ReadFromPortComments(string streamContent)
        {
            var token = "@PJL JOB NAME=";

            var titleLine = StringExtractorHelper.ExtractLineByToken(token, streamContent);
            // Double quotes are also removed, so @PJL JOB NAME="Report" yields Report.
            return titleLine.Replace(token, "").Trim().Trim('\"').Trim();
        }
    }
}
