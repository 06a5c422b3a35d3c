// Namespaces that files of the first commit import but that hold no type the program uses.
namespace Evbevik.GUI.Settings { }
namespace Evbevik.Common.Exceptions { }
namespace Evbevik.Common.Utils.Json { }
namespace MessageProxyLib.EventLog { }
namespace MessageProxyLib.Utils { }
namespace Evbevik.RabbitMQ.Properties { }
namespace MessageProxyLib.LogManager { }
namespace Evbevik.Common.Message { }
namespace Evbevik.Common.Utils.ThreadPools { }
