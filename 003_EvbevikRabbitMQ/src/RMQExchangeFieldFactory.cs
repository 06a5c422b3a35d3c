/*
 * Defines the columns shown for RabbitMQ exchanges as lambda-backed fields and exposes them
 * through IDisplayableFieldsFactory. Name, Auto Delete, Durable and Arguments are typed on base
 * classes, so they read properties the exchange shares with those types. Only Internal has a
 * setter.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.RabbitMQ
{
	/// <summary>
	/// Generates RMQ exchange data fields.
	/// </summary>
	public class RMQExchangeFieldFactory : IDisplayableFieldsFactory
	{
        public static readonly Evbevik.Common.DisplayableField DisplayName =
            new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName, null);
        public static readonly Evbevik.Common.DisplayableField AutoDelete =
            new LambdaField<RMQBaseQueueDataInfo>("Auto Delete", typeof(bool), q => q.AutoDelete, null);
        public static readonly Evbevik.Common.DisplayableField Durable =
            new LambdaField<RMQBaseQueueDataInfo>("Durable", typeof(bool), q => q.Durable, null);
        public static readonly Evbevik.Common.DisplayableField Internal =
	        new LambdaField<RMQExchangeDataInfo>("Internal", typeof (bool), q => q.Internal, (q, value) => q.Internal = (bool)value);
        public static readonly Evbevik.Common.DisplayableField Type =
            new LambdaField<RMQExchangeDataInfo>("Type", typeof(RMQExchangeType), e => e.ExchangeType, null);

        /// <summary>
        /// Shows only how many bindings the exchange has, not the bindings themselves.
        /// </summary>
        public static readonly Evbevik.Common.DisplayableField Bindings =
			new LambdaField<RMQExchangeDataInfo>("Bindings", typeof (int), e => e.BindingCount, null);
		public static readonly Evbevik.Common.DisplayableField Arguments =
            new LambdaField<RMQBaseQueueDataInfo>("Arguments", typeof(string), q => DictionaryToStringConverter<object>.Convert(q.Arguments), null);

		/// <summary>
		/// A new array is built on each get, with the fields in this order.
		/// </summary>
		public Evbevik.Common.DisplayableField[] AllAvailableFields => new Evbevik.Common.DisplayableField[]
            {
				DisplayName, Type, AutoDelete, Durable, Internal, Bindings, Arguments,
            };

		/// <summary>
		/// The default set is the full set, so every column is shown unless the user narrows it.
		/// </summary>
		public DisplayableField[] DefaultFields => AllAvailableFields;
	}
}
