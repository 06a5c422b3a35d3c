/*
 * Supplies the message-list columns for one queue type. The static constructor builds two fixed
 * arrays once: all fields, and a dead-letter set that adds the reason and error-description
 * fields. AllAvailableFields picks between them by queue type. DefaultFields builds a fresh
 * starting column array on each call for scheduled, dead-letter or other views.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using MessageProxyLib;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
	public class ASBMessageFieldFactory : IDisplayableFieldsFactory
	{
		private static readonly DisplayableField[] AllFields;
		private static readonly DisplayableField[] AllDeadletterFields;
		/// <summary>
		/// Set once in the constructor; it decides which arrays both properties return.
		/// </summary>
		private readonly QueueType queueType;

		static ASBMessageFieldFactory()
		{
			AllFields = new DisplayableField[]
			{
				ASBMessage.FieldBody,
				ASBMessage.FieldContentType,
				ASBMessage.FieldCorrelationId,
				ASBMessage.FieldDeliveryCount,
				ASBMessage.FieldEnqueuedTimeUTC,
				ASBMessage.FieldExpiresAtUtc,
				ASBMessage.FieldScheduledAtUtc,
				ASBMessage.FieldLabel,
				ASBMessage.FieldId,
				ASBMessage.FieldReplyTo,
				ASBMessage.FieldSequenceNumber,
				ASBMessage.FieldSize,
				ASBMessage.FieldTimeToLive,
				ASBMessage.FieldDestination,
				ASBMessage.FieldState,
				ASBMessage.FieldSessionId,
				ASBMessage.FieldPartitionKey,
				ASBMessage.FieldAllProperties,
				ASBMessage.FieldCustomPropertiesSize,
				ASBMessage.FieldDeadLetterSource,
				new OrderedNumberMessageField()
			};

			// Unlike AllFields, this set includes the reason and error-description fields, which
			// need those keys present in each message's Properties.
			AllDeadletterFields = new DisplayableField[]
			{
				ASBMessage.FieldBody,
				ASBMessage.FieldContentType,
				ASBMessage.FieldCorrelationId,
				ASBMessage.FieldDeliveryCount,
				ASBMessage.FieldEnqueuedTimeUTC,
				ASBMessage.FieldExpiresAtUtc,
				ASBMessage.FieldScheduledAtUtc,
				ASBMessage.FieldLabel,
				ASBMessage.FieldId,
				ASBMessage.FieldReplyTo,
				ASBMessage.FieldSequenceNumber,
				ASBMessage.FieldSize,
				ASBMessage.FieldTimeToLive,
				ASBMessage.FieldDestination,
				ASBMessage.FieldState,
				ASBMessage.FieldSessionId,
				ASBMessage.FieldPartitionKey,
				ASBMessage.FieldDeadletterReason,
				ASBMessage.FieldDeadletterErrorDescription,
				ASBMessage.FieldDeadLetterSource,
				ASBMessage.FieldAllProperties,
				ASBMessage.FieldCustomPropertiesSize,
				new OrderedNumberMessageField()
			};
		}

		public ASBMessageFieldFactory(QueueType queueType) => this.queueType = queueType;

		public DisplayableField[] AllAvailableFields
		{
			get
			{
				// Deadletter and DeferredDeadletter share the dead-letter set; every other type,
				// Scheduled included, gets AllFields.
				if (queueType == QueueType.Deadletter || queueType == QueueType.DeferredDeadletter) return AllDeadletterFields;
				return AllFields;
			}
		}

		public DisplayableField[] DefaultFields
		{
			get
			{
				// Scheduled views show Scheduled At in place of the columns used by the other
				// views.
				if (queueType == QueueType.Scheduled)
				{
					return new DisplayableField[] { ASBMessage.FieldSequenceNumber, ASBMessage.FieldId, ASBMessage.FieldLabel, ASBMessage.FieldSize, ASBMessage.FieldScheduledAtUtc,
				ASBMessage.FieldEnqueuedTimeUTC, ASBMessage.FieldDeliveryCount };
				}
				if (queueType == QueueType.Deadletter || queueType == QueueType.DeferredDeadletter)
				{
					// Dead-letter views lead with the reason and end with the error description.
					return new DisplayableField[] { ASBMessage.FieldDeadletterReason, ASBMessage.FieldSequenceNumber, ASBMessage.FieldId, ASBMessage.FieldLabel, ASBMessage.FieldSize, ASBMessage.FieldEnqueuedTimeUTC, 
				ASBMessage.FieldDeadletterErrorDescription };
				}
				return new DisplayableField[] { ASBMessage.FieldSequenceNumber, ASBMessage.FieldId, ASBMessage.FieldLabel, ASBMessage.FieldSize,
				ASBMessage.FieldEnqueuedTimeUTC, ASBMessage.FieldDeliveryCount };
			}
		}
	}
}
