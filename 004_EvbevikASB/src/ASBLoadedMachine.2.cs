/*
 * Holds the queues and topics loaded for one Service Bus connection; the single-entity label reads
 * topic whenever no queue is loaded.
 */
using System.Collections.Generic;
using Evbevik.Common;

namespace Evbevik.ASB
{
	public class ASBLoadedMachine : ILoadedMachine
	{
		public List<ASBQueueDataInfo> Queues = new List<ASBQueueDataInfo>();
		public List<ASBTopicDataInfo> Topics = new List<ASBTopicDataInfo>();
		public bool IsSingleEntity;

		public string SingleEntityTypeString => Queues.Count > 0 ? "queue" : "topic";

	}
}
