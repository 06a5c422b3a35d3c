/*
 * Turns a string into a usable file name by replacing characters that are invalid in paths or file
 * names with spaces, so the length stays the same.
 */
using System.IO;
using System.Text;

namespace Evbevik.GUI.Shared.Utils
{
    public static class FileNameCleaner
    {
        public static string GetValidFileName(string fileName)
        {
            // Null passes through as null, and an empty string comes back empty.
            if (fileName == null) return null;
            char[] invalidChars = Path.GetInvalidPathChars();
            StringBuilder sb = new StringBuilder(fileName);
            foreach (char invalidChar in invalidChars)
            {
                sb.Replace(invalidChar, ' ');
            }

            // Path.GetInvalidPathChars varies by platform, so these reserved file-name characters
            // are also replaced explicitly.
            sb.Replace('?', ' ');
            sb.Replace('"', ' ');
            sb.Replace('/', ' ');
            sb.Replace('\\', ' ');
            sb.Replace('>', ' ');
            sb.Replace('<', ' ');
            sb.Replace('*', ' ');
            sb.Replace('|', ' ');
            sb.Replace(':', ' ');
            // NUL, backspace, line feed, carriage return and tab also become spaces.
            sb.Replace((char)0, ' ');
            sb.Replace((char)8, ' ');
            sb.Replace((char)10, ' ');
            sb.Replace((char)13, ' ');
            sb.Replace((char)9, ' ');

            return sb.ToString();
        }
    }
}
