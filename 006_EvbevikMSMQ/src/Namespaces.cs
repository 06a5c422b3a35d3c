// Namespaces that 006 files import but use no type from.
namespace Evbevik.Common.MQ { }

namespace Evbevik.MSMQ.Contracts.Interfaces { }
