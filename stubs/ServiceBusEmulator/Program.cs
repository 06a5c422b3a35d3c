// Stands in for an Azure Service Bus namespace (the cloud service) on loopback: AMQP 1.0 on one port, the
// HTTP ATOM administration API on another, everything kept in memory.
// Usage: ServiceBusEmulator [--amqp-port 5672] [--admin-port 5300] [--sku Standard]
using ServiceBusEmulator;

int amqpPort = 5672, adminPort = 5300;
string sku = "Standard";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--amqp-port": amqpPort = int.Parse(args[i + 1]); break;
        case "--admin-port": adminPort = int.Parse(args[i + 1]); break;
        case "--sku": sku = args[i + 1]; break;
    }
}
var broker = new Broker();
var amqp = new AmqpHost(broker, amqpPort);
amqp.Open();
new AdminApi(broker, adminPort, sku).Open();
Console.WriteLine($"Service Bus stand-in ready: amqp 127.0.0.1:{amqpPort}, admin 127.0.0.1:{adminPort}");
while (true)
{
    Thread.Sleep(200);
    lock (broker.Sync) broker.Tick();
}
