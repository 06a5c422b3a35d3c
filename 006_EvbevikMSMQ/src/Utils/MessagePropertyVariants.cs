using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Evbevik.MSMQ.Utils
{
    /// <summary>
    /// Property bag for the mqrt.dll property calls: values are seeded by id (basePropertyId up to
    /// basePropertyId + maxProperties - 1), Lock builds the native id/PROPVARIANT/status arrays, and
    /// Unlock reads the answers back and frees what MSMQ allocated.
    /// </summary>
    public class MessagePropertyVariants
    {
        private const short VT_NULL = 1;
        private const short VT_I4 = 3;
        private const short VT_BOOL = 11;
        private const short VT_UI1 = 17;
        private const short VT_UI4 = 19;
        private const short VT_LPWSTR = 31;
        private const short VT_CLSID = 72;
        private const short VT_VECTOR = 0x1000;

        /// <summary>
        /// A PROPVARIANT is an 8-byte header holding vt, followed by two pointer-sized fields: 16
        /// bytes on 32-bit, 24 on 64-bit. Values start at byte 8.
        /// </summary>
        private static readonly int VariantSize = 8 + 2 * IntPtr.Size;

        private readonly int basePropertyId;
        private readonly short[] types;
        private readonly object[] values;
        /// <summary>
        /// Non-null only between Lock and Unlock.
        /// </summary>
        private MQPROPS locked;
        private int[] lockedIds;

        [StructLayout(LayoutKind.Sequential)]
        public class MQPROPS
        {
            public int propertyCount;
            public IntPtr propertyIdentifiers;
            public IntPtr propertyValues;
            public IntPtr status;
        }

        public MessagePropertyVariants(int maxProperties, int basePropertyId)
        {
            this.basePropertyId = basePropertyId;
            types = new short[maxProperties];
            values = new object[maxProperties];
        }

        /// <summary>
        /// propertyId must lie in basePropertyId..basePropertyId + maxProperties - 1, or the array
        /// index throws. Setting an id again overwrites it.
        /// </summary>
        private void Set(int propertyId, short vt, object value)
        {
            types[propertyId - basePropertyId] = vt;
            values[propertyId - basePropertyId] = value;
        }

        public void SetNull(int propertyId) => Set(propertyId, VT_NULL, null);

        public void SetUI1(int propertyId, byte value) => Set(propertyId, VT_UI1, value);

        public void SetI4(int propertyId, int value) => Set(propertyId, VT_I4, value);

        /// <summary>
        /// The value is stored as int. The bits are the same as the unsigned one MSMQ uses.
        /// </summary>
        public void SetUI4(int propertyId, int value) => Set(propertyId, VT_UI4, value);

        private object Get(int propertyId) => values[propertyId - basePropertyId];

        /// <summary>
        /// An unset or non-numeric entry that is null converts to 0.
        /// </summary>
        public int GetUI4(int propertyId) => Convert.ToInt32(Get(propertyId));

        /// <summary>
        /// Unlock stores VT_BOOL as int, so VARIANT_TRUE (-1) and any other non-zero value read as
        /// true.
        /// </summary>
        public bool GetBool(int propertyId) => Convert.ToInt32(Get(propertyId)) != 0;

        public string GetString(int propertyId) => Get(propertyId) as string;

        public Guid GetGuid(int propertyId) => Get(propertyId) is Guid guid ? guid : Guid.Empty;

        /// <summary>MSMQ times are seconds since 1970-01-01 UTC.</summary>
        public DateTime GetTime(int propertyId) => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((uint)Convert.ToInt32(Get(propertyId))).ToLocalTime();

        /// <summary>
        /// A missing or non-vector entry gives an empty sequence.
        /// </summary>
        public IEnumerable<string> GetStringVector(int propertyId) => Get(propertyId) as string[] ?? new string[0];

        public MQPROPS Lock()
        {
            var ids = new List<int>();
            for (int i = 0; i < types.Length; i++)
            {
                // Type 0 marks an id that was never set. Only set ids are sent, in ascending
                // order.
                if (types[i] != 0)
                    ids.Add(i + basePropertyId);
            }
            lockedIds = ids.ToArray();
            locked = new MQPROPS
            {
                propertyCount = lockedIds.Length,
                propertyIdentifiers = Marshal.AllocHGlobal(4 * Math.Max(1, lockedIds.Length)),
                propertyValues = Marshal.AllocHGlobal(VariantSize * Math.Max(1, lockedIds.Length)),
                status = Marshal.AllocHGlobal(4 * Math.Max(1, lockedIds.Length))
            };
            for (int i = 0; i < lockedIds.Length; i++)
            {
                var index = lockedIds[i] - basePropertyId;
                var variant = locked.propertyValues + i * VariantSize;
                Marshal.WriteInt32(locked.propertyIdentifiers, i * 4, lockedIds[i]);
                Marshal.WriteInt32(locked.status, i * 4, 0);
                // The whole variant is zeroed, so pointer fields start as null and VT_NULL entries
                // carry no value.
                for (int b = 0; b < VariantSize; b += 4)
                    Marshal.WriteInt32(variant, b, 0);
                Marshal.WriteInt16(variant, types[index]);
                // Only byte and int values are written in. Other types are left for MSMQ to fill.
                if (values[index] is byte ui1)
                    Marshal.WriteByte(variant, 8, ui1);
                else if (values[index] is int i4)
                    Marshal.WriteInt32(variant, 8, i4);
            }
            // Unlock must follow the native call to read the answers and free these three blocks.
            return locked;
        }

        public unsafe void Unlock()
        {
            // Without a pending Lock this does nothing, so a second call is harmless.
            if (locked == null)
                return;
            for (int i = 0; i < lockedIds.Length; i++)
            {
                var index = lockedIds[i] - basePropertyId;
                var variant = locked.propertyValues + i * VariantSize;
                var vt = Marshal.ReadInt16(variant);
                // The type MSMQ returned replaces the requested one.
                types[index] = vt;
                switch (vt)
                {
                    case VT_UI1:
                        values[index] = Marshal.ReadByte(variant, 8);
                        break;
                    case VT_BOOL:
                        // VT_BOOL is 16 bits wide.
                        values[index] = (int)Marshal.ReadInt16(variant, 8);
                        break;
                    case VT_I4:
                    case VT_UI4:
                        values[index] = Marshal.ReadInt32(variant, 8);
                        break;
                    case VT_LPWSTR:
                        var text = Marshal.ReadIntPtr(variant, 8);
                        values[index] = Marshal.PtrToStringUni(text);
                        // The text is copied before MSMQ's buffer is freed, so the pointer is not
                        // used again.
                        MSMQProxy.MQFreeMemory((void*)text);
                        break;
                    case VT_CLSID:
                        var uuid = Marshal.ReadIntPtr(variant, 8);
                        values[index] = (Guid)Marshal.PtrToStructure(uuid, typeof(Guid));
                        MSMQProxy.MQFreeMemory((void*)uuid);
                        break;
                    case VT_LPWSTR | VT_VECTOR:
                        // A string vector holds its count at byte 8 and its pointer array right
                        // after. Each string and the array are freed separately.
                        var count = Marshal.ReadInt32(variant, 8);
                        var elements = Marshal.ReadIntPtr(variant, 8 + IntPtr.Size);
                        var strings = new string[count];
                        for (int e = 0; e < count; e++)
                        {
                            var element = Marshal.ReadIntPtr(elements, e * IntPtr.Size);
                            strings[e] = Marshal.PtrToStringUni(element);
                            MSMQProxy.MQFreeMemory((void*)element);
                        }
                        MSMQProxy.MQFreeMemory((void*)elements);
                        values[index] = strings;
                        break;
                    default:
                        // Types not handled here read back as null.
                        values[index] = null;
                        break;
                }
            }
            Marshal.FreeHGlobal(locked.propertyIdentifiers);
            Marshal.FreeHGlobal(locked.propertyValues);
            Marshal.FreeHGlobal(locked.status);
            // Cleared so the next native call needs a fresh Lock.
            locked = null;
        }
    }
}
