/*
 * Lists the ways a connection to a machine's queues can be made.
 */
using System;

namespace Evbevik.MSMQ.Projects
{
    [Serializable]
    public enum MSMQConnectionType
    {
        MSMQCurrentUser, //use Windows credentials
        MSMQWithCredentials,
        RemoteQueueProxy,
    }
}
