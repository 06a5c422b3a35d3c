/*
 * Column whose value is taken from the whole source text by a regular expression. The result is
 * the first capture group when it matched, otherwise the whole match, otherwise null. The compiled
 * Regex is cached and rebuilt only when RegexPattern has changed since the last match, and the
 * pattern, type name and source are persisted the same way as for the JSON column.
 */
using Evbevik.Common;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Evbevik.GUI.Shared.CustomFields
{
    public class CustomRegexField : CustomFieldBase
    {
        public string RegexPattern;

        /// <summary>
        /// Cached compiled pattern, built lazily on the first match.
        /// </summary>
        private Regex regex;

        /// <summary>
        /// RegexPattern is public and may be reassigned, so this records which pattern the cached
        /// Regex was built from.
        /// </summary>
        private string lastUsedPattern;

        public CustomRegexField(string regex, string displayName, Type fieldType, FieldSourceType fieldSource) : base(displayName, displayName, fieldType, fieldSource)
        {
            RegexPattern = regex;
        }

        public override object GetMatchedValue(TextReader streamReader)
        {
            if (RegexPattern != lastUsedPattern || regex == null)
            {
                // Lets use a regex
                regex = new Regex(RegexPattern);
                lastUsedPattern = RegexPattern;
            }
            // The whole source is read into memory, so the pattern can match anywhere in the text,
            // across lines.
            var s = streamReader.ReadToEnd();
            var match = regex.Match(s);

            // Match group with index = 1 is the first group in the regex.
            if (match.Groups.Count > 1 && match.Groups[1].Success)
            {
                return match.Groups[1].Value;
            }
            // No group in the regex.
            else if (match.Success)
            {
                return match.Value;
            }

            return null;
        }

        public override PersistableField GetPersistableField()
        {
            PersistableField p = base.GetPersistableField();
            p["Regex"] = RegexPattern;
            p["Type"] = fieldType.FullName;
            FieldSourceHelper.SaveFieldSource(FieldSource, p);
            return p;
        }

        public static CustomRegexField CreateFromPersistableField(PersistableField savedField)
        {
            return new CustomRegexField(savedField["Regex"], savedField.Name, Type.GetType(savedField["Type"]), FieldSourceHelper.LoadFieldSource(savedField));
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.CustomRegex;

        public override string ToString()
        {
            return $"Regex: '{RegexPattern}'";
        }

		public override string ColumnPickerName => $"{DisplayName} (Regex)";
	}
}
