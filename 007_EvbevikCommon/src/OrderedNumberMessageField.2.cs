/*
 * Predefined, read-only "Msg #" column typed as uint. Its GetValue returns null for every object,
 * so the field itself supplies no number.
 */
namespace Evbevik.Common
{
    public class OrderedNumberMessageField : DisplayableField
    {
        public OrderedNumberMessageField() : base("_$OrderNumber", "Msg #", typeof(uint))
        {
        }

        public override object GetValue(object displayableObject)
        {
            return null;
        }

        public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.Predefined;
        public override bool IsSettable => false;
    }
}
