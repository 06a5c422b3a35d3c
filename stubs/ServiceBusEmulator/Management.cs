// Stands in for the $management node of an Azure Service Bus entity (peek, receive by sequence number,
// update-disposition, renew locks, session state, cancel scheduled).
using Amqp;
using Amqp.Framing;
using Amqp.Types;

namespace ServiceBusEmulator;

class Management
{
    readonly Broker broker;
    readonly Store store;

    public Management(Broker broker, string node)
    {
        this.broker = broker;
        store = broker.Resolve(node.Substring(0, node.Length - "/$management".Length))
            ?? throw new AmqpException("amqp:not-found", $"The messaging entity '{node}' could not be found.");
    }

    static IEnumerable<T> Items<T>(object value) => value is System.Collections.IEnumerable e ? e.Cast<object>().Select(o => (T)o) : Enumerable.Empty<T>();

    public object Execute(string operation, Map req, ref int status)
    {
        var sessionId = req["session-id"] as string;
        var owner = store.Owner;
        switch (operation)
        {
            case "com.microsoft:peek-message":
                var peeked = broker.Peek(store, Convert.ToInt64(req["from-sequence-number"]), Convert.ToInt32(req["message-count"]), sessionId);
                if (peeked.Count == 0) { status = 204; return null; }
                return Messages(peeked.Select(m => (Broker.Render(m, true), Guid.Empty)));

            case "com.microsoft:receive-by-sequence-number":
                bool delete = Convert.ToUInt32(req["receiver-settle-mode"]) == 0;
                var list = new List<(Message, Guid)>();
                foreach (long seq in Items<long>(req["sequence-numbers"]))
                {
                    // Any unlocked message with a listed sequence number is taken here, deferred
                    // or not, while the real service receives only deferred messages by sequence
                    // number.
                    var m = store.Items.FirstOrDefault(x => x.Seq == seq && x.LockedUntil == null && (sessionId == null || x.SessionId == sessionId))
                        ?? throw new AmqpException("amqp:not-found", $"Failed to lock one or more specified messages. The message with sequence number {seq} was not found.");
                    var rendered = broker.Take(store, m, delete, null);
                    list.Add((rendered, delete ? Guid.Empty : m.LockToken));
                }
                return Messages(list);

            case "com.microsoft:update-disposition":
                var props = req["properties-to-modify"] is Map p ? p.Keys.ToDictionary(k => k.ToString(), k => p[k]) : null;
                foreach (var token in Items<Guid>(req["lock-tokens"]))
                    if (!broker.Settle(token, req["disposition-status"] as string, req["deadletter-reason"] as string, req["deadletter-description"] as string, props))
                        throw new AmqpException("com.microsoft:message-lock-lost", "The lock supplied is invalid. Either the lock expired, or the message has already been removed from the queue.");
                return null;

            case "com.microsoft:renew-lock":
                var expirations = new List<DateTime>();
                foreach (var token in Items<Guid>(req["lock-tokens"]))
                {
                    if (!broker.Locks.TryGetValue(token, out var l))
                        throw new AmqpException("com.microsoft:message-lock-lost", "The lock supplied is invalid.");
                    l.Msg.LockedUntil = DateTime.UtcNow + owner.LockDuration;
                    expirations.Add(l.Msg.LockedUntil.Value);
                }
                return new Map { ["expirations"] = expirations.ToArray() };

            case "com.microsoft:renew-session-lock":
                var until = DateTime.UtcNow + owner.LockDuration;
                if (owner.SessionLocks.TryGetValue(sessionId, out var s)) owner.SessionLocks[sessionId] = (s.Owner, until);
                return new Map { ["expiration"] = until };

            case "com.microsoft:get-session-state":
                return new Map { ["session-state"] = owner.SessionStates.TryGetValue(sessionId, out var state) ? state : null };

            case "com.microsoft:set-session-state":
                if (req["session-state"] is byte[] bytes) owner.SessionStates[sessionId] = bytes;
                else owner.SessionStates.Remove(sessionId);
                return null;

            case "com.microsoft:cancel-scheduled-message":
                foreach (long seq in Items<long>(req["sequence-numbers"]))
                    store.Items.RemoveAll(x => x.Seq == seq && x.State == 2);
                return null;

            // Operations the real management node supports but this stub lacks, such as
            // com.microsoft:schedule-message, com.microsoft:add-rule, com.microsoft:remove-rule
            // and com.microsoft:enumerate-rules, end here with amqp:not-implemented.
            default:
                throw new AmqpException("amqp:not-implemented", $"Operation {operation} is not supported.");
        }
    }

    static Map Messages(IEnumerable<(Message Message, Guid Lock)> messages)
    {
        var list = new List();
        foreach (var (m, token) in messages)
        {
            var entry = new Map { ["message"] = Broker.Encode(m) };
            if (token != Guid.Empty) entry["lock-token"] = token;
            list.Add(entry);
        }
        return new Map { ["messages"] = list };
    }
}
