using System;

namespace MessageProxyLib.MQ
{
	/// <summary>
	/// How a message body is compressed, and the body before and after decompression.
	/// </summary>
	[Serializable]
	public class CompressedMessageInfo
	{
		public CompressionType CompressionType { get; set; }
		public byte[] OriginalBody { get; set; }
		public byte[] DecompressedBody { get; set; }
		public string OriginalZippedFileName { get; set; }
		public bool DecompressionFailed { get; set; }
	}

	/// <summary>
	/// Saved by name in the settings; NONE is the value a failed parse leaves.
	/// </summary>
	public enum CompressionType
	{
		NONE = 0,
		GZIP,
		DEFLATE,
		ZIP
	}
}
