using System.Runtime.Remoting.Messaging;
using Core.DomainService.Models;
using Core.EventLogger;
using System.DirectoryServices.AccountManagement;

namespace Core.DomainService.Interfaces
{
    /// <summary>
    /// Domain functionality
    /// </summary>
    public interface IDomainService
    {
        /// <summary>
        /// Has to be initialized before use otherwise it will throw an exception.
        /// Adds a logger. 
        /// </summary>
        /// <param name="eventLogger">Core.EventLogger</param>
        void Init(IEventLogger eventLogger);

        /// <summary>Get the password and account lockout policies that are applied to the current domain.</summary>
        /// <returns>The password and account lockout policies that are applied to the current domain.</returns>
        CurrentDomainPolicy GetCurrentDomainPolicy();

        /// <summary>
        /// Determine if the server is a domain controller
        /// </summary>
        bool IsDomainController();

        /// <summary>
        /// Get the Server Role Frame
        /// </summary>
        string GetCurrentRole();

        /// <summary>
        /// Determine if ad connect is running
        /// </summary>
        bool ADConnectRunning { get; }

        /// <summary>
        /// Writes minimum length, lockout threshold, properties and history length in one commit;
        /// any failure is rethrown as OperationException.
        /// </summary>
        void UpdateDomainPolicies(DomainPasswordPolicy newPolicy);

        /// <summary>
        /// Distinguished name of the current domain's root object; throws when the process is not
        /// in a domain.
        /// </summary>
        string GetRootDN();

        /// <summary>
        /// Returns null when the bound context has no name; the caller owns and disposes the
        /// result.
        /// </summary>
        PrincipalContext GetPrincipalContext(
            string container,
            string serviceUser = null,
            string servicePassword = null);

        /// <summary>
        /// Looks up the user by SAM account name; returns null when no match is found.
        /// </summary>
        UserPrincipal FindUserPrincipal(
            string userName,
            string container,
            string serviceUser = null,
            string servicePassword = null);

        /// <summary>
        /// Returns false instead of throwing whenever the domain cannot be located.
        /// </summary>
        bool IsConnectedToDomain();
    }
}
