/*
 * Holds the saved column fields and grid layout for each queue type in XML-serializable
 * dictionaries, with grid layouts kept as opaque byte arrays. CreateFromDisplayFields copies both
 * from a display field repository for each used queue type. SetDisplayField writes them back into
 * that repository's field sets when settings are restored.
 */
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.MQ;

namespace Evbevik.GUI.Shared.Settings
{
    public class PersistableFieldsRepository
    {
        public SerializableDictionary<QueueType, byte[]> PerQueueTypeGridSettings = new SerializableDictionary<QueueType, byte[]>();

        public SerializableDictionary<QueueType, List<PersistableField>> PerQueueTypeList = new SerializableDictionary<QueueType, List<PersistableField>>();

        public static PersistableFieldsRepository CreateFromDisplayFields(IDisplayFieldRepository displayFieldRepository)
        {
            PersistableFieldsRepository fieldsRepository = new PersistableFieldsRepository();

            foreach (QueueType type in displayFieldRepository.UsedQueueTypes)
            {
                DisplayableFieldSet fieldSet = displayFieldRepository.GetFieldSet(type);
                fieldsRepository.SetPersistableFields(type, fieldSet.GetPersistableFields());
                fieldsRepository.SetGridSeetings(type, fieldSet.GridSettings);
            }

            return fieldsRepository;
        }

        public void SetDisplayField(IDisplayFieldRepository displayFieldRepository)
        {
            // Only queue types that have a saved field list are restored; a failure for one type
            // is swallowed, so the remaining types still load.
            foreach (QueueType queueType in PerQueueTypeList.Keys)
            {
                try
                {
                    DisplayableFieldSet fieldSet = displayFieldRepository.GetFieldSet(queueType);
                    fieldSet.SetFromPersistedFields(GetPersistableFields(queueType));
                    // A type with no saved grid layout gets null here, which replaces any layout
                    // the field set already had.
                    fieldSet.GridSettings = GetGridSettings(queueType);
                }
                catch
                {
                }
            }
        }

        private List<PersistableField> GetPersistableFields(QueueType queueType)
        {
            // A missing type gets an empty list, and that list is stored, so later calls return
            // the same list.
            if (!PerQueueTypeList.ContainsKey(queueType))
            {
                PerQueueTypeList[queueType] = new List<PersistableField>();
            }

            return PerQueueTypeList[queueType];
        }

        private void SetPersistableFields(QueueType queueType, List<PersistableField> persistableFields)
        {
            PerQueueTypeList[queueType] = persistableFields;
        }

        private byte[] GetGridSettings(QueueType queueType)
        {
            if (!PerQueueTypeGridSettings.ContainsKey(queueType))
            {
                // Unlike the field lists, nothing is stored for a missing type.
                return null;
            }

            return PerQueueTypeGridSettings[queueType];
        }

        private void SetGridSeetings(QueueType queueType, byte[] gridSettings)
        {
            PerQueueTypeGridSettings[queueType] = gridSettings;
        }
    }
}
