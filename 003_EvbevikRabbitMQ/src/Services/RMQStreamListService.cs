/*
 * Reads a RabbitMQ stream through a helper process reached over a named pipe.
 * StartFetchingMessages launches the helper, sends one read request from the start offset, and
 * reads the stream's first and last offsets as the first reply. After that each GetNextMessage
 * reads one reply and maps its message into an RMQStreamMessage, and Close shuts the helper down.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.RabbitMQ.Projects;
using MessageProxyLib.MQ;
using System;
using System.Collections.Generic;

namespace Evbevik.RabbitMQ.Services;

public class RMQStreamListService : IMessageListService {

   private RMQStreamNamedPipeProxy? streamReader;
   /// <summary>
   /// Set when the offsets reply fails without error text; GetNextMessage then returns null without
   /// touching the pipe.
   /// </summary>
   private bool isEmptyStream = false;

   public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails? iDetails = null) {
      var machine = (RMQMachineItem)queue.Machine;
      var rmqQueue = (RMQQueueDataInfo)queue;
      var details = (MessageLoadingDetails?)iDetails;

      streamReader = new RMQStreamNamedPipeProxy();
      streamReader.StartProcess();

      // Reading starts at the caller's Offset, or at offset 0 when no details are given.
      ulong offset = 0;
      if (details != null) {
         offset = details.Offset;
      } else {
         details = new MessageLoadingDetails() {
            StreamOffsets = new(),
         };
      }

      StreamReadRequest request = new StreamReadRequest {
         Server = machine.MachineName,
         Port = machine.StreamPort,
         Username = machine.Username,
         Password = machine.Password,
         StreamName = queue.DisplayName,
         Offset = offset,
         OffsetType = StreamOffsetType.Offset,
         UseTls = machine.UseTls,
         VirtualHost = rmqQueue.VHostName,
      };
      // Blocks on the async pipe calls; the first reply after the request is read as offsets,
      // before any message reply.
      streamReader.SendRequest(request).GetAwaiter().GetResult();
      StreamOffsets streamOffsets = streamReader.ReadStreamOffsetsAsync().Result;
      if (streamOffsets.Success) {
         details.StreamOffsets.FirstOffset = streamOffsets.FirstOffset;
         details.StreamOffsets.LastOffset = streamOffsets.LastOffset;
      } else {
         // Failure with no error text means an empty stream; failure with text throws.
         if (streamOffsets.Error == null) {
            isEmptyStream = true;
         } else {
            throw new ApplicationException(streamOffsets.Error);
         }
      }
   }

   public IMessage? GetNextMessage() {
      if (isEmptyStream) {
         return null;
      }

      var response = streamReader!.ReadNextMessageAsync().Result;
      // A reply without a message ends the listing.
      if (response.Message == null) {
         return null;
      }

      return CreateRMQMessage(response.Message);
   }

   private IMessage CreateRMQMessage(StreamMessage streamMessage) {
      var rmqMessage = new RMQStreamMessage {
         Offset = streamMessage.Offset,
         Timestamp = streamMessage.Timestamp,
         MessageBody = streamMessage.Body,
         MessageId = streamMessage.MessageId,
         UserId = streamMessage.UserId,
         ReplyTo = streamMessage.ReplyTo,
         CorrelationId = streamMessage.CorrelationId,
         ContentType = streamMessage.ContentType,
         ContentEncoding = streamMessage.ContentEncoding,
         SentTime = streamMessage.CreationTime,
         GroupId = streamMessage.GroupId,
         GroupSequence = streamMessage.GroupSequence,
         ReplyToGroupId = streamMessage.ReplyToGroupId,
         SourceExchange = streamMessage.SourceExchange,
         RoutingKey = streamMessage.RoutingKey,
         Priority = streamMessage.Priority,
         DeliveryMode = streamMessage.DeliveryMode,
      };

      // Copy application properties
      foreach (var prop in streamMessage.ApplicationProperties) {
         // Header values keep their JSON type where it maps to a primitive.
         rmqMessage.Headers[prop.Key] = ConvertJsonNodeToObject(prop.Value);
      }

      return rmqMessage;
   }

   /// <summary>
   /// Tries bool, int, long, double, then string: 42 becomes an int, 3000000000 a long, 1.5 a
   /// double; objects, arrays and values matching none come back as JSON text.
   /// </summary>
   private object? ConvertJsonNodeToObject(System.Text.Json.Nodes.JsonNode? jsonNode) {
      if (jsonNode == null)
         return null;

      var jsonValue = jsonNode as System.Text.Json.Nodes.JsonValue;
      if (jsonValue != null) {
         if (jsonValue.TryGetValue<bool>(out var b))
            return b;
         if (jsonValue.TryGetValue<int>(out var i))
            return i;
         if (jsonValue.TryGetValue<long>(out var l))
            return l;
         if (jsonValue.TryGetValue<double>(out var d))
            return d;
         if (jsonValue.TryGetValue<string>(out var s))
            return s;
      }

      return jsonNode.ToString();
   }

   public void Close() {
      // Does nothing when fetching never started.
      streamReader?.Shutdown();
   }
}

[Serializable]
public class RMQStreamMessage : RMQMessage {
   public ulong Offset { get; set; }
   public DateTime Timestamp { get; set; }
   public DateTime AbsoluteExpiryTime { get; set; }
   public string GroupId { get; set; }
   public uint GroupSequence { get; set; }
   public string ReplyToGroupId { get; set; }
}

/// <summary>
/// Offset is the start position for a stream read; StreamOffsets receives the stream's first and
/// last offsets.
/// </summary>
public class MessageLoadingDetails : IMessageLoadingDetails {

   public ulong Offset;
   public ulong EndOffset;
   public StreamOffsets StreamOffsets = new();
}
