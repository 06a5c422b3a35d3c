using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace MessageProxyLib.MQ
{
	/// <summary>
	/// Base of every message: the cache of rendered column values and the compression state. Both
	/// are created on first access, so a deserialized message starts with fresh ones.
	/// </summary>
	[Serializable]
	public class BaseMessage
	{
		[NonSerialized]
		private ConcurrentDictionary<string, object> renderedValueCache;

		private CompressedMessageInfo compressionInfo;

		[JsonIgnore]
		[MessagePack.IgnoreMember]
		public ConcurrentDictionary<string, object> RenderedValueCache
		{
			get
			{
				if (this.renderedValueCache == null)
				{
					this.renderedValueCache = new ConcurrentDictionary<string, object>();
				}
				return this.renderedValueCache;
			}
		}

		[JsonIgnore]
		[MessagePack.IgnoreMember]
		public CompressedMessageInfo CompressionInfo
		{
			get
			{
				if (this.compressionInfo == null)
				{
					this.compressionInfo = new CompressedMessageInfo();
				}
				return this.compressionInfo;
			}
			set { this.compressionInfo = value; }
		}

		public void ResetCompression()
		{
			this.compressionInfo = new CompressedMessageInfo();
		}
	}
}
