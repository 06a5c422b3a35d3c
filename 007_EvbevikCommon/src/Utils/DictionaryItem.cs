/*
 * Holds one editable key/value row: the value shown, the value before editing, the original
 * object, and flags for how it was turned into text.
 */
namespace Evbevik.Common.Utils
{
    public class DictionaryItem
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public bool IsNull;
        public bool IsUtf8Decoded;
        public bool IsJson;

        public object ValueBeforeEditing;
        public object OriginalValue;

        public DictionaryItem()
        {
            // for serializer
        }

        public DictionaryItem(string key, object value)
        {
            this.Key = key;
            this.OriginalValue = ValueBeforeEditing = Value = value;
        }

        /// <summary>
        /// Resets the editing baseline too, so IsChanged stays false after conversion.
        /// </summary>
        internal void SetDisplayValue(string newValue)
        {
            ValueBeforeEditing = Value = newValue;
        }

        public bool IsChanged
        {
            get
            {
                // True when Value differs by Equals from ValueBeforeEditing, including being
                // cleared to null; example: "" set to null counts as changed.
                return (this.Value != null && !this.Value.Equals(ValueBeforeEditing))
                    || ((this.Value == null && ValueBeforeEditing != null));

            }
        }
    }
}
