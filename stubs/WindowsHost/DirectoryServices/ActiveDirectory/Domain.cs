// Stand-in for System.DirectoryServices.ActiveDirectory.Domain: the domain this machine is joined to, from the host model.
using WindowsHost;

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException() { }
        public ActiveDirectoryOperationException(string message) : base(message) { }
        public ActiveDirectoryOperationException(string message, Exception inner) : base(message, inner) { }
    }

    public class Domain : IDisposable
    {
        private readonly string nc;

        private Domain(string name, string nc)
        {
            Name = name;
            this.nc = nc;
        }

        /// <summary>The domain's DNS name.</summary>
        public string Name { get; }

        public static Domain GetCurrentDomain() => HostModel.Read(m => m.DomainDnsName == null
            ? throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.")
            : new Domain(m.DomainDnsName, m.DomainNC));

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry("LDAP://" + Name + "/" + nc);

        public override string ToString() => Name;

        public void Dispose() { }
    }
}
