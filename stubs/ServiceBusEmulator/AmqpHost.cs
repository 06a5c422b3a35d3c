// Stands in for the AMQP 1.0 endpoint of an Azure Service Bus namespace: SASL MSSBCBS, $cbs put-token,
// the $management operations, send links and peek-lock / receive-and-delete receive links with sessions.
using Amqp;
using Amqp.Framing;
using Amqp.Handler;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Types;

namespace ServiceBusEmulator;

class AmqpHost : ILinkProcessor
{
    const int MaxMessageSize = 256 * 1024;
    static readonly Symbol SessionFilter = "com.microsoft:session-filter", LockedUntilUtc = "com.microsoft:locked-until-utc";
    readonly Broker broker;
    readonly ContainerHost host;
    readonly Dictionary<string, ListenerLink> replyLinks = new();
    readonly List<Receiver> receivers = new();

    public AmqpHost(Broker broker, int port)
    {
        this.broker = broker;
        host = new ContainerHost(new Address($"amqp://127.0.0.1:{port}"));
        var listener = host.Listeners[0];
        listener.SASL.EnableMechanism<SaslProfile>("MSSBCBS", new CbsSasl());
        listener.HandlerFactory = _ => new LockTokenTags();
        host.RegisterLinkProcessor(this);
        broker.Changed += PumpAll;
    }

    public void Open() => host.Open();

    /// <summary>The client authenticates with $cbs put-token afterwards, so the SASL exchange only says OK.</summary>
    class CbsSasl : SaslProfile
    {
        public CbsSasl() : base("MSSBCBS") { }
        protected override ITransport UpgradeTransport(ITransport transport) => transport;
        protected override DescribedList GetStartCommand(string hostname) => throw new NotSupportedException();
        protected override DescribedList OnCommand(DescribedList command) => new SaslOutcome { Code = SaslCode.Ok };
    }

    /// <summary>The client takes a message's lock token from its delivery tag.</summary>
    class LockTokenTags : IHandler
    {
        public bool CanHandle(EventId id) => id == EventId.SendDelivery;
        public void Handle(Event e)
        {
            var d = (IDelivery)e.Context;
            if (d.Message?.MessageAnnotations?[Broker.LockTokenKey] is Guid g) d.Tag = g.ToByteArray();
        }
    }

    public void Process(AttachContext ctx)
    {
        var attach = ctx.Attach;
        bool clientSends = !attach.Role;
        string address = clientSends ? ((Target)attach.Target)?.Address : ((Source)attach.Source)?.Address;
        address = (address ?? "").Trim('/');
        // Every link gets the Standard tier's 256 KB limit whatever SKU the administration side
        // reports, while a Premium namespace allows larger messages.
        attach.MaxMessageSize = MaxMessageSize;
        lock (broker.Sync)
        {
            if (address == "$cbs" || address.EndsWith("/$management", StringComparison.OrdinalIgnoreCase))
            {
                if (clientSends) ctx.Complete(new Requests(this, address), 100);
                else
                {
                    replyLinks[((Target)attach.Target).Address] = ctx.Link;
                    ctx.Complete(new Replies(this, ((Target)attach.Target).Address), 0);
                }
                return;
            }
            var store = broker.Resolve(address);
            if (store == null) { ctx.Complete(new Error("amqp:not-found") { Description = $"The messaging entity '{address}' could not be found." }); return; }
            if (clientSends) { ctx.Complete(new Incoming(this, store), 100); return; }

            string sessionId = null;
            var filters = ((Source)attach.Source).FilterSet;
            // The entity's RequiresSession setting is never checked, so a session receiver
            // attaches to a non-session entity and a plain receiver to a session entity, both of
            // which a real namespace refuses.
            bool sessionful = filters != null && filters.ContainsKey(SessionFilter);
            if (sessionful)
            {
                sessionId = filters[SessionFilter] as string;
                var owner = store.Owner;
                if (sessionId == null)
                    sessionId = store.Items.Where(m => m.SessionId != null && m.State == 0 && !owner.SessionLocks.ContainsKey(m.SessionId)).Select(m => m.SessionId).FirstOrDefault();
                else if (owner.SessionLocks.ContainsKey(sessionId))
                {
                    ctx.Complete(new Error("com.microsoft:session-cannot-be-locked") { Description = $"The requested session '{sessionId}' cannot be accepted. It may be locked by another receiver." });
                    return;
                }
                if (sessionId == null)
                {
                    // The error comes at once, where a real namespace holds the attach open until
                    // a session frees up or the client's timeout runs out.
                    ctx.Complete(new Error("com.microsoft:timeout") { Description = "No unlocked session is available." });
                    return;
                }
                filters[SessionFilter] = sessionId;
                var until = DateTime.UtcNow + owner.LockDuration;
                owner.SessionLocks[sessionId] = (ctx.Link, until);
                attach.Properties ??= new Fields();
                attach.Properties[LockedUntilUtc] = until.Ticks;
            }
            var r = new Receiver(this, store, sessionId, ctx.Link);
            receivers.Add(r);
            ctx.Complete(r, 0);
        }
    }

    void PumpAll()
    {
        foreach (var r in receivers.ToList()) r.Pump();
    }

    /// <summary>Messages sent by the client into a queue or topic.</summary>
    class Incoming : LinkEndpoint
    {
        readonly AmqpHost h; readonly Store store;
        public Incoming(AmqpHost h, Store store) { this.h = h; this.store = store; }
        public override void OnMessage(MessageContext ctx)
        {
            // No check is made that a message to a session-required entity carries a session id,
            // which a real namespace rejects.
            lock (h.broker.Sync) h.broker.Enqueue(store, ctx.Message);
            ctx.Complete();
        }
        public override void OnFlow(FlowContext flowContext) { }
        public override void OnDisposition(DispositionContext dispositionContext) { }
    }

