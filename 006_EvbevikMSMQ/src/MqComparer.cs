/*
 * Orders queue proxies by Name with culture-sensitive string comparison, as used by Array.Sort in
 * MachineQueuesLoader.
 */
using System.Collections;

namespace Evbevik.MSMQ
{
	public class MqComparer : IComparer
	{
		public MqComparer()
		{}

		public int Compare(object x, object y)
		{
			QueueProxy first = (QueueProxy)x;
			QueueProxy second = (QueueProxy)y;

			return first.Name.CompareTo(second.Name);
		}
	}
}
