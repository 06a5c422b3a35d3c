namespace MessageProxyLib.MQ
{
	/// <summary>
	/// The messaging systems. Names that several parts spell differently for one system share a
	/// value; the first name of a group is the one saved. Local is the MSMQ of this computer.
	/// </summary>
	public enum MessagingSystemType
	{
		Unknown = 0,
		None = Unknown,
		MSMQ,
		Msmq = MSMQ,
		Local = MSMQ,
		Global,
		ActiveMQ,
		AMQ = ActiveMQ,
		Activemq = ActiveMQ,
		RabbitMQ,
		Rabbitmq = RabbitMQ,
		AzureSB,
		ASBMessaging = AzureSB,
		Azure = AzureSB,
		Azure_SB = AzureSB,
		ServiceBus = AzureSB,
		Kaf,
		AzureEventHub
	}
}
