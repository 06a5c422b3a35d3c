/*
 * An ASBMessage that carries only a session id, starting with an empty body and properties.
 */
namespace Evbevik.ASB
{
	public class ASBEmptySessionDummyMessage : ASBMessage
	{
		public ASBEmptySessionDummyMessage(string sessionId)
		{
			this.SessionId = sessionId;
		}
	}
}
