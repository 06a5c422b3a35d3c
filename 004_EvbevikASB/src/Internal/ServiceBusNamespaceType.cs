namespace Evbevik.ASB.Internal
{
	/// <summary>
	/// Describes the type of Service Bus namespace that will be used.
	/// </summary>
	public enum ServiceBusNamespaceType
	{
		/// <summary>
		/// Using a custom ServiceUri.
		/// </summary>
		Custom,
		/// <summary>
		/// Cloud-hosted Service Bus.
		/// </summary>
		Cloud,
		/// <summary>
		/// On-Premises installed Service Bus.
		/// </summary>
		OnPremises
	}
}
