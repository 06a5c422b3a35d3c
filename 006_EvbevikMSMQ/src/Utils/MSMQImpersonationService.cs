/*
 * Creates an ImpersonatedUser from the machine's username, domain and password only for the
 * credentials connection type, and Dispose disposes it. For any other type the field stays null
 * and Dispose does nothing.
 */
using Evbevik.MSMQ.Projects;
using System;
using System.Security.Principal;

namespace Evbevik.MSMQ.Utils
{
    public class MSMQImpersonationService : IDisposable
    {
        private ImpersonatedUser impersonatedUser;

        public MSMQImpersonationService(MSMQMachineItem machine)
        {
            if (machine.ConnectionType == MSMQConnectionType.MSMQWithCredentials)
            {
                impersonatedUser = new ImpersonatedUser(machine.Username, machine.Domain, machine.Password);
            }
        }

        public void Dispose()
        {
            impersonatedUser?.Dispose();
        }
    }
}
