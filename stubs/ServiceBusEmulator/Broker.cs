// Stands in for an Azure Service Bus namespace: the in-memory entities (queues, topics, subscriptions, rules) and their messages.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Amqp;
using Amqp.Framing;
using Amqp.Types;

namespace ServiceBusEmulator;

/// <summary>One stored message with the broker state kept beside it.</summary>
class Msg
{
    public long Seq;
    public byte[] Bytes;
    public DateTime Enqueued;
    public int State;                // 0 active, 1 deferred, 2 scheduled
    public DateTime? LockedUntil;
    public Guid LockToken;
    public object LockOwner;
    public int DeliveryCount;
    public string SessionId;
}

/// <summary>A queue of messages: the entity itself or one of its dead-letter queues.</summary>
class Store
{
    public Entity Owner;
    public List<Msg> Items = new();
    public Store(Entity owner) { Owner = owner; }
}

/// <summary>A queue, topic or subscription with its ATOM description.</summary>
class Entity
{
    public const string Ns = "http://schemas.microsoft.com/netservices/2010/10/servicebus/connect";
    public string Kind, Name;
    public Entity Topic;
    public XElement Description;
    public DateTime Created = DateTime.UtcNow, Updated = DateTime.UtcNow, Accessed = DateTime.UtcNow;
    public SortedDictionary<string, Entity> Subscriptions = new(StringComparer.OrdinalIgnoreCase);
    public List<XElement> Rules = new();
    public Store Messages, DeadLetters, Transfers, TransferDeadLetters;
    public Dictionary<string, byte[]> SessionStates = new();
    public Dictionary<string, (object Owner, DateTime Until)> SessionLocks = new();
    public long NextSeq = 1;

    public Entity(string kind, string name, XElement description)
    {
        Kind = kind; Name = name; Description = description;
        Messages = new Store(this); DeadLetters = new Store(this); Transfers = new Store(this); TransferDeadLetters = new Store(this);
    }

    public string Path => Kind == "subscription" ? $"{Topic.Name}/Subscriptions/{Name}" : Name;
    public string Get(string name) => Description.Element(XName.Get(name, Ns))?.Value;
    public TimeSpan LockDuration => Get("LockDuration") is string s ? XmlConvert.ToTimeSpan(s) : TimeSpan.FromSeconds(60);
    public int MaxDeliveryCount => Get("MaxDeliveryCount") is string s ? int.Parse(s, CultureInfo.InvariantCulture) : 10;
}

/// <summary>The namespace: every entity and the message operations of the AMQP side.</summary>
class Broker
{
    public readonly object Sync = new();
    public SortedDictionary<string, Entity> Queues = new(StringComparer.OrdinalIgnoreCase);
    public SortedDictionary<string, Entity> Topics = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, (Store Store, Msg Msg)> Locks = new();
    public event Action Changed;

    public static readonly Symbol SeqKey = "x-opt-sequence-number", EnqKey = "x-opt-enqueued-time", StateKey = "x-opt-message-state",
        LockedKey = "x-opt-locked-until", LockTokenKey = "x-opt-lock-token", ScheduledKey = "x-opt-scheduled-enqueue-time",
        DlSourceKey = "x-opt-deadletter-source";

    /// <summary>Resolves an AMQP address (q, q/$DeadLetterQueue, t/Subscriptions/s, .../$Transfer, .../$Transfer/$DeadLetterQueue) to its store.</summary>
    public Store Resolve(string address)
    {
        if (address == null) return null;
        if (address.Contains("://")) address = new Uri(address).AbsolutePath;
        var parts = address.Trim('/').Split('/');
        Entity e;
        int i = 1;
        if (Queues.TryGetValue(parts[0], out e)) { }
        else if (Topics.TryGetValue(parts[0], out e))
        {
            if (parts.Length >= 3 && parts[1].Equals("Subscriptions", StringComparison.OrdinalIgnoreCase))
            {
                if (!e.Subscriptions.TryGetValue(parts[2], out e)) return null;
                i = 3;
            }
        }
        else return null;
        var rest = string.Join("/", parts.Skip(i));
        // A topic's own store can be attached for receiving here, though it only ever holds
        // scheduled messages, where a real namespace refuses a receive link on a topic.
        if (rest == "") return e.Messages;
        if (rest.Equals("$DeadLetterQueue", StringComparison.OrdinalIgnoreCase)) return e.DeadLetters;
        if (rest.Equals("$Transfer/$DeadLetterQueue", StringComparison.OrdinalIgnoreCase)) return e.TransferDeadLetters;
        // Nothing is auto-forwarded here, so the transfer queue stays empty.
        if (rest.Equals("$Transfer", StringComparison.OrdinalIgnoreCase)) return e.Transfers;
        return null;
    }

