/*
 * Turns a queue path or format name into its related forms: the full format name with the
 * "FormatName:" prefix, the partial format without it, a friendly machine\queue path, machine and
 * queue names, a display name and a path for opening a MessageQueue. The constructor does all the
 * work through ParsePath. ParsePath normalises the input to a full format, strips the prefix,
 * derives the friendly path, splits it into machine and queue, picks a display name and finally
 * chooses between local and remote paths. Properties are filled only in the constructor.
 */
using System;

namespace Evbevik.MSMQ
{
    public class QueueFormatParser
    {
        public string FullFormat { get; private set; }

        public string PartialFormat { get; private set; }

        public string CountPath
        {
            get
            {
                return "Queue=" + PartialFormat;
            }
        }

        public string QueueName { get; private set; }

        /// <summary>
        /// The match is case-sensitive, so a name written as "PRIVATE$\orders" is not reported as
        /// private.
        /// </summary>
        public bool isPrivate
        {
            get
            {
                return QueueName.Contains(@"private$\");
            }
        }

        public string DisplayName { get; private set; }

        public string MachineName { get; private set; }

        public string FriendlyPath { get; private set; }

        public string PathForMessageQueueConstructor { get; private set; }

        public string LocalPath { get; private set; }

        public QueueFormatParser(string queuePath)
        {
            ParsePath(queuePath);
        }

        /// <summary>
        /// Joins the two parts with a backslash, so ("MYPC", "private$\orders") parses
        /// "MYPC\private$\orders".
        /// </summary>
        public QueueFormatParser(string machineName, string path) : this(machineName + "\\" + path)
        {
        }

        private const string FORMAT_NAME = "FormatName:";

        private const string PUBLIC_NAME = "Public=";

        private const string DIRECT_PREFIX = "DIRECT=";

        private void ParsePath(string queuePath)
        {
            // Null input yields empty strings, but DisplayName and PathForMessageQueueConstructor
            // stay null.
            if (queuePath == null)
            {
                FullFormat = "";
                PartialFormat = "";
                MachineName = "";
                QueueName = "";
                FriendlyPath = "";
                LocalPath = "";
                return;
            }

            // Bare "DIRECT=" input gets the prefix here. This test is case-sensitive, unlike the
            // ones that follow.
            if (queuePath.StartsWith(DIRECT_PREFIX))
            {
                queuePath = FORMAT_NAME + queuePath;
            }

            if (queuePath.StartsWith(FORMAT_NAME, StringComparison.InvariantCultureIgnoreCase))
            {
                FullFormat = queuePath;
            }
            else if (queuePath.StartsWith(PUBLIC_NAME, StringComparison.InvariantCultureIgnoreCase))
            {
                // A public-name format returns early with empty machine and queue names, and
                // DisplayName, LocalPath and PathForMessageQueueConstructor are left null.
                FullFormat = FORMAT_NAME + queuePath;
                PartialFormat = queuePath;
                FriendlyPath = FullFormat;
                MachineName = "";
                QueueName = "";
                return;
            }
            else
            {
                // Trace: "MYPC\private$\orders" becomes
                // "FormatName:DIRECT=OS:MYPC\private$\orders", so PartialFormat below is
                // "DIRECT=OS:MYPC\private$\orders".
                FullFormat = GetFullFormat(queuePath);
            }

            if (FullFormat.StartsWith(FORMAT_NAME, StringComparison.InvariantCultureIgnoreCase))
            {
                PartialFormat = FullFormat.Substring(FORMAT_NAME.Length);
            }
            else
            {
                PartialFormat = FullFormat;
            }

            FriendlyPath = GetFriendlyPath(PartialFormat);
            ParseFriendlyPath(FriendlyPath);
            GetDisplayName();
            // LocalPath uses the "." local-machine shorthand, e.g. ".\private$\orders", unless
            // RemoteMSMQUtil reports the machine as remote; in that case it uses the friendly
            // path.
            if (!(Evbevik.MSMQ.Utils.RemoteMSMQUtil.IsRemoteMachine(MachineName)))
            {
                LocalPath = ".\\" + QueueName;
            }
            else
            {
                LocalPath = FriendlyPath;
            }
            // System queue names such as "System$;Deadletter" are opened by full format name, and
            // all others by LocalPath.
            if (QueueName.StartsWith("System$"))
            {
                PathForMessageQueueConstructor = FullFormat;
            }
            else
            {
                PathForMessageQueueConstructor = LocalPath;
            }
        }

        private string GetFriendlyPath(string partialFormat)
        {
            if (partialFormat.StartsWith(@"DIRECT=HTTP://", StringComparison.InvariantCultureIgnoreCase) || partialFormat.StartsWith(@"DIRECT=HTTPS://", StringComparison.InvariantCultureIgnoreCase))
            {
                return partialFormat.Substring(7);
            }
            else
            {
                string[] bits = FullFormat.Split(new char[] { ':' }, 3);
                return bits[bits.Length - 1];
            }
        }

        private void ParseFriendlyPath(string friendlyPath)
        {
            string[] bits;

            if (friendlyPath.StartsWith(@"HTTP://", StringComparison.InvariantCultureIgnoreCase) || friendlyPath.StartsWith(@"HTTPS://", StringComparison.InvariantCultureIgnoreCase))
            {
                var uri = new Uri(friendlyPath);
                this.MachineName = uri.Host;
                string queueName = uri.AbsolutePath.TrimStart('/');
                if (queueName.StartsWith(@"msmq/", StringComparison.InvariantCultureIgnoreCase))
                {
                    queueName = queueName.Substring(@"msmq/".Length);
                }
                this.QueueName = queueName.Replace('/', '\\');
            }
            else
            {
                // Only the first backslash separates machine from queue, so "MYPC\private$\orders"
                // yields "MYPC" and "private$\orders". A path with no backslash leaves the machine
                // empty.
                bits = friendlyPath.Split(new char[] { '\\' }, 2);
                if (bits.Length < 2)
                {
                    MachineName = "";
                }
                else
                {
                    MachineName = bits[0];
                }
                QueueName = bits[bits.Length - 1];
            }
        }

        /// <summary>
        /// Three system queue names get fixed labels, matched exactly and case-sensitively. Any
        /// other name loses "private$\" and keeps only the part after its last ';', so
        /// "private$\orders;journal" displays as "journal".
        /// </summary>
        private void GetDisplayName()
        {
            switch (QueueName)
            {
                case @"System$;Journal":
                    DisplayName = "Journal messages";
                    break;

                case @"System$;Deadletter":
                    DisplayName = "Dead-letter messages";
                    break;

                case @"System$;deadxact":
                    DisplayName = "Transactional dead-letter messages";
                    break;

                default:
                    DisplayName = QueueName.Replace(@"private$\", "");
                    var bits = DisplayName.Split(new char[] { ';' });
                    if (bits.Length > 1)
                    {
                        DisplayName = bits[bits.Length - 1];
                    }
                    break;
            }
        }

        /// <summary>
        /// The FormatName test here is case-sensitive, but ParsePath only calls this for input it
        /// did not already recognise. A path without a backslash, such as "orders", is returned
        /// unchanged and never gains a prefix.
        /// </summary>
        private string GetFullFormat(string queuePath)
        {
            if (queuePath.StartsWith(FORMAT_NAME))
            {
                return queuePath;
            }
            var queuePathBits = queuePath.Split(new char[] { '\\' }, 2);
            if (queuePathBits.Length < 2)
            {
                return queuePath;
            }
            var machineName = queuePathBits[0];
            var queueName = queuePathBits[1];
            return GetFullFormat(machineName, queueName);
        }

        private string GetFullFormat(string machineName, string queueName)
        {
            return FORMAT_NAME + GetShortFormat(machineName, queueName);
        }

        private string GetShortFormat(string machineName, string queueName)
        {
            bool isMachineNameAnIP = false;
            System.Net.IPAddress address;
            if (!string.IsNullOrEmpty(machineName))
            {
                isMachineNameAnIP = System.Net.IPAddress.TryParse(machineName, out address);
            }
            if (isMachineNameAnIP)
            {
                // is an IP based machine name, so we need to use TCP protocol
                return "DIRECT=TCP:" + machineName + "\\" + queueName;
            }
            else
            {
                return "DIRECT=OS:" + machineName + "\\" + queueName;
            }
        }
    }
}
