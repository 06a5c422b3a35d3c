/*
 * Names four exchange kinds, numbered 0 to 3 in declared order.
 */
namespace Evbevik.RabbitMQ
{
	public enum RMQExchangeType : int
	{
		Direct,
		Fanout,
		Topic,
		Headers
	}
}