    public static byte[] Encode(Message m)
    {
        var b = m.Encode();
        var bytes = new byte[b.Length];
        Array.Copy(b.Buffer, b.Offset, bytes, 0, b.Length);
        return bytes;
    }

    public static Message Decode(byte[] bytes) => Message.Decode(new ByteBuffer(bytes, 0, bytes.Length, bytes.Length));

    /// <summary>Takes a message sent to a queue or topic. A topic keeps scheduled messages until due, then copies them to every matching subscription.</summary>
    public void Enqueue(Store store, Message m)
    {
        // Time-to-live and duplicate detection are not applied, so messages never expire and
        // repeated message ids are all kept, unlike a real namespace when those settings are in
        // use.
        var now = DateTime.UtcNow;
        var scheduled = m.MessageAnnotations?[ScheduledKey] is DateTime t ? t.ToUniversalTime() : (DateTime?)null;
        var msg = new Msg { Bytes = Encode(m), Enqueued = now, SessionId = m.Properties?.GroupId };
        if (scheduled > now) { msg.State = 2; msg.Enqueued = scheduled.Value; }
        if (store.Owner.Kind == "topic" && msg.State == 0) FanOut(store.Owner, msg);
        else Add(store, msg);
        Changed?.Invoke();
    }

    void Add(Store store, Msg msg)
    {
        msg.Seq = store.Owner.NextSeq++;
        store.Items.Add(msg);
    }

    void FanOut(Entity topic, Msg msg)
    {
        var m = Decode(msg.Bytes);
        // A subscription without rules gets every message here, whereas a real subscription whose
        // rules have all been removed receives none.
        foreach (var sub in topic.Subscriptions.Values)
            if (sub.Rules.Count == 0 || sub.Rules.Any(r => Rules.Matches(r, m)))
                Add(sub.Messages, new Msg { Bytes = msg.Bytes, Enqueued = msg.Enqueued, SessionId = msg.SessionId });
    }

