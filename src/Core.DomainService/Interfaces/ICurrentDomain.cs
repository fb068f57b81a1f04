using System;

namespace Core.DomainService.Interfaces
{
    public interface ICurrentDomain
    {
        /// <summary>
        /// The time the account will stay locked. 
        /// The lockout duration is effective only when the lockout threshold is also in effect. 
        /// If set to 0, the account will stay locked until an administrator unlocks it.
        /// </summary>
        TimeSpan LockoutDuration { get; }

        /// <summary>
        /// The maximum time that a password is valid. As a best practice, specify a value of 10 days, 7 days, or less.
        /// </summary>
        TimeSpan MaxPasswordAge { get; }
    }
}
