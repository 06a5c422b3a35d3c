// Stands in for the MSMQ queue manager (a Windows service): queues, their properties and messages kept as files in a store folder shared by every process; stubs/mqrt reads the same layout.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace System.Messaging
{
    /// <summary>
    /// Store layout (the folder is the MSMQ_STORE environment setting, default &lt;temp&gt;/msmq-store):
    /// queues/&lt;enc(name)&gt;/meta (key=value lines), msgs/, journal/, sub/&lt;enc(subqueue)&gt;/;
    /// outgoing/&lt;enc(machine\name)&gt;/ for queues of other machines; system queues live under queues/system$.
    /// A message is one file &lt;7-priority&gt;_&lt;lookup id, 20 digits&gt;.msg, so names sort in delivery order.
    /// </summary>
    internal static class MessageStore
    {
        public static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("MSMQ_STORE");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Path.GetTempPath(), "msmq-store");
                    Environment.SetEnvironmentVariable("MSMQ_STORE", root);
                }
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string Encode(string name)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static bool IsLocalMachine(string machine)
        {
            if (string.IsNullOrEmpty(machine) || machine == "." || machine == "127.0.0.1" || machine == "::1")
                return true;
            var host = Dns.GetHostName();
            return string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(machine, host, StringComparison.OrdinalIgnoreCase)
                || machine.StartsWith(host + ".", StringComparison.OrdinalIgnoreCase);
        }

        public static string QueuesDir => Path.Combine(Root, "queues");

        public static string OutgoingDir => Path.Combine(Root, "outgoing");

        public static long NextLookupId()
        {
            var path = Path.Combine(Root, "counter");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        var buf = new byte[32];
                        int n = fs.Read(buf, 0, buf.Length);
                        long.TryParse(Encoding.ASCII.GetString(buf, 0, n).Trim(), out long last);
                        last++;
                        fs.SetLength(0);
                        var bytes = Encoding.ASCII.GetBytes(last.ToString());
                        fs.Write(bytes, 0, bytes.Length);
                        return last;
                    }
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(10);
                }
            }
        }

        public static string MachineGuid
        {
            get
            {
                var path = Path.Combine(Root, "machine-guid");
                if (!File.Exists(path))
                {
                    try { File.WriteAllText(path, Guid.NewGuid().ToString()); } catch (IOException) { }
                }
                return File.ReadAllText(path).Trim();
            }
        }

        public static string FileName(int priority, long lookupId) => (7 - priority) + "_" + lookupId.ToString("D20") + ".msg";

        public static string FindMessage(string dir, long lookupId)
        {
            for (int p = 0; p < 8; p++)
            {
                var f = Path.Combine(dir, FileName(p, lookupId));
                if (File.Exists(f))
                    return f;
            }
            return null;
        }

        public static string[] MessageFiles(string dir)
        {
            if (!Directory.Exists(dir))
                return new string[0];
            var files = Directory.GetFiles(dir, "*.msg");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        public static void WriteAtomically(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path);
        }

        public static Dictionary<string, string> ReadMeta(string queueDir)
        {
            var meta = new Dictionary<string, string>();
            var path = Path.Combine(queueDir, "meta");
            if (!File.Exists(path))
                return null;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                    meta[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return meta;
        }

        public static void WriteMeta(string queueDir, Dictionary<string, string> meta)
        {
            var text = string.Concat(meta.Select(kv => kv.Key + "=" + kv.Value.Replace("\n", " ").Replace("\r", " ") + "\n"));
            var path = Path.Combine(queueDir, "meta");
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(queueDir);
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        public static Dictionary<string, string> NewMeta(string name, bool transactional)
        {
            var now = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            return new Dictionary<string, string>
            {
                ["name"] = name,
                ["transactional"] = transactional ? "1" : "0",
                ["label"] = "",
                ["quota"] = uint.MaxValue.ToString(),
                ["jquota"] = uint.MaxValue.ToString(),
                ["journal"] = "0",
                ["auth"] = "0",
                ["privlevel"] = "1",
                ["created"] = now,
                ["modified"] = now,
                ["guid"] = Guid.NewGuid().ToString(),
            };
        }

        /// <summary>Names of the local queues whose meta files exist.</summary>
        public static IEnumerable<string> LocalQueueNames()
        {
            if (!Directory.Exists(QueuesDir))
                yield break;
            foreach (var dir in Directory.GetDirectories(QueuesDir))
            {
                var meta = ReadMeta(dir);
                if (meta != null && meta.TryGetValue("name", out var name))
                    yield return name;
            }
        }
    }

    /// <summary>
    /// A parsed queue path or format name: "FormatName:DIRECT=OS:m\private$\q;journal",
    /// "DIRECT=TCP:ip\q", ".\private$\q", "m\private$\q;sub", "FormatName:DIRECT=OS:m\System$;Deadletter".
    /// </summary>
    internal sealed class QueueAddress
    {
        public string Machine;
        public string Name;
        public string Suffix;
        public bool IsFormatName;

        public static QueueAddress Parse(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new MessageQueueException(MessageQueueErrorCode.IllegalQueuePathName);
            var a = new QueueAddress();
            var s = path.Trim();
            if (s.StartsWith("FormatName:", StringComparison.OrdinalIgnoreCase))
            {
                a.IsFormatName = true;
                s = s.Substring("FormatName:".Length);
            }
            // Only DIRECT=OS and DIRECT=TCP format names are accepted here, and any other text
            // after "FormatName:" throws UnsupportedFormatNameOperation. System.Messaging also
            // accepts format names such as PUBLIC=, PRIVATE=, DIRECT=HTTP and DIRECT=HTTPS.
            if (s.StartsWith("DIRECT=", StringComparison.OrdinalIgnoreCase))
            {
                a.IsFormatName = true;
                int colon = s.IndexOf(':');
                var protocol = s.Substring(7, colon < 0 ? 0 : colon - 7);
                if (colon < 0 || !(protocol.Equals("OS", StringComparison.OrdinalIgnoreCase) || protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase)))
                    throw new MessageQueueException(MessageQueueErrorCode.IllegalFormatName);
                s = s.Substring(colon + 1);
            }
            else if (a.IsFormatName)
            {
                throw new MessageQueueException(MessageQueueErrorCode.UnsupportedFormatNameOperation);
            }
            int slash = s.IndexOf('\\');
            if (slash <= 0 && !s.StartsWith("System$", StringComparison.OrdinalIgnoreCase))
                throw new MessageQueueException(a.IsFormatName ? MessageQueueErrorCode.IllegalFormatName : MessageQueueErrorCode.IllegalQueuePathName);
            a.Machine = slash > 0 ? s.Substring(0, slash) : ".";
            var rest = s.Substring(slash + 1);
            int semi = rest.IndexOf(';');
            a.Name = semi < 0 ? rest : rest.Substring(0, semi);
            a.Suffix = semi < 0 ? null : rest.Substring(semi + 1);
            if (a.Name.Length == 0 || a.Suffix == "")
                throw new MessageQueueException(MessageQueueErrorCode.IllegalQueuePathName);
            return a;
        }

        public bool IsLocal => MessageStore.IsLocalMachine(Machine);

        public bool IsSystem => Name.Equals("System$", StringComparison.OrdinalIgnoreCase);

        public bool IsJournal => Suffix != null && Suffix.Equals("journal", StringComparison.OrdinalIgnoreCase);

        public string MachineName => Machine == "." || Machine.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : Machine;

        public string QueueName => Suffix == null ? Name : Name + ";" + Suffix;

        public string FormatName
        {
            get
            {
                System.Net.IPAddress ip;
                var protocol = IPAddress.TryParse(Machine, out ip) ? "TCP" : "OS";
                return "DIRECT=" + protocol + ":" + MachineName + "\\" + QueueName;
            }
        }

        public string QueueDir => IsLocal
            ? Path.Combine(MessageStore.QueuesDir, MessageStore.Encode(Name))
            : Path.Combine(MessageStore.OutgoingDir, MessageStore.Encode(Machine + "\\" + Name));

        public string MessageDir
        {
            get
            {
                if (Suffix == null)
                    return Path.Combine(QueueDir, "msgs");
                if (IsJournal)
                    return Path.Combine(QueueDir, "journal");
                return Path.Combine(QueueDir, "sub", MessageStore.Encode(Suffix));
            }
        }

        /// <summary>Meta of the queue (created on first use for the system queues); null when it does not exist.</summary>
        public Dictionary<string, string> Meta
        {
            get
            {
                var meta = MessageStore.ReadMeta(QueueDir);
                if (meta == null && IsSystem && IsLocal)
                {
                    meta = MessageStore.NewMeta("System$", false);
                    MessageStore.WriteMeta(QueueDir, meta);
                }
                return meta;
            }
        }
    }
}
