// Stands in for System.DirectoryServices.AccountManagement (Active Directory account lookup) under Mono: this machine is joined to no domain, so a domain context cannot be opened.
using System.Runtime.InteropServices;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public class PrincipalServerDownException : ExternalException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
                throw new PrincipalServerDownException("The server could not be contacted.");
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        public void Dispose() { }
    }

    public class UserPrincipal : IDisposable
    {
        public string Name { get; private set; }

        /// <summary>A machine context knows no accounts by security identifier here, so nothing is found.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            return null;
        }

        public void Dispose() { }
    }
}
