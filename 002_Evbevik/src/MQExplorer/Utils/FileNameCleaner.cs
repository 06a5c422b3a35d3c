/*
 * Turns any string into one usable as a file name by replacing unwanted characters with spaces,
 * which keeps the length unchanged.
 */
namespace MQExplorer.Utils
{
    using System;
    using System.Text;
    
    using System.IO;

    public static class FileNameCleaner
    {
        public static string GetValidFileName(string fileName)
        {
            // Null input is returned as null rather than throwing.
            if (fileName == null)
                return null;
            StringBuilder sb = new StringBuilder(fileName);
            char[] invalidPathChars = Path.GetInvalidPathChars();
            foreach (char c in invalidPathChars)
            {
                sb.Replace(c, ' ');
            }

            // The explicit list covers separators, wildcards and control characters beyond the
            // invalid-path set. For example, "a/b:c?" becomes "a b c ".
            sb.Replace('?', ' ');
            sb.Replace('"', ' ');
            sb.Replace('/', ' ');
            sb.Replace('\\', ' ');
            sb.Replace('>', ' ');
            sb.Replace('<', ' ');
            sb.Replace('*', ' ');
            sb.Replace('|', ' ');
            sb.Replace(':', ' ');
            sb.Replace('\0', ' ');
            sb.Replace('\b', ' ');
            sb.Replace('\r', ' ');
            sb.Replace('\n', ' ');
            sb.Replace('\t', ' ');
            return sb.ToString();
        }
    }
}
