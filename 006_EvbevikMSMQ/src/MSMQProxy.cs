/*
 * Calls the native MSMQ runtime in mqrt.dll through P/Invoke for management counters, outgoing and
 * subqueue names, next hops, private computer settings, moving a message to a subqueue and
 * registering the internal certificate. Most reads follow one pattern: allocate unmanaged slots
 * for a single property id, a VT_NULL variant that MSMQ fills, and a status word. Then call
 * MQMgmtGetInfo or MQGetPrivateComputerInformation, check the result, copy the variant back, and
 * free the slots in finally. GetMachineName maps each machine name first. Numeric readers report
 * failure as 0, GetOutgoingQueues returns null, and GetMultiStringInfo throws MSMQException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Messaging;
using System.Collections.Specialized;
using Evbevik.Common;
using Evbevik.MSMQ.Utils;
using System.Transactions;

namespace Evbevik.MSMQ
{
	public static class MSMQProxy
	{
		#region MSMQ COM Constants

		// queue access types
		private const int MQ_MOVE_ACCESS = 4;

		// queue share modes
		private const int MQ_DENY_NONE = 0;

		//	Queue Properties
		public const int PROPID_Q_BASE = 100;
		public const int PROPID_Q_INSTANCE = 101;
		public const int PROPID_Q_TYPE = 102;
		public const int PROPID_Q_PATHNAME = 103;
		public const int PROPID_Q_JOURNAL = 104;
		public const int PROPID_Q_QUOTA = 105;
		public const int PROPID_Q_BASEPRIORITY = 106;
		public const int PROPID_Q_JOURNAL_QUOTA = 107;
		public const int PROPID_Q_LABEL = 108;
		public const int PROPID_Q_CREATE_TIME = 109;
		public const int PROPID_Q_MODIFY_TIME = 110;
		public const int PROPID_Q_AUTHENTICATE = 111;
		public const int PROPID_Q_PRIV_LEVEL = 112;
		public const int PROPID_Q_TRANSACTION = 113;
		public const int PROPID_Q_PATHNAME_DNS = 124;
        public const int PROPID_Q_MULTICAST_ADDRESS = 125;
        public const int PROPID_Q_ADS_PATH = 126;

		// Management Properties
		public const int PROPID_MGMT_MSMQ_BYTES_IN_ALL_QUEUES = 6;
		/// <summary>
		/// ACTIVEQUEUES and QUEUE_LOCATION drive GetOutgoingQueues; QUEUE_NEXTHOPS and
		/// QUEUE_SUBQUEUE_NAMES feed the string-array reader.
		/// </summary>
		const int PROPID_MGMT_MSMQ_ACTIVEQUEUES = 1;
		public const int PROPID_MGMT_QUEUE_MESSAGE_COUNT = 7;
		public const int PROPID_MGMT_QUEUE_BYTES_IN_QUEUE = 8;
		public const int PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT = 9;
		public const int PROPID_MGMT_QUEUE_BYTES_IN_JOURNAL = 10;
		public const int PROPID_MGMT_QUEUE_EOD_NO_ACK_COUNT = 20;
		public const int PROPID_MGMT_QUEUE_EOD_NO_READ_COUNT = 19;
		public const int PROPID_MGMT_QUEUE_STATE = 11;
		public const int PROPID_PC_VERSION = 5801;
        public const int PROPID_PC_DS_ENABLED = 5802;

        const int PROPID_MGMT_QUEUE_NEXTHOPS = 12;
		const int PROPID_MGMT_QUEUE_LOCATION = 4;
		public const int PROPID_MGMT_QUEUE_SUBQUEUE_COUNT = 26;
		public const int PROPID_MGMT_QUEUE_SUBQUEUE_NAMES = 27;

		/// <summary>
		/// Object names for MQMgmtGetInfo; MACHINE addresses the whole computer rather than one
		/// queue.
		/// </summary>
		private const string MO_MACHINE_TOKEN = "MACHINE";
		private const string MO_QUEUE_TOKEN = "QUEUE";

		#endregion

		#region MSMQ COM Structures

		/// <summary>
		/// Request block: cProp entries in each of three parallel unmanaged arrays of property ids,
		/// variants and status codes; every caller here sets cProp to 1 and allocates single slots.
		/// </summary>
		private struct MQMGMTPROPS
		{
			public uint cProp;
			public IntPtr aPropID;
			public IntPtr aPropVar;
			public IntPtr status;
		}

		/// <summary>
		/// All members overlay the same 8 bytes, so which one is meaningful depends on the vt MSMQ
		/// writes back; each reader picks the member it expects.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 8)]
		private struct UnionedVariant
		{
			[FieldOffset(0)] public uint ulVal;
			[FieldOffset(0)] public UInt64 ulongVal;
			[FieldOffset(0)] public CALPWSTR calpwstr;
			[FieldOffset(0)] public unsafe char* pwszVal;
		}
		/// <summary>
		/// Mirrors the PROPVARIANT layout: a 2-byte type tag and three reserved words fill 8 bytes,
		/// then the 8-byte union, 16 in all, which sizes each variant slot.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		struct MQPROPVariant
		{
			public ushort vt;
			public UInt16 wReserved1;
			public UInt16 wReserved2;
			public UInt16 wReserved3;
			public UnionedVariant Val;
		}

		/// <summary>
		/// cElems pointers to null-terminated wide strings, each string and the array itself
		/// released through MQFreeMemory after use.
		/// </summary>
		private struct CALPWSTR
		{
			public uint cElems;
			public unsafe char** pElems;
		}

		/// <summary>
		/// Same shape as MQMGMTPROPS, passed to MQGetPrivateComputerInformation.
		/// </summary>
		private struct MQPRIVATEPROPS
		{
			public uint cProp;
			public IntPtr aPropID;
			public IntPtr aPropVar;
			public IntPtr status;
        }
		#endregion

		#region VT Constants

		/// <summary>
		/// Standard VARTYPE codes; VT_NULL marks an empty variant for MSMQ to fill with its own
		/// type and value.
		/// </summary>
		const byte VT_NULL = 1;
		const byte VT_BOOL = 11;
		const byte VT_UI1 = 17;
		const byte VT_UI2 = 18;
		const byte VT_UI4 = 19;
		const byte VT_UI8 = 21;
		const byte VT_LPWSTR = 31;

		#endregion

		[DllImport("mqrt.dll", CharSet = CharSet.Unicode)]
		private static extern int MQOpenQueue(string formatName, int access, int shareMode, ref IntPtr hQueue);

		[DllImport("mqrt.dll")]
		private static extern int MQCloseQueue(IntPtr queue);

		[DllImport("mqrt.dll")]
		private static extern int MQMoveMessage(IntPtr sourceQueue, IntPtr targetQueue, long lookupID, IDtcTransaction transaction);
		
		[DllImport("mqrt.dll")]
		private static extern int MQMgmtGetInfo([MarshalAs(UnmanagedType.BStr)] string computerName, [MarshalAs(UnmanagedType.BStr)] string objectName, ref MQMGMTPROPS mgmtProps);

		[DllImport("mqrt.dll")]
		private static extern int MQGetPrivateComputerInformation([MarshalAs(UnmanagedType.BStr)] string computerName, ref MQPRIVATEPROPS mgmtProps);

		/// <summary>
		/// Overload taking a MessagePropertyVariants.MQPROPS block, used by
		/// GetQueueManagementProperties after Lock.
		/// </summary>
		[DllImport("mqrt.dll", CharSet = CharSet.Unicode)]
		private static extern int MQMgmtGetInfo(string computerName, string formatName, MessagePropertyVariants.MQPROPS queueProperties);

		[DllImport("mqrt.dll", EntryPoint = "MQGetQueueProperties", CharSet = CharSet.Unicode)]
		private static extern int IntMQGetQueueProperties(string formatName, MessagePropertyVariants.MQPROPS queueProperties);

		/// <summary>
		/// Releases memory MSMQ allocated for a result; buffers this class allocates go through
		/// Marshal.FreeHGlobal instead.
		/// </summary>
		[DllImport("mqrt.dll")]
		public static extern unsafe int MQFreeMemory(void* queue);

        private const int MQCERT_REGISTER_ALWAYS = 1;
        private const int MQCERT_REGISTER_IF_NOT_EXIST = 2;

        /// <summary>
        /// Informational code RegisterInternalCertificate accepts as success alongside 0.
        /// </summary>
        private const uint MQ_INFORMATION_INTERNAL_USER_CERT_EXIST = 0x400E000A;

        [DllImport("mqrt.dll", CharSet = CharSet.None)]
        static extern int MQRegisterCertificate(int flags, IntPtr certBuffer, int certBufferLength);

        public static bool IsADInstalled()
        {
            // Reads PROPID_PC_DS_ENABLED with a null machine name; failures read as 0, so they
            // report false.
            return GetPrivateComputerInformation(null, PROPID_PC_DS_ENABLED) != 0;
        }

        private static int GetPrivateComputerInformation(string machine, int propertyId)
        {
            MQPRIVATEPROPS props;
            MQPROPVariant var;

            var = new MQPROPVariant()
            {
                vt = VT_NULL,
            };

            props = new MQPRIVATEPROPS()
            {
                cProp = 1,
            };

            try
            {
                // Four bytes hold one 32-bit property id, matching cProp 1.
                props.aPropID = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(props.aPropID, propertyId);

                props.aPropVar = Marshal.AllocHGlobal(
                    Marshal.SizeOf(typeof(MQPROPVariant)));

                var = new MQPROPVariant();
                var.vt = VT_NULL;
                Marshal.StructureToPtr(var, props.aPropVar, false);

                props.status = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(props.status, 0);

                int result = MQGetPrivateComputerInformation(GetMachineName(machine), ref props);

                if (result != 0)
                {
                    return 0;
                }

                // The call can succeed while this one property fails, so its status word is
                // checked separately.
                if (Marshal.ReadInt32(props.status) != 0)
                {
                    return 0;
                }

                var = (MQPROPVariant)Marshal.PtrToStructure(props.aPropVar,
                    typeof(MQPROPVariant));

                // Takes the low 32-bit member of the union; error paths also return 0, so 0 can't
                // tell failure from a real zero.
                return (int)var.Val.ulVal;
            }
            finally
            {
                Marshal.FreeHGlobal(props.aPropID);
                Marshal.FreeHGlobal(props.aPropVar);
                Marshal.FreeHGlobal(props.status);
            }
        }

		public static UInt64 GetAllQueueSizes(string machine)
		{
			MQMGMTPROPS props;
			MQPROPVariant var;

			props = new MQMGMTPROPS()
			{
				cProp = 1,
			};

			try
			{
				props.aPropID = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(props.aPropID, PROPID_MGMT_MSMQ_BYTES_IN_ALL_QUEUES);

				props.aPropVar = Marshal.AllocHGlobal(
					Marshal.SizeOf(typeof(MQPROPVariant)));
				Marshal.StructureToPtr(new MQPROPVariant() { vt = VT_NULL }, props.aPropVar, false);

				props.status = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(props.status, 0);

				// The MACHINE object name makes this a computer-wide byte total over all queues,
				// read from the 64-bit union member.
				int result = MQMgmtGetInfo(GetMachineName(machine),
					MO_MACHINE_TOKEN,
					ref props);

				if (result != 0)
				{
					return 0;
				}

				if (Marshal.ReadInt32(props.status) != 0)
				{
					return 0;
				}

				var = (MQPROPVariant)Marshal.PtrToStructure(props.aPropVar, typeof(MQPROPVariant));

				return var.Val.ulongVal;
			}
			finally
			{
				Marshal.FreeHGlobal(props.aPropID);
				Marshal.FreeHGlobal(props.aPropVar);
				Marshal.FreeHGlobal(props.status);
			}
		}

		public static uint GetQueueUintInformation(string machine,
													string queue,
													int propertyId)
		{
			MQMGMTPROPS props;
			MQPROPVariant var;

			props = new MQMGMTPROPS()
			{
				cProp = 1,
			};

			try
			{
				props.aPropID = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(props.aPropID, propertyId);

				props.aPropVar = Marshal.AllocHGlobal(
					Marshal.SizeOf(typeof(MQPROPVariant)));
				Marshal.StructureToPtr(new MQPROPVariant() { vt = VT_NULL }, props.aPropVar, false);

				props.status = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(props.status, 0);

				// queue goes unchanged as the object name, so the caller supplies the full
				// management name, as GetOutgoingQueues does with its Queue= prefix.
				int result = MQMgmtGetInfo(GetMachineName(machine),
										queue,
										ref props);

				if (result != 0)
				{
					return 0;
				}

				if (Marshal.ReadInt32(props.status) != 0)
				{
					return 0;
				}

				var = (MQPROPVariant)Marshal.PtrToStructure(props.aPropVar, typeof(MQPROPVariant));

				return var.Val.ulVal;
			}
			finally
			{
				Marshal.FreeHGlobal(props.aPropID);
				Marshal.FreeHGlobal(props.aPropVar);
				Marshal.FreeHGlobal(props.status);
            }
        }

		public static void GetQueueProperties(string queueFormat, QueuePropertyVariants props)
		{
			// Unlock runs right after the native call and before the result is checked, so it is
			// paired with Lock even when an exception follows.
			var result = MQGetQueueProperties(queueFormat, props.Lock());
			props.Unlock();

			if (IsFatalError(result))
			{
				throw new MSMQException(result);
			}
		}

		public static void GetQueueManagementProperties(string machine, string queueFormat, QueueManagementPropertyVariants props)
		{
			machine = GetMachineName(machine);
			var result = MQMgmtGetInfo(machine, queueFormat, props.Lock());
			props.Unlock();

			if (IsFatalError(result))
			{
				throw new MSMQException(result);
			}
		}

		internal static bool IsFatalError(int value)
		{
			// Zero is success and codes whose top two bits are 01 are informational. E.g.
			// 0x400E000A & 0xC0000000 = 0x40000000, not fatal; any value with the top bit set
			// fails that test and is fatal.
			bool isSuccess = (value == 0);
			bool isHrInfo = ((value & unchecked((int)0xC0000000)) == unchecked((int)0x40000000));
            return !isHrInfo && !isSuccess;
        }

		public static unsafe StringCollection GetOutgoingQueues(string machine)
		{
			machine = GetMachineName(machine);

			MQPROPVariant localvar;
			MQMGMTPROPS mgmtprops;
			StringCollection queuesopened;

			localvar = new MQPROPVariant() { vt = VT_NULL };
			mgmtprops = new MQMGMTPROPS()
			{
				cProp = 1,
				};

			queuesopened = new StringCollection();

			try
			{
				mgmtprops.aPropID = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(mgmtprops.aPropID, PROPID_MGMT_MSMQ_ACTIVEQUEUES);

				mgmtprops.aPropVar = Marshal.AllocHGlobal(
					Marshal.SizeOf(typeof(MQPROPVariant)));
				Marshal.StructureToPtr(new MQPROPVariant() { vt = VT_NULL }, mgmtprops.aPropVar, false);

				mgmtprops.status = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(mgmtprops.status, 0);

				// First pass lists the queues active on the computer; a failed call returns null
				// rather than an empty collection.
				int result = MQMgmtGetInfo(machine,
					MO_MACHINE_TOKEN,
					ref mgmtprops);

				if (result != 0)
				{
					return null;
				}

				localvar = (MQPROPVariant)Marshal.PtrToStructure(mgmtprops.aPropVar, typeof(MQPROPVariant));

				// Each name is copied to managed memory before its native string and then the
				// pointer array go back to MSMQ, so the second pass uses only managed copies.
				uint actualqueuescount = localvar.Val.calpwstr.cElems;
				string[] queues = new string[actualqueuescount];

				for (int i = 0; i < (int)actualqueuescount; i++)
				{
					queues[i] = new string(*(localvar.Val.calpwstr.pElems + i));
					MQFreeMemory(*(localvar.Val.calpwstr.pElems + i));
				}

				MQFreeMemory(localvar.Val.calpwstr.pElems);

				// distinguish remote queues
				for (int i = 0; i < (int)actualqueuescount; i++)
				{
					mgmtprops.aPropID = Marshal.AllocHGlobal(4);
					Marshal.WriteInt32(mgmtprops.aPropID, PROPID_MGMT_QUEUE_LOCATION);

					// Resets both the local copy and the native variant buffer so MSMQ
					// allocates a fresh result.
					localvar.vt = VT_NULL;
					Marshal.StructureToPtr(new MQPROPVariant() { vt = VT_NULL }, mgmtprops.aPropVar, false);

					// Location is asked per queue; queues whose query fails are left out, and only
					// those reported as REMOTE are kept.
					string formatname = "Queue=" + queues[i];

					result = MQMgmtGetInfo(machine, formatname, ref mgmtprops);
					if (result == 0)
					{
						localvar = (MQPROPVariant)Marshal.PtrToStructure(mgmtprops.aPropVar, typeof(MQPROPVariant));
						string queuelocation = new string(localvar.Val.pwszVal);

						MQFreeMemory(localvar.Val.pwszVal);

						if (queuelocation == "REMOTE")
						{
							queuesopened.Add(queues[i]);
						}
					}
				}
			}
			finally
			{
				Marshal.FreeHGlobal(mgmtprops.aPropID);
				Marshal.FreeHGlobal(mgmtprops.aPropVar);
				Marshal.FreeHGlobal(mgmtprops.status);
            }

            return queuesopened;
		}

		public static string[] GetNextHops(string Machine, string Queue)
        {
			return GetMultiStringInfo(Machine, Queue, PROPID_MGMT_QUEUE_NEXTHOPS);
		}

		private static string GetMachineName(string machineName)
		{
			// Names RemoteMSMQUtil does not report as remote become null; remote names pass
			// through unchanged.
			if(RemoteMSMQUtil.IsRemoteMachine(machineName) == false)
			{
				return null;
			}

			return machineName;
		}

        public static string[] GetMsmqSubQueueNames(string machineName, string queueFormatName)
        {
			// Subqueues are listed on the parent queue addressed with a queue= prefix; GetNextHops
			// passes its queue string unchanged.
			return GetMultiStringInfo(machineName, "queue=" + queueFormatName, PROPID_MGMT_QUEUE_SUBQUEUE_NAMES);
        }

		private static unsafe string[] GetMultiStringInfo(string machineName, string queueFormatName, int propertyId)
		{
			MQMGMTPROPS queuemgmtprops = new MQMGMTPROPS()
			{
				cProp = 1,
			};

			MQPROPVariant localvar = new MQPROPVariant() { vt = VT_NULL };

			try
			{
				queuemgmtprops.aPropID = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(queuemgmtprops.aPropID, propertyId);

				queuemgmtprops.aPropVar = Marshal.AllocHGlobal(
					Marshal.SizeOf(typeof(MQPROPVariant)));
				Marshal.StructureToPtr(new MQPROPVariant() { vt = VT_NULL }, queuemgmtprops.aPropVar, false);

				queuemgmtprops.status = Marshal.AllocHGlobal(4);
				Marshal.WriteInt32(queuemgmtprops.status, 0);

				// Unlike the numeric readers, a failing call or property status throws
				// MSMQException carrying the code.
				int res = MQMgmtGetInfo(GetMachineName(machineName),
					queueFormatName,
					ref queuemgmtprops);

				if (res != 0)
				{
					throw new MSMQException(res);
				}

				if (Marshal.ReadInt32(queuemgmtprops.status) != 0)
				{
					throw new MSMQException(Marshal.ReadInt32(queuemgmtprops.status));
				}

				localvar = (MQPROPVariant)Marshal.PtrToStructure(queuemgmtprops.aPropVar, typeof(MQPROPVariant));

				string[] result = new string[localvar.Val.calpwstr.cElems];

				for (int i = 0; i < (int)localvar.Val.calpwstr.cElems; i++)
				{
					result[i] = new string(*(localvar.Val.calpwstr.pElems + i));
				}

				return result;
			}
			finally
			{
				// localvar stays VT_NULL until the variant is read back, so after an early throw
				// there is no MSMQ-owned array to free.
				if (localvar.vt != VT_NULL)
				{
					for (int i = 0; i < (int)localvar.Val.calpwstr.cElems; i++)
					{
						MQFreeMemory(*(localvar.Val.calpwstr.pElems + i));
					}

					MQFreeMemory(localvar.Val.calpwstr.pElems);
				}

				Marshal.FreeHGlobal(queuemgmtprops.aPropID);
				Marshal.FreeHGlobal(queuemgmtprops.aPropVar);
				Marshal.FreeHGlobal(queuemgmtprops.status);
            }
        }

        public static void MoveToSubQueue(MessageQueue queue, string subqueuePath, long lookupId, bool useTransaction)
        {
			IntPtr targetHandle = IntPtr.Zero;
			// A failed open throws ApplicationException wrapping the native code; no handle needs
			// closing because the try starts after it.
			int openResult = MQOpenQueue(subqueuePath, MQ_MOVE_ACCESS, MQ_DENY_NONE, ref targetHandle);
			if (openResult != 0)
			{
				throw new ApplicationException("Failed to open queue: " + subqueuePath, new Win32Exception(openResult));
			}
			try
			{
				//similar to transaction scope
				var currentTransaction = System.Transactions.Transaction.Current;
				IDtcTransaction nativeTransaction = null;
				// A DTC transaction is passed only when the caller asks for one and an ambient
				// System.Transactions transaction exists; otherwise null moves the message outside
				// any transaction.
				if (currentTransaction != null && useTransaction)
				{
					nativeTransaction = TransactionInterop.GetDtcTransaction(currentTransaction);
				}

				// The source is the MessageQueue's read handle, and lookupId picks the message
				// within it.
				int moveResult = MQMoveMessage(queue.ReadHandle, targetHandle, lookupId, nativeTransaction);
				if (moveResult != 0)
				{
					throw new ApplicationException("Failed to move message to queue: " + subqueuePath, new Win32Exception(moveResult));
				}
			}
			finally
			{
				// The target handle is closed whether the move succeeded or threw.
				MQCloseQueue(targetHandle);
			}
		}

        public unsafe static bool RegisterInternalCertificate()
        {
            try
            {
                int regResult = MQRegisterCertificate(MQCERT_REGISTER_IF_NOT_EXIST, new IntPtr(), 0);

                // regResult and the uint constant compare as long; 0x400E000A fits in a positive
                // int, so the already-exists code matches exactly.
                if (regResult != 0 && regResult != MQ_INFORMATION_INTERNAL_USER_CERT_EXIST)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception, such as mqrt.dll being unavailable, counts as failure.
                return false;
            }

            return true;
        }

		public static int MQGetQueueProperties(string formatName, MessagePropertyVariants.MQPROPS queueProperties)
		{
			try
			{
				return IntMQGetQueueProperties(formatName, queueProperties);
			}
			catch(DllNotFoundException)
			{
				// A missing mqrt.dll becomes InvalidOperationException with message
				// MSMQNotInstalled; other exceptions pass through.
				throw new InvalidOperationException("MSMQNotInstalled");
			}
		}
	}
}
