/*
 * Lets several readers of the same RabbitMQ queue share one fetch. The first reader to attach
 * starts a session whose background producer pulls messages from a single inner list service into
 * a shared buffer, and each reader walks that buffer with its own cursor. The repository keys
 * sessions by host, port, user, vhost, queue and consume mode, so matching readers join the same
 * session. Acks and dead-lettering from any reader go through that one inner service under a
 * channel lock. StartFetchingMessages must come before the other calls, and when the last reader
 * is released the session closes the inner service and leaves the repository.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Projects;
using MessageProxyLib.MQ;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evbevik.RabbitMQ.Services;

public class RMQSharedMessageListService : IRMQMessageListService {

    /// <summary>
    /// Grace period before a reader with no acks or dead-letter moves is released; the session
    /// stays alive meanwhile because this reader still counts.
    /// </summary>
    private const int DelayedReleaseMs = 200;

    private readonly RMQMachineItem machine;
    private readonly bool reuseConnections;
    private readonly bool useExclusiveMode;
    private RMQSharedMessageListSession? session;
    private int clientId;
    private int receivedCnt;
    private int ackedCnt;
    /// <summary>
    /// Set by AckMessage, MoveToDeadletter and PreventDelayedClose, and decides in Close whether
    /// the release is immediate or delayed.
    /// </summary>
    private bool hadMutations;

    public RMQSharedMessageListService(RMQMachineItem machine, bool reuseConnections, bool useExclusiveMode) {
        this.machine = machine;
        this.reuseConnections = reuseConnections;
        this.useExclusiveMode = useExclusiveMode;
    }

    public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails? details = null) {
        var rmqQueue = (RMQQueueDataInfo)queue;
        // Joins or creates the shared session; clientId is the cursor handle used by every later
        // call on the session.
        session = RMQSharedMessageListRepository.Instance.Attach(
            machine,
            rmqQueue,
            reuseConnections,
            useExclusiveMode,
            messageFields,
            details,
            CreateInnerService,
            out clientId);
        hadMutations = false;
    }

    public IMessage? GetNextMessage() {
        // Blocks until this reader's cursor has a buffered message, the producer finishes, or the
        // reader is released; null marks the end.
        var message = session!.GetNextMessage(clientId);
        if (message != null)
            receivedCnt++;
        return message;
    }

    public void AckMessage(ulong deliveryTag) {
        hadMutations = true;
        session!.AckMessage(deliveryTag);
        ackedCnt++;
    }

    public void MoveToDeadletter(ulong deliveryTag) {
        hadMutations = true;
        session!.MoveToDeadletter(deliveryTag);
    }

    public void Close() {
        // The fields are cleared before releasing, so a second Close finds no session and does
        // nothing, and the captured values keep the release tied to this reader even after a new
        // StartFetchingMessages.
        var capturedSession = session;
        var capturedClientId = clientId;
        var mutations = hadMutations;
        session = null;
        clientId = 0;
        hadMutations = false;

        if (capturedSession != null) {
            // After a mutation the release is immediate; otherwise it waits DelayedReleaseMs on a
            // thread-pool task, so a reader that attaches to the same key within 200 ms still
            // finds the session open and replays its buffered messages.
            if (mutations) {
                capturedSession.Release(capturedClientId);
            } else {
                _ = Task.Run(async () => {
                    await Task.Delay(DelayedReleaseMs);
                    capturedSession.Release(capturedClientId);
                });
            }
        }
    }

    public void LogDetails(ILogger log) {
        log.Debug($"Received {receivedCnt} msgs, acked: {ackedCnt} msgs");
    }

    /// <summary>
    /// Picks the service the session's producer reads from: exclusive consume in exclusive mode,
    /// basic get otherwise.
    /// </summary>
    private IRMQMessageListService CreateInnerService() {
        return useExclusiveMode
            ? new RMQExclusiveConsumeMessageListService(machine, reuseConnections)
            : new RMQBasicGetMessageListService(machine, reuseConnections);
    }

    /// <summary>
    /// Makes the next Close release at once, as after an ack.
    /// </summary>
    public void PreventDelayedClose() {
        hadMutations = true;
    }

}

/// <summary>
/// Process-wide registry of live sessions, reached through Instance.
/// </summary>
internal class RMQSharedMessageListRepository {

    public static readonly RMQSharedMessageListRepository Instance = new();

    /// <summary>
    /// The key comparison ignores case, so queues named Orders and orders on the same machine and
    /// user share one session.
    /// </summary>
    private readonly ConcurrentDictionary<string, RMQSharedMessageListSession> sessions = new(StringComparer.InvariantCultureIgnoreCase);

    public RMQSharedMessageListRepository() {
    }

    public RMQSharedMessageListSession Attach(
            RMQMachineItem machine,
            RMQQueueDataInfo queue,
            bool reuseConnections,
            bool useExclusiveMode,
            List<DisplayableField> messageFields,
            IMessageLoadingDetails? details,
            Func<IRMQMessageListService> createInnerService,
            out int clientId) {
        // Loops until it attaches: a session that is closing, or whose producer failed, refuses
        // TryAttach, is removed, and the next pass creates a fresh one under the same key.
        while (true) {
            var key = BuildSessionKey(machine, queue, useExclusiveMode);
            var session = sessions.GetOrAdd(key, _ => new RMQSharedMessageListSession(key, this, createInnerService));
            try {
                if (session.TryAttach(queue, messageFields, details, out clientId))
                    return session;
            } catch {
                // A throw from starting the fetch drops the session so the next Attach does not
                // find it.
                Remove(key, session);
                throw;
            }

            Remove(key, session);
        }
    }

    public void Remove(string key, RMQSharedMessageListSession session) {
        // Removes only when the stored session is this same instance, so a stale session cannot
        // evict a newer one created under the same key.
        if (sessions.TryGetValue(key, out var existing) && ReferenceEquals(existing, session))
            sessions.TryRemove(key, out _);
    }

    internal static string BuildSessionKey(RMQMachineItem machine, RMQQueueDataInfo queue, bool useExclusiveMode) {
        return $"{machine.MachineName}|{machine.AmqpPort}|{machine.Username}|{queue.VHostName}|{queue.QueueName}|{useExclusiveMode}";
    }

}

/// <summary>
/// One shared fetch: stateSync guards the buffer, cursors and flags and is the monitor readers wait
/// on, while channelSync serializes every call on the inner service between the producer and acking
/// readers.
/// </summary>
internal class RMQSharedMessageListSession {

    private readonly string key;
    private readonly RMQSharedMessageListRepository repository;
    private readonly IRMQMessageListService sharedService;
    private readonly object channelSync = new();
    private readonly object stateSync = new();
    private readonly Dictionary<int, int> cursorByClient = new();
    private readonly List<IMessage> bufferedMessages = new();
    /// <summary>
    /// Static, so client ids are unique across all sessions; Interlocked keeps them unique when
    /// attaches on different sessions, which hold different locks, run in parallel.
    /// </summary>
    private static int nextClientId;

    private Task? producerTask;
    private bool isStarted;
    private bool isCompleted;
    private bool isClosing;
    private Exception? producerError;

    public RMQSharedMessageListSession(string key, RMQSharedMessageListRepository repository, Func<IRMQMessageListService> createInnerService) {
        this.key = key;
        this.repository = repository;
        this.sharedService = createInnerService();
    }

    public bool TryAttach(RMQQueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails? details, out int clientId) {
        lock (stateSync) {
            if (isClosing) {
                clientId = 0;
                return false;
            }

            // A finished session with an error refuses new readers; a finished one without error
            // still accepts them, and they replay the whole buffer.
            if (isCompleted && producerError != null) {
                clientId = 0;
                return false;
            }

            // Only the first reader starts the fetch, so its fields and details apply to every
            // later reader of this session.
            if (!isStarted) {
                sharedService.StartFetchingMessages(queue, messageFields, details);
                producerTask = Task.Run(ProduceMessages);
                isStarted = true;
            }

            clientId = Interlocked.Increment(ref nextClientId);
            // Each new reader starts at the beginning of the buffer, whatever earlier readers have
            // consumed.
            cursorByClient[clientId] = 0;
            return true;
        }
    }

    public IMessage? GetNextMessage(int clientId) {
        while (true) {
            lock (stateSync) {
                // A released reader has no cursor, so it gets null.
                if (!cursorByClient.TryGetValue(clientId, out var cursor))
                    return null;

                if (cursor >= 0 && cursor < bufferedMessages.Count) {
                    var message = bufferedMessages[cursor];
                    cursorByClient[clientId] = cursor + 1;
                    return message;
                }

                // The producer's error is raised only after the reader has consumed every buffered
                // message: with 3 buffered and a failure, a reader gets 3 messages and then the
                // exception.
                if (isCompleted) {
                    if (producerError != null)
                        throw new ApplicationException("Error while loading messages from shared RabbitMQ fetch session.", producerError);
                    return null;
                }

                // The 200 ms timeout re-checks state even without a pulse; the producer pulses on
                // each new message and at completion, and Release pulses when the last reader
                // leaves.
                Monitor.Wait(stateSync, 200);
            }
        }
    }

    public void AckMessage(ulong deliveryTag) {
        lock (channelSync) {
            sharedService.AckMessage(deliveryTag);
        }
    }

    public void MoveToDeadletter(ulong deliveryTag) {
        lock (channelSync) {
            sharedService.MoveToDeadletter(deliveryTag);
        }
    }

    /// <summary>
    /// Drops the reader's cursor; the last reader out marks the session closing, wakes waiters, and
    /// triggers disposal.
    /// </summary>
    public void Release(int clientId) {
        var shouldDispose = false;
        lock (stateSync) {
            cursorByClient.Remove(clientId);
            if (cursorByClient.Count == 0 && !isClosing) {
                isClosing = true;
                Monitor.PulseAll(stateSync);
                shouldDispose = true;
            }
        }

        // Disposal runs outside stateSync because DisposeSession waits for the producer, which
        // needs stateSync to buffer each message.
        if (shouldDispose)
            DisposeSession();
    }

    /// <summary>
    /// Runs on a background task: reads the inner service until it returns null and appends each
    /// message to the buffer, waking waiting readers.
    /// </summary>
    private void ProduceMessages() {
        try {
            while (true) {
                IMessage? message;
                // channelSync is held only for the read, so acks from readers can go through
                // between reads.
                lock (channelSync) {
                    message = sharedService.GetNextMessage();
                }

                if (message == null)
                    break;

                lock (stateSync) {
                    bufferedMessages.Add(message);
                    Monitor.PulseAll(stateSync);
                }
            }
        } catch (Exception e) {
            lock (stateSync) {
                producerError = e;
            }
        } finally {
            // Set on both normal end and failure, so waiting readers stop waiting in either case.
            lock (stateSync) {
                isCompleted = true;
                Monitor.PulseAll(stateSync);
            }
        }
    }

    /// <summary>
    /// Gives the producer up to 200 ms to finish, ignoring its outcome, then closes the inner
    /// service under the channel lock; the finally removes the session from the repository even
    /// when Close throws.
    /// </summary>
    private void DisposeSession() {
        try {
            try {
                producerTask?.Wait(TimeSpan.FromMilliseconds(200));
            } catch {
            }

            lock (channelSync) {
                sharedService.Close();
            }
        } finally {
            repository.Remove(key, this);
        }
    }

}
