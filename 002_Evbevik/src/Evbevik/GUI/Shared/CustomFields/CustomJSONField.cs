/*
 * Column whose value comes from parsing the message source text as JSON and returning the first
 * token that one of several JSON paths selects. Paths are stored one per line in JSONPath and
 * tried in order. GetPersistableField saves the paths, the type name and the field source, and
 * CreateFromPersistableField rebuilds an equal field from them.
 */
using Evbevik.Common.Utils;
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evbevik.Common;

namespace Evbevik.GUI.Shared.CustomFields
{
    public class CustomJSONField: CustomFieldBase
    {
        public string JSONPath;

        /// <summary>
        /// The display name serves as both property name and display name, so JSONPath never
        /// identifies the column.
        /// </summary>
        public CustomJSONField(string jsonPath, string displayName, Type fieldType, FieldSourceType fieldSource) : base(displayName, displayName, fieldType, fieldSource)
        {
            this.JSONPath = jsonPath;
        }

        public override object GetMatchedValue(TextReader streamReader)
        {
            // Lets use newtonsoft.json
            using (var jsonReader = new JsonTextReader(streamReader))
            {
                // Invalid JSON throws here; the base GetValue overloads catch it and the column
                // shows no value.
                var token = JToken.Load(jsonReader);
                // Example: with JSONPath "$.id" and "$.header.id" on two lines, a body lacking
                // "id" falls through to "$.header.id". If no path matches, the method returns
                // null.
                var separateLines = CustomValueHelper.GetSeparateLines(JSONPath);
                foreach (var jsonPath in separateLines)
                {
                    var fieldValue = token.SelectToken(jsonPath);
                    if (fieldValue != null)
                    {
                        // ToObject already yields fieldType, so the base class ChangeType step is
                        // normally skipped.
                        return fieldValue.ToObject(fieldType);
                    }
                }
            }
            return null;
        }

        public override PersistableField GetPersistableField()
        {
            PersistableField p = base.GetPersistableField();
            p["JSONPath"] = JSONPath;
            p["Type"] = fieldType.FullName;
            FieldSourceHelper.SaveFieldSource(FieldSource, p);
            return p;
        }

        public static CustomJSONField CreateFromPersistableField(PersistableField savedField)
        {
            // CRLF is collapsed to LF first and then every LF is expanded, so mixed line endings
            // end up as CRLF without producing "\r\r\n".
            return new CustomJSONField(
				savedField["JSONPath"].Replace("\r\n", "\n").Replace("\n", "\r\n"),
				savedField.Name,
				Type.GetType(savedField["Type"]), FieldSourceHelper.LoadFieldSource(savedField));
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.CustomJSON;

        public override string ToString()
        {
            return $"JSON: '{JSONPath}'";
        }

		public override string ColumnPickerName => $"{DisplayName} (JSON)";
	}
}