    /// <summary>Due scheduled messages become active, expired locks are released.</summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;
        bool changed = false;
        foreach (var e in Queues.Values.Concat(Topics.Values).Concat(Topics.Values.SelectMany(t => t.Subscriptions.Values)))
        {
            foreach (var msg in e.Messages.Items.Where(x => x.State == 2 && x.Enqueued <= now).ToList())
            {
                changed = true;
                if (e.Kind == "topic") { e.Messages.Items.Remove(msg); msg.State = 0; FanOut(e, msg); }
                else msg.State = 0;
            }
            foreach (var kv in e.SessionLocks.Where(kv => kv.Value.Until < now).ToList()) e.SessionLocks.Remove(kv.Key);
        }
        foreach (var kv in Locks.Where(kv => kv.Value.Msg.LockedUntil < now).ToList()) { Unlock(kv.Key); changed = true; }
        if (changed) Changed?.Invoke();
    }

    void Unlock(Guid token)
    {
        if (!Locks.Remove(token, out var l)) return;
        l.Msg.LockedUntil = null; l.Msg.LockOwner = null;
        if (l.Msg.DeliveryCount >= l.Store.Owner.MaxDeliveryCount && l.Store == l.Store.Owner.Messages)
            DeadLetter(l.Store, l.Msg, "MaxDeliveryCountExceeded", "Message could not be consumed after " + l.Msg.DeliveryCount + " delivery attempts.", null);
    }

    public void ReleaseOwner(object owner)
    {
        foreach (var kv in Locks.Where(kv => kv.Value.Msg.LockOwner == owner).ToList()) Unlock(kv.Key);
        foreach (var e in Queues.Values.Concat(Topics.Values.SelectMany(t => t.Subscriptions.Values)))
            foreach (var kv in e.SessionLocks.Where(kv => kv.Value.Owner == owner).ToList()) e.SessionLocks.Remove(kv.Key);
        Changed?.Invoke();
    }

    /// <summary>The next message a receiver may take: active, unlocked, of its session.</summary>
    public Msg NextAvailable(Store store, string sessionId) =>
        store.Items.FirstOrDefault(m => m.State == 0 && m.LockedUntil == null && (sessionId == null || m.SessionId == sessionId));

    public Message Take(Store store, Msg m, bool delete, object owner)
    {
        m.DeliveryCount++;
        if (delete) store.Items.Remove(m);
        else Lock(store, m, owner);
        return Render(m, false);
    }

    public void Lock(Store store, Msg m, object owner)
    {
        m.LockToken = Guid.NewGuid();
        m.LockedUntil = DateTime.UtcNow + store.Owner.LockDuration;
        m.LockOwner = owner;
        Locks[m.LockToken] = (store, m);
    }

    /// <summary>The message as the client sees it, with the broker's annotations.</summary>
    public static Message Render(Msg m, bool peeked)
    {
        var msg = Decode(m.Bytes);
        msg.Header ??= new Header();
        msg.Header.DeliveryCount = (uint)Math.Max(0, peeked ? m.DeliveryCount : m.DeliveryCount - 1);
        msg.MessageAnnotations ??= new MessageAnnotations();
        msg.MessageAnnotations[SeqKey] = m.Seq;
        msg.MessageAnnotations[EnqKey] = m.Enqueued;
        msg.MessageAnnotations[StateKey] = m.State;
        if (m.LockedUntil != null && !peeked)
        {
            msg.MessageAnnotations[LockedKey] = m.LockedUntil.Value;
            msg.MessageAnnotations[LockTokenKey] = m.LockToken;
        }
        return msg;
    }

    public List<Msg> Peek(Store store, long from, int count, string sessionId) =>
        store.Items.Where(m => m.Seq >= from && (sessionId == null || m.SessionId == sessionId)).OrderBy(m => m.Seq).Take(count).ToList();

    /// <summary>Settles a locked message: completed, abandoned, defered or suspended (dead-lettered).</summary>
    public bool Settle(Guid token, string status, string reason, string description, IDictionary<string, object> props)
    {
        if (!Locks.TryGetValue(token, out var l)) return false;
        var (store, m) = l;
        if (props != null && props.Count > 0 && status != "suspended") m.Bytes = Modify(m.Bytes, props);
        switch (status)
        {
            case "completed":
                Locks.Remove(token); store.Items.Remove(m); break;
            case "defered":
                Locks.Remove(token); m.LockedUntil = null; m.LockOwner = null; m.State = 1; break;
            case "suspended":
                Locks.Remove(token); DeadLetter(store, m, reason, description, props); break;
            default:
                Unlock(token); break;
        }
        Changed?.Invoke();
        return true;
    }

    static byte[] Modify(byte[] bytes, IDictionary<string, object> props)
    {
        var msg = Decode(bytes);
        msg.ApplicationProperties ??= new ApplicationProperties();
        foreach (var kv in props) msg.ApplicationProperties[kv.Key] = kv.Value;
        return Encode(msg);
    }

    void DeadLetter(Store store, Msg m, string reason, string description, IDictionary<string, object> props)
    {
        store.Items.Remove(m);
        var all = new Dictionary<string, object>(props ?? new Dictionary<string, object>());
        if (reason != null) all["DeadLetterReason"] = reason;
        if (description != null) all["DeadLetterErrorDescription"] = description;
        var msg = Decode(Modify(m.Bytes, all));
        msg.MessageAnnotations ??= new MessageAnnotations();
        msg.MessageAnnotations[DlSourceKey] = store.Owner.Path;
        store.Owner.DeadLetters.Items.Add(new Msg { Seq = m.Seq, Bytes = Encode(msg), Enqueued = m.Enqueued, DeliveryCount = m.DeliveryCount, SessionId = m.SessionId });
        store.Owner.DeadLetters.Items.Sort((a, b) => a.Seq.CompareTo(b.Seq));
    }

    public long Count(Store s, int state) => s.Items.Count(m => m.State == state || (state == 0 && m.State == 1));
}
