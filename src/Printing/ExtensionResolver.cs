namespace dramerio.Obiwan.Printing
{
    public class ExtensionResolver
    {
        /// <summary>
        /// Checks the content of the given Printstream for some magic keys
        /// </summary>
        /// <param name="streamContent">Part of the printstream</param>
        public static string Resolve(string streamContent)
        {
            // Checks run in order and the first match wins, so a stream holding both "%!PS" and a
            // PCL language line is classed as "ps".
            if (streamContent.Contains("%!PS"))
            {
                return "ps";
            }

            if (streamContent.Contains("@PJL ENTER LANGUAGE=POSTSCRIPT"))
            {
                return "ps";
            }

            if (streamContent.Contains("@PJL ENTER LANGUAGE=PCL"))
            {
                return "pcl";
            }

            // With no marker found, the stream is still saved as PostScript.
            return "ps";
        }
    }
}
