/*
 * Holds a dictionary cache that is left out of serialization.
 */
using System;
using System.Collections.Generic;

namespace MessageProxyLib.MQ
{
	[Serializable]
	public class RenderedValuesCacheHolder
	{
		[NonSerialized]
		private Dictionary<string, object> renderedValueCache;

		public Dictionary<string, object> RenderedValueCache
		{
			get
			{
				// After deserialization the field is null, so the getter recreates an empty
				// dictionary here.
				if (this.renderedValueCache == null)
				{
					this.renderedValueCache = new Dictionary<string, object>();
				}
				return this.renderedValueCache;
			}
		}
	}
}
