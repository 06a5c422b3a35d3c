/*
 * Exception that carries a raw MSMQ error code in code and shows it in hex, e.g. 255 as 0xFF.
 */
using System;

namespace Evbevik.MSMQ
{
	public class MSMQException : Exception
	{
		public const int MQ_ERROR_ILLEGAL_PROPID=-1072824263;
		public int code;

		public MSMQException(int code) : base(String.Format("MSMQ Exception: 0x{0:X}", code))
		{
			this.code = code;
		}
	}
}
