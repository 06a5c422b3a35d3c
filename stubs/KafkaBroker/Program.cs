// Stands in for a Kafka broker: hosts librdkafka's mock cluster (rd_kafka_mock_*) on loopback,
// creates the topics named by the arguments ("name" or "name:partitions"), prints its bootstrap
// address and runs until its standard input closes.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace KafkaBroker
{
    public static class Program
    {
        const string Lib = "librdkafka";

        [DllImport(Lib)] static extern IntPtr rd_kafka_conf_new();
        [DllImport(Lib)] static extern int rd_kafka_conf_set(IntPtr conf, string name, string value, StringBuilder errstr, UIntPtr errstrSize);
        [DllImport(Lib)] static extern IntPtr rd_kafka_new(int type, IntPtr conf, StringBuilder errstr, UIntPtr errstrSize);
        [DllImport(Lib)] static extern void rd_kafka_destroy(IntPtr rk);
        [DllImport(Lib)] static extern IntPtr rd_kafka_mock_cluster_new(IntPtr rk, int brokerCount);
        [DllImport(Lib)] static extern void rd_kafka_mock_cluster_destroy(IntPtr mcluster);
        [DllImport(Lib)] static extern IntPtr rd_kafka_mock_cluster_bootstraps(IntPtr mcluster);
        [DllImport(Lib)] static extern int rd_kafka_mock_topic_create(IntPtr mcluster, string topic, int partitions, int replicationFactor);
        [DllImport(Lib)] static extern int rd_kafka_mock_set_controller_id(IntPtr mcluster, int brokerId);

        public static int Main(string[] args)
        {
            // The plain linux-x64 build needs libsasl2.so.3, which Debian lacks; prefer the centos8 build.
            NativeLibrary.SetDllImportResolver(typeof(Program).Assembly, Resolve);
            var err = new StringBuilder(512);
            IntPtr conf = rd_kafka_conf_new();
            rd_kafka_conf_set(conf, "log_level", "3", err, (UIntPtr)err.Capacity);
            IntPtr rk = rd_kafka_new(0, conf, err, (UIntPtr)err.Capacity);
            if (rk == IntPtr.Zero) { Console.Error.WriteLine(err); return 1; }
            // Unlike a real broker, this is a single mock broker in memory, with replication
            // factor 1 for every topic. Its topics and messages are lost when the process exits.
            IntPtr mc = rd_kafka_mock_cluster_new(rk, 1);
            if (mc == IntPtr.Zero) { Console.Error.WriteLine("rd_kafka_mock_cluster_new failed"); return 1; }
            // A real cluster names a controller in its metadata; the admin client waits for one.
            rd_kafka_mock_set_controller_id(mc, 1);
            foreach (var arg in args)
            {
                var parts = arg.Split(':');
                int res = rd_kafka_mock_topic_create(mc, parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1, 1);
                if (res != 0) { Console.Error.WriteLine("topic " + parts[0] + ": error " + res); return 1; }
            }
            Console.WriteLine("BOOTSTRAP=" + Marshal.PtrToStringAnsi(rd_kafka_mock_cluster_bootstraps(mc)));
            Console.Out.Flush();
            // A real broker runs until it is stopped. This one stops when its standard input
            // reaches end of stream.
            while (Console.In.Read() >= 0) { }
            rd_kafka_mock_cluster_destroy(mc);
            rd_kafka_destroy(rk);
            return 0;
        }

        static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            if (name != Lib) return IntPtr.Zero;
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            string dir = Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-" + arch, "native");
            foreach (var file in new[] { "centos8-librdkafka.so", "librdkafka.so" })
                if (NativeLibrary.TryLoad(Path.Combine(dir, file), out IntPtr handle)) return handle;
            return IntPtr.Zero;
        }
    }
}
