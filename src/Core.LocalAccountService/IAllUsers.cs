/*
 * Declares a replaceable source of user lists and query text. ILocalAccountService repeats these
 * signatures and defaults, and its SetGetAllUsers method accepts an implementation.
 */
namespace Core.LocalAccountService {
    using System.Collections.Generic;

    using Core.User.Common;

    public interface IAllUsers
    {
        IEnumerable<IQPUser> GetAllUsers(
            int currentPage = 0,
            IEnumerable<string> excludedIds = null,
            string filterText = "",
            IEnumerable<string> includedIds = null,
            bool withStatus = false);
        IEnumerable<IQPUser> GetAllUsersFromSecurityGroups(
            IEnumerable<string> securityGroups = null,
            IEnumerable<string> excludedIds = null,
            bool withStatus = false);
        string GetUserSession();
        /// <summary>
        /// Takes the same filters as GetAllUsers but no page number, plus a countOnly flag.
        /// </summary>
        string GetQueryString(
            IEnumerable<string> excludedIds = null,
            string filterText = "",
            IEnumerable<string> includedIds = null,
            bool countOnly = false);
    }
}
