/*
 * Acts as a helper process for a proxy, reading RabbitMQ stream messages over a named pipe. Main
 * connects to the pipe and reads the request frame. RunAsync opens the stream system and finds the
 * first and last offsets with two short ReadOne consumers. SendMessages then streams the messages
 * through a queue filled by the consumer callback. Every frame in both directions is a 4-byte
 * length followed by UTF-8 JSON, written by WriteFrame and read by ReadFrame, and the proxy must
 * read them in that order: offsets, messages, end marker.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evbevik.RabbitMQ.Services;
using RabbitMQ.Stream.Client;
using RabbitMQ.Stream.Client.AMQP;

// The proxy's contract names Evbevik.Common in a using line; the helper needs nothing from it.
namespace Evbevik.Common { }

namespace Evbevik.RabbitMQ.Stream
{
    /// <summary>
    /// Connects to the pipe named by the first argument, reads one StreamReadRequest, answers with the
    /// stream's StreamOffsets, then sends one StreamReadResponse per message from the requested offset up
    /// to the last offset, and a response without a message at the end.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Used in two places: how long ReadOne waits for one message, and how long SendMessages
        /// waits for the next message before it stops.
        /// </summary>
        private const int WaitMs = 5000;

        /// <summary>
        /// Exit codes: 2 for bad arguments, 1 when the pipe fails while in use, 0 when the whole
        /// exchange is done.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Evbevik.RabbitMQ.Stream <pipe name>");
                return 2;
            }

            using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut);
            // Waits up to 30 s for the proxy's server end of the pipe.
            pipe.Connect(30000);
            try
            {
                var request = JsonSerializer.Deserialize<StreamReadRequest>(ReadFrame(pipe));
                // Main is synchronous, so it blocks here; GetResult rethrows the original
                // exception rather than an AggregateException, so an IOException from a pipe write
                // reaches the catch below.
                RunAsync(request, pipe).GetAwaiter().GetResult();
                return 0;
            }
            catch (IOException e)
            {
                // The proxy closed the pipe: nothing is left to answer.
                Console.Error.WriteLine(e.Message);
                // Stream.ReadExactly throws EndOfStreamException, an IOException, when the proxy
                // closes the pipe mid-frame, so a short read also ends here.
                return 1;
            }
        }

        private static async Task RunAsync(StreamReadRequest request, System.IO.Stream pipe)
        {
            // Stays null until creation succeeds, so the finally block closes only a system that
            // exists.
            StreamSystem system = null;
            try
            {
                try
                {
                    // Only an IPv4 address is used; if the host has none, First throws and the
                    // catch below reports it to the proxy.
                    var endpoint = (await Dns.GetHostAddressesAsync(request.Server)).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    // The SSL server name is the requested host name, not the resolved address, so
                    // a certificate issued for that name is still accepted.
                    system = await StreamSystem.Create(new StreamSystemConfig
                    {
                        UserName = request.Username,
                        Password = request.Password,
                        VirtualHost = request.VirtualHost,
                        Endpoints = new List<EndPoint> { new IPEndPoint(endpoint, request.Port) },
                        Ssl = new SslOption { Enabled = request.UseTls, ServerName = request.Server },
                        AddressResolver = new AddressResolver(new IPEndPoint(endpoint, request.Port)),
                    });
                    // A missing stream is raised as an exception so that it takes the same failure
                    // path as a connection error.
                    if (!await system.StreamExists(request.StreamName))
                        throw new ApplicationException($"Stream '{request.StreamName}' does not exist in vhost '{request.VirtualHost}'");
                }
                catch (Exception e)
                {
                    // Any failure while connecting or checking becomes a single failed
                    // StreamOffsets frame that carries the message, and no further frames follow.
                    WriteFrame(pipe, new StreamOffsets { Success = false, Error = e.Message });
                    return;
                }

                // The broker's stream statistics call is missing on older brokers, so the first offset is
                // the first message's and the last one comes from the last chunk.
                var first = await ReadOne(system, request.StreamName, new OffsetTypeFirst());
                // No first message within WaitMs means there is nothing to read; the failure is
                // sent without error text.
                if (first == null)
                {
                    WriteFrame(pipe, new StreamOffsets { Success = false });
                    return;
                }
                var last = await ReadOne(system, request.StreamName, new OffsetTypeLast());
                // The last chunk's id is taken as that chunk's first offset. So a chunk with id
                // 100 that holds 20 messages gives a last offset of 119.
                ulong lastOffset = last.Value.ChunkId + last.Value.ChunkMessagesCount - 1;
                WriteFrame(pipe, new StreamOffsets { Success = true, FirstOffset = first.Value.Offset, LastOffset = lastOffset });

                // The offsets frame is written before any message, so the proxy knows the range
                // before the messages arrive.
                await SendMessages(system, request, lastOffset, pipe);
            }
            finally
            {
                // Runs on every path once the system exists, including the early returns above.
                if (system != null)
                    await system.Close();
            }
        }

        /// <summary>
        /// Opens a short-lived consumer at the given offset spec and returns the context of the
        /// first message delivered. It returns null if nothing comes within WaitMs, and the
        /// consumer is closed in both cases.
        /// </summary>
        private static async Task<MessageContext?> ReadOne(StreamSystem system, string stream, IOffsetType offset)
        {
            // TrySetResult keeps only the first delivery and ignores the rest.
            // RunContinuationsAsynchronously stops the awaiting code from running inline inside
            // the client's message handler.
            var received = new TaskCompletionSource<MessageContext>(TaskCreationOptions.RunContinuationsAsynchronously);
            var consumer = await system.CreateRawConsumer(new RawConsumerConfig(stream)
            {
                OffsetSpec = offset,
                MessageHandler = (c, context, message) => { received.TrySetResult(context); return Task.CompletedTask; },
            });
            try
            {
                // Result is read only once received.Task has won WhenAny, so it is already
                // complete and does not block.
                return await Task.WhenAny(received.Task, Task.Delay(WaitMs)) == received.Task ? received.Task.Result : null;
            }
            finally
            {
                await consumer.Close();
            }
        }

        private static IOffsetType GetOffsetSpec(StreamReadRequest request)
        {
            switch (request.OffsetType)
            {
                case StreamOffsetType.First: return new OffsetTypeFirst();
                case StreamOffsetType.Last: return new OffsetTypeLast();
                case StreamOffsetType.Next: return new OffsetTypeNext();
                case StreamOffsetType.Timestamp:
                    // A missing timestamp means now. UtcNow has Kind Utc, so no local offset is
                    // applied before the conversion to Unix milliseconds.
                    return new OffsetTypeTimestamp(new DateTimeOffset(request.TimestampOffset ?? DateTime.UtcNow).ToUnixTimeMilliseconds());
                // Covers StreamOffsetType.Offset and any other value.
                default: return new OffsetTypeOffset(request.Offset);
            }
        }

        /// <summary>Messages are forwarded in offset order until the last offset is reached, or until no
        /// message has come for a while.</summary>
        private static async Task SendMessages(StreamSystem system, StreamReadRequest request, ulong lastOffset, System.IO.Stream pipe)
        {
            // The consumer callback adds messages here and the loop below takes them, so the pipe
            // is written only from this method's own flow.
            var queue = new BlockingCollection<StreamMessage>();
            var consumer = await system.CreateRawConsumer(new RawConsumerConfig(request.StreamName)
            {
                OffsetSpec = GetOffsetSpec(request),
                MessageHandler = (c, context, message) =>
                {
                    // Messages past lastOffset are dropped, so the range stays the one announced
                    // in the offsets frame. For an explicit offset, messages below it are also
                    // dropped in case delivery starts earlier.
                    if (context.Offset <= lastOffset && !(request.OffsetType == StreamOffsetType.Offset && context.Offset < request.Offset))
                        queue.Add(ToStreamMessage(context, message));
                    return Task.CompletedTask;
                },
            });
            try
            {
                // Next only gets messages published after subscribing, which all lie past
                // lastOffset, and an offset past lastOffset has nothing to read. Either way only
                // the end frame is sent; with lastOffset 119 and a requested offset of 150, the
                // loop is skipped.
                if (request.OffsetType != StreamOffsetType.Next && (request.OffsetType != StreamOffsetType.Offset || request.Offset <= lastOffset))
                {
                    // The loop also stops when no message arrives for WaitMs, so a stream with
                    // gaps still ends.
                    while (queue.TryTake(out var message, WaitMs))
                    {
                        WriteFrame(pipe, new StreamReadResponse { Success = true, Message = message });
                        // Reaching lastOffset ends the loop without waiting the further WaitMs.
                        if (message.Offset >= lastOffset)
                            break;
                    }
                }
                // A successful response without a message marks the end of the messages.
                WriteFrame(pipe, new StreamReadResponse { Success = true });
            }
            finally
            {
                await consumer.Close();
            }
        }

        private static StreamMessage ToStreamMessage(MessageContext context, Message message)
        {
            var p = message.Properties;
            var annotations = message.Annotations;
            // AMQP 1.0 properties, annotations and header may be absent; each missing value
            // becomes null, 0 or default.
            return new StreamMessage
            {
                Offset = context.Offset,
                Timestamp = DateTime.UnixEpoch.Add(context.Timestamp),
                Body = message.Data.Contents.ToArray(),
                MessageId = p?.MessageId?.ToString(),
                UserId = p?.UserId == null ? null : Encoding.UTF8.GetString(p.UserId),
                To = p?.To,
                Subject = p?.Subject,
                ReplyTo = p?.ReplyTo,
                CorrelationId = p?.CorrelationId?.ToString(),
                ContentType = p?.ContentType,
                ContentEncoding = p?.ContentEncoding,
                AbsoluteExpiryTime = p?.AbsoluteExpiryTime ?? default,
                CreationTime = p?.CreationTime ?? default,
                GroupId = p?.GroupId,
                GroupSequence = p?.GroupSequence ?? 0,
                ReplyToGroupId = p?.ReplyToGroupId,
                Size = message.Size,
                SourceExchange = annotations != null && annotations.TryGetValue("x-exchange", out var ex) ? ex as string : null,
                RoutingKey = annotations != null && annotations.TryGetValue("x-routing-key", out var rk) ? rk as string : null,
                Priority = message.MessageHeader?.Priority ?? 0,
                DeliveryMode = (byte)(message.MessageHeader?.Durable == true ? 2 : 1),
                ApplicationProperties = (message.ApplicationProperties ?? new ApplicationProperties())
                    .ToDictionary(pair => pair.Key, pair => ToJsonNode(pair.Value)),
            };
        }

        private static JsonNode ToJsonNode(object value)
        {
            // Byte arrays are decoded as UTF-8 text, primitive values keep their JSON type,
            // DateTime becomes a JSON date string, and any other type falls back to ToString.
            return value switch
            {
                null => null,
                byte[] bytes => JsonValue.Create(Encoding.UTF8.GetString(bytes)),
                string or bool or int or long or uint or ulong or short or ushort or byte or sbyte or double or float or decimal
                    => JsonSerializer.SerializeToNode(value),
                DateTime dateTime => JsonValue.Create(dateTime),
                _ => JsonValue.Create(value.ToString()),
            };
        }

        private static string ReadFrame(System.IO.Stream pipe)
        {
            // The length prefix uses BitConverter's machine byte order, the same order WriteFrame
            // writes.
            var length = BitConverter.ToInt32(ReadExactly(pipe, 4), 0);
            return Encoding.UTF8.GetString(ReadExactly(pipe, length));
        }

        private static byte[] ReadExactly(System.IO.Stream pipe, int count)
        {
            var buffer = new byte[count];
            // Blocks until all count bytes have arrived, rather than returning after a partial
            // read.
            pipe.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private static void WriteFrame<T>(System.IO.Stream pipe, T value)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            // Writes the frame in the same layout ReadFrame reads: a 4-byte length, then the JSON
            // bytes.
            pipe.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            pipe.Write(bytes, 0, bytes.Length);
            // Flushes so the proxy receives the whole frame now, not when a buffer fills.
            pipe.Flush();
        }
    }
}