    /// <summary>A receive link: hands out messages as credit allows, in peek-lock or receive-and-delete mode.</summary>
    class Receiver : LinkEndpoint
    {
        readonly AmqpHost h; readonly Store store; readonly string sessionId; readonly ListenerLink link;
        int credit;
        public Receiver(AmqpHost h, Store store, string sessionId, ListenerLink link) { this.h = h; this.store = store; this.sessionId = sessionId; this.link = link; }

        public override void OnFlow(FlowContext flowContext)
        {
            lock (h.broker.Sync)
            {
                credit += flowContext.Messages;
                Pump();
            }
        }

        public void Pump()
        {
            while (credit > 0 && !link.IsClosed)
            {
                var m = h.broker.NextAvailable(store, sessionId);
                if (m == null) break;
                credit--;
                link.SendMessage(h.broker.Take(store, m, link.SettleOnSend, link));
            }
            if (link.IsDraining && !link.IsClosed) { credit = 0; link.CompleteDrain(); }
        }

        /// <summary>Settles by the delivery's outcome; the reply is Accepted, or Rejected with amqp:not-found when the lock is gone.</summary>
        public override void OnDisposition(DispositionContext ctx)
        {
            bool settled = false;
            try
            {
            lock (h.broker.Sync)
            {
                if (ctx.Message.MessageAnnotations?[Broker.LockTokenKey] is Guid token)
                {
                    switch (ctx.DeliveryState)
                    {
                        case Accepted: settled = h.broker.Settle(token, "completed", null, null, null); break;
                        case Modified mod:
                            settled = h.broker.Settle(token, mod.UndeliverableHere ? "defered" : "abandoned", null, null, ToDictionary(mod.MessageAnnotations)); break;
                        case Rejected rej:
                            var info = rej.Error?.Info;
                            var props = ToDictionary(info);
                            props.Remove("DeadLetterReason"); props.Remove("DeadLetterErrorDescription");
                            settled = h.broker.Settle(token, "suspended", info?[(Symbol)"DeadLetterReason"] as string, info?[(Symbol)"DeadLetterErrorDescription"] as string, props); break;
                        default: settled = h.broker.Settle(token, "abandoned", null, null, null); break;
                    }
                }
            }
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            // A lost lock is reported with amqp:not-found, where a real namespace uses
            // com.microsoft:message-lock-lost.
            ctx.Link.DisposeMessage(ctx.Message, settled ? new Accepted() : new Rejected { Error = new Error("amqp:not-found") { Description = "The lock supplied is invalid." } }, true);
        }

        public override void OnLinkClosed(ListenerLink l, Error error)
        {
            lock (h.broker.Sync)
            {
                h.receivers.Remove(this);
                h.broker.ReleaseOwner(link);
            }
        }
    }

    static Dictionary<string, object> ToDictionary(Map map)
    {
        var d = new Dictionary<string, object>();
        if (map != null) foreach (var k in map.Keys) d[k.ToString()] = map[k];
        return d;
    }

    /// <summary>The reply side of a request/response node; responses go to it by the request's reply-to.</summary>
    class Replies : LinkEndpoint
    {
        readonly AmqpHost h; readonly string address;
        public Replies(AmqpHost h, string address) { this.h = h; this.address = address; }
        public override void OnFlow(FlowContext flowContext) { }
        public override void OnDisposition(DispositionContext dispositionContext) { }
        public override void OnLinkClosed(ListenerLink link, Error error) { lock (h.broker.Sync) h.replyLinks.Remove(address); }
    }

    /// <summary>Requests to $cbs and to an entity's $management node.</summary>
    class Requests : LinkEndpoint
    {
        readonly AmqpHost h; readonly string node;
        public Requests(AmqpHost h, string node) { this.h = h; this.node = node; }
        public override void OnFlow(FlowContext flowContext) { }
        public override void OnDisposition(DispositionContext dispositionContext) { }

        public override void OnMessage(MessageContext ctx)
        {
            var req = ctx.Message;
            Message resp;
            lock (h.broker.Sync)
            {
                int status = 200; string description = "OK"; object body = null;
                try
                {
                    // Any put-token succeeds with 202 and the token is never inspected; a real
                    // namespace validates it and answers 401 when it does not grant the claims.
                    if (node == "$cbs") status = 202;
                    else body = new Management(h.broker, node).Execute(req.ApplicationProperties?["operation"] as string, req.Body as Map ?? new Map(), ref status);
                }
                catch (AmqpException ex) { status = ex.Error.Condition.ToString() == "amqp:not-found" ? 404 : 400; description = ex.Error.Description; }
                catch (Exception ex) { status = 500; description = ex.Message; }
                resp = new Message
                {
                    Properties = new Properties(),
                    ApplicationProperties = new ApplicationProperties(),
                    BodySection = new AmqpValue { Value = body ?? new Map() }
                };
                resp.Properties.SetCorrelationId(req.Properties?.GetMessageId());
                resp.ApplicationProperties["statusCode"] = status;
                resp.ApplicationProperties["statusDescription"] = description;
                resp.ApplicationProperties["status-code"] = status;
                resp.ApplicationProperties["status-description"] = description;
                if (req.Properties?.ReplyTo is string replyTo && h.replyLinks.TryGetValue(replyTo, out var reply)) reply.SendMessage(resp);
            }
            ctx.Complete();
        }
    }
}
