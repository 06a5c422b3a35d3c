/*
 * Holds the columns chosen for one messaging system type, either message or queue columns,
 * starting from the underlying factory's defaults. SetFromPersistedFields rebuilds each column
 * from its saved field type, and GetPersistableFields does the reverse. Clone runs a full
 * save-and-restore round trip, so the copy gets new field objects but shares the same GridSettings
 * array.
 */
using Evbevik.Common;
using Evbevik.GUI.Shared.CustomFields;
using MessageProxyLib.MQ;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.GUI.Shared.MQ
{
    /// <summary>
    /// Represents a set of GUI columns to a messaging system type
    /// </summary>
    public class DisplayableFieldSet
    {
        /// <summary>
        /// Hook that builds CustomDotNetProperty columns; while it is unset, such saved columns
        /// make SetFromPersistedFields throw.
        /// </summary>
        public static Func<PersistableField, DisplayableField> DotNetFieldFactory;

        /// <summary>
        /// Public and replaced as a whole by ResetFields and SetFromPersistedFields, so references
        /// held elsewhere can go stale.
        /// </summary>
        public List<DisplayableField> SelectedFields;

        /// <summary>
        /// Opaque grid layout bytes; Clone copies the reference, not the contents.
        /// </summary>
        public byte[] GridSettings;

        private IDisplayableFieldsFactory underlyingFieldFactory;

        private MessagingSystemType messagingSystemType;

        private bool areMessageFields;

        public DisplayableFieldSet(IDisplayableFieldsFactory underlyingFieldFactory, MessagingSystemType messagingSystemType, bool areMessageFields)
        {
            this.underlyingFieldFactory = underlyingFieldFactory;
            this.messagingSystemType = messagingSystemType;
            this.areMessageFields = areMessageFields;
            // ToList copies the defaults, so adding or removing columns never alters the factory's
            // array.
            SelectedFields = underlyingFieldFactory.DefaultFields.ToList();
        }

        public MessagingSystemType MessagingSystemType => messagingSystemType;

        public bool AreMessageFields => areMessageFields;

        public DisplayableField[] AllAvailableFields => underlyingFieldFactory.AllAvailableFields;

        public DisplayableField[] DefaultFields => underlyingFieldFactory.DefaultFields;

        public void ResetFields()
        {
            SelectedFields = underlyingFieldFactory.DefaultFields.ToList();
        }

        public void SetFromPersistedFields(List<PersistableField> persistableFields)
        {
            // A null or empty saved list falls back to the defaults, so a set never ends up with
            // no columns.
            if (persistableFields == null || persistableFields.Count <= 0)
            {
                SelectedFields = underlyingFieldFactory.DefaultFields.ToList();
                return;
            }

            SelectedFields = new List<DisplayableField>();
            var availableFields = AllAvailableFields.ToList();

            foreach (var savedField in persistableFields)
            {
                DisplayableField field = null;
                switch (savedField.FieldType)
                {
                    case DisplayableFieldType.DotNetField:
                        // Parse standard field
                        field = availableFields.Find(f => f.PropertyName == savedField.Name).ShallowClone();
                        break;
                    case DisplayableFieldType.CustomPropertyField:
                        // Parse custom field
                        field = CustomPropertyField.CreateFromPersistableField(savedField);
                        break;
                    case DisplayableFieldType.CustomXPath:
                        // Parse custom field
                        field = CustomXPathField.CreateFromPersistableField(savedField);
                        break;
                    case DisplayableFieldType.CustomJSON:
                        // Parse custom field
                        field = CustomJSONField.CreateFromPersistableField(savedField);
                        break;
                    case DisplayableFieldType.CustomRegex:
                        // Parse custom field
                        field = CustomRegexField.CreateFromPersistableField(savedField);
                        break;
                    case DisplayableFieldType.CustomDotNetProperty:
                        // Parse custom field
                        if (DotNetFieldFactory != null)
                        {
                            field = DotNetFieldFactory(savedField);
                        }
                        break;
                }
                // Unknown field types, and CustomDotNetProperty while the hook is unset, abort the
                // restore; SelectedFields is then left with only the columns processed so far.
                if (field == null)
                {
                    throw new ApplicationException("Persistable field type not supported: " + savedField.FieldType);
                }
                // Saved column width is applied after creation because the factory methods do not
                // take it.
                field.Size = savedField.Size;
                SelectedFields.Add(field);
            }
        }

        public List<PersistableField> GetPersistableFields()
        {
            return SelectedFields.Select(field => field.GetPersistableField()).ToList();
        }

        /// <summary>
        /// Every column except the standard DotNetField ones, computed fresh on each read.
        /// </summary>
        public List<DisplayableField> CustomFields => SelectedFields.FindAll(f => f.DisplayableFieldType != DisplayableFieldType.DotNetField);

        public DisplayableFieldSet Clone()
        {
            // Built with the defaults and then overwritten by the restore, which copies every
            // selected field.
            var v = new DisplayableFieldSet(underlyingFieldFactory, messagingSystemType, areMessageFields);
            var persistableFields = GetPersistableFields();
            v.SetFromPersistedFields(persistableFields);
            v.GridSettings = GridSettings;
            return v;
        }
    }
}
