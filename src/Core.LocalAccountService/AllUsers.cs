/*
 * Lists the machine's local user accounts as IQPUser records and can also build equivalent WQL
 * query text. Accounts come from the local machine's principal store, either by enumerating every
 * user or by walking named groups. Both paths drop the built-in names in EXCLUDED_USERS and any
 * caller-excluded SIDs, then map each principal through MapUserInfo. When status is requested,
 * password details are read per user from the WinNT directory via GetUserStatus. GetQueryString
 * applies the same exclusions as WHERE clauses with escaped values, and GetUserSession reports the
 * signed-in user's bare name from WMI.
 */
using Core.EventLogger;
using Core.EventLogger.Enums;
using Core.User.Common;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;


namespace Core.LocalAccountService
{
	public class AllUsers : IAllUsers
	{
		/// <summary>
		/// Stays null when the parameterless constructor is used; every logging call goes through
		/// ?. so errors are then not recorded.
		/// </summary>
		private IEventLogger _eventLogger;
		/// <summary>
		/// Matched against the account name, both in the in-memory filters and in the WQL clauses
		/// built by getExcludedWhereClause.
		/// </summary>
		readonly string[] EXCLUDED_USERS = { "Guest", "WDAGUtilityAccount", "DefaultAccount" };

		public AllUsers(IEventLogger eventLogger)
		{
			_eventLogger = eventLogger;
		}
		public AllUsers()
		{
			_eventLogger = null;
		}

		/// <summary>
		/// A user must pass the built-in name list and the excludedIds SIDs first. With no filter
		/// and no include list, every such user is returned. Otherwise it is kept if its name
		/// contains filterText or its SID is in includedIds.
		/// </summary>
		public IEnumerable<IQPUser> GetAllUsers(int currentPage, IEnumerable<string> excludedIds, string filterText, IEnumerable<string> includedIds, bool withStatus)
		{
			List<IQPUser> users = new List<IQPUser>();
			using (var context = new PrincipalContext(ContextType.Machine))
			{
				using (PrincipalSearcher searcher = new PrincipalSearcher(new UserPrincipal(context)))
				{
					foreach (UserPrincipal user in searcher.FindAll())
					{
						bool isValidUser = false;
						bool isValidBasedOnExcludes = !Array.Exists(EXCLUDED_USERS, element => element == user.Name);
						bool isExcluded = excludedIds != null && excludedIds.Contains(user.Sid.ToString());
						bool isValidExcluded = isValidBasedOnExcludes && !isExcluded;

						if (isValidExcluded)
						{
							bool isFilterEmpty = string.IsNullOrEmpty(filterText);
							bool isIncludeListEmpty = includedIds is null || !includedIds.Any();
							bool loadAllUsers = isFilterEmpty && isIncludeListEmpty;
							if (loadAllUsers)
							{
								isValidUser = true;
							}
							else
							{
								// The filter text must occur inside the account name, as in the WQL
								// query; filter "ob" matches user "bob".
								bool isValidBasedOnFilter = !isFilterEmpty && user.Name.Contains(filterText);
								// string.Contains is ordinal and case-sensitive, so filter "ad"
								// does not match "Administrator".
								bool isValidBasedOnInclude = !isIncludeListEmpty && includedIds.Contains(user.Sid.ToString());
								bool isValidIncluded = isValidBasedOnFilter || isValidBasedOnInclude;

								if (isValidIncluded)
								{
									isValidUser = true;
								}
							}
						}

						if (isValidUser)
						{
							IQPUser userInfo = MapUserInfo(user);

							if (withStatus)
							{
								// Each status lookup enumerates all children of the machine's
								// directory entry. If no entry matches, List.Find returns the
								// default tuple, so the status fields end up null or false.
								List<(string Username, long? RemainingSecondsToExpire, bool IsExpired, DateTime? PasswordExpirationDate, bool UserMustChangePassword, DateTime? LastPasswordSet)> accountStatus = GetUserStatus(new List<string> { user.Name.ToString() });
								var userStatus = accountStatus.Find(acc => acc.Username == userInfo.SamAccountName);
								userInfo.RemainingSecondsToExpire = userStatus.RemainingSecondsToExpire;
								userInfo.PasswordExpirationDate = userStatus.PasswordExpirationDate;
								userInfo.IsExpired = userStatus.IsExpired;
								userInfo.UserMustChangePassword = userStatus.UserMustChangePassword;
								userInfo.LastPasswordSet = userStatus.LastPasswordSet;
							}

							users.Add(userInfo);
						}
						// Each principal returned by the searcher is disposed once it has been
						// checked, whether or not it was kept.
						user.Dispose();
					}
				}

			}

			return users;
		}


		/// <summary>
		/// Names that resolve to no group are skipped. Members that are not UserPrincipal, such as
		/// nested groups, are not expanded. A user in several listed groups is added once per
		/// group.
		/// </summary>
		public IEnumerable<IQPUser> GetAllUsersFromSecurityGroups(IEnumerable<string> securityGroups, IEnumerable<string> excludedIds, bool withStatus)
		{
			List<IQPUser> users = new List<IQPUser>();
			using (var context = new PrincipalContext(ContextType.Machine))
			{
				foreach (string groupName in securityGroups)
				{
					GroupPrincipal group = GroupPrincipal.FindByIdentity(context, groupName);
					if (group is null)
					{
						continue;
					}
					foreach (Principal member in group.GetMembers())
					{
						bool isValidBasedOnExcludes = !Array.Exists(EXCLUDED_USERS, element => element == member.Name);
						bool isNotExcluded = excludedIds == null || !excludedIds.Contains(member.Sid.ToString());
						if (member is UserPrincipal user && isValidBasedOnExcludes && isNotExcluded)
						{
							IQPUser userInfo = MapUserInfo(user);

							if (withStatus)
							{
								List<(string Username, long? RemainingSecondsToExpire, bool IsExpired, DateTime? PasswordExpirationDate, bool UserMustChangePassword, DateTime? LastPasswordSet)> accountStatus = GetUserStatus(new List<string> { user.Name.ToString() });
								var userStatus = accountStatus.Find(acc => acc.Username == userInfo.SamAccountName);
								userInfo.RemainingSecondsToExpire = userStatus.RemainingSecondsToExpire;
								userInfo.PasswordExpirationDate = userStatus.PasswordExpirationDate;
								userInfo.IsExpired = userStatus.IsExpired;
								userInfo.UserMustChangePassword = userStatus.UserMustChangePassword;
								userInfo.LastPasswordSet = userStatus.LastPasswordSet;
							}

							users.Add(userInfo);

						}
						member.Dispose();
					}
					group.Dispose();
				}

			}

			return users;
		}

		public string GetUserSession()
		{
			var usrName = "";
			try
			{
				using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
				{
					// WMI usually returns "DOMAIN\name". A null UserName becomes "".
					usrName = (string)searcher.Get().Cast<ManagementBaseObject>().First()["UserName"] ?? "";
				}
			}
			catch (Exception ex)
			{
				string message = String.Format("Error while calling Windows Management Instrumentation. {0}", ex.Message);
				_eventLogger?.Log(message, System.Diagnostics.EventLogEntryType.Error, (int)LoggerCodes.WMIError);
			}

			// Keeps the text after the last backslash, so "PC01\bob" gives "bob". On a WMI error
			// the result is "".
			return usrName.Split('\\').Last();
		}

		/// <summary>
		/// Reads each named user from the WinNT provider and returns its name with password status.
		/// Users not found under the machine entry produce no tuple.
		/// </summary>
		private List<(string Username, long? RemainingSecondsToExpire, bool IsExpired, DateTime? PasswordExpirationDate, bool UserMustChangePassword, DateTime? LastPasswordSet)> GetUserStatus(IEnumerable<string> usernames)
		{
			var path = "WinNT://" + Environment.MachineName + ",computer";
			var userStatus = new List<(string Username, long? RemainingSecondsToExpire, bool IsExpired, DateTime? PasswordExpirationDate, bool UserMustChangePassword, DateTime? LastPasswordSet)>();			
			using (var machineEntry = new DirectoryEntry(path))
			{
				_ = machineEntry.Children;
				userStatus = machineEntry.Children.Cast<DirectoryEntry>().Where(childEntry => childEntry.SchemaClassName == "User" && usernames.Contains(childEntry.Name))
				.Select(userEntry => {
					bool isMustSetPassword = GetUserMustChangePassword(userEntry);
					DateTime? passwordExpirationDate = GetPasswordExpirationDate(userEntry);
					DateTime? LastPasswordSet = GetLastPasswordSet(userEntry);
					// The expiration date comes back in UTC and is turned back into local time,
					// because GetRemainingSecondsToExpire subtracts DateTime.Now.
					long? remainingSeconds = GetRemainingSecondsToExpire(passwordExpirationDate == null ? (DateTime?)null : passwordExpirationDate.Value.ToLocalTime());
					return (userEntry.Name, remainingSeconds, Convert.ToBoolean(userEntry.Properties["PasswordExpired"].Value), passwordExpirationDate, isMustSetPassword, LastPasswordSet);
				}).ToList();
			}

			return userStatus;
		}
		
		/// <summary>
		/// countOnly selects only SID. A filter adds a LIKE match on Name or FullName. For example,
		/// filter "o'n" gives "... AND (Name like '%o\'n%' OR FullName like '%o\'n%' )".
		/// </summary>
		public string GetQueryString(IEnumerable<string> excludedIds = null, string filterText = "", IEnumerable<string> includedIds = null, bool countOnly = false)
		{
			string columns = countOnly ? "SID" : "SID, Name, FullName, Disabled, Lockout, PasswordChangeable, PasswordExpires";
			string queryString = "SELECT " + columns + " FROM Win32_UserAccount Where LocalAccount = 1 " + getExcludedWhereClause(excludedIds) + " " + getIncludedWhereClause(includedIds);

			if (!string.IsNullOrEmpty(filterText))
			{
				string escapedFilter = EscapeWqlValue(filterText);
				queryString += $" AND (Name like '%{escapedFilter}%' OR FullName like '%{escapedFilter}%' )";
			}
			return queryString;
		}

		private static string EscapeWqlValue(string value)
		{
			if (value == null)
			{
				return value;
			}
			// Backslashes are doubled before quotes are prefixed. If the order were reversed, the
			// backslash added before each quote would itself be doubled.
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		private string getExcludedWhereClause(IEnumerable<string> excludedIds)
		{
			string whereClause = "";
			for (int i = 0; i < EXCLUDED_USERS.Length; i++)
			{
				// These constant names are added unescaped. Each one adds a clause like " AND Name
				// <> 'Guest'".
				whereClause += " AND Name <> '" + EXCLUDED_USERS[i] + "'";

			}
			if (excludedIds != null)
			{
				foreach (var id in excludedIds)
				{
					whereClause += " AND SID <> '" + EscapeWqlValue(id) + "'";
				}
			}
			return whereClause;
		}

		private string getIncludedWhereClause(IEnumerable<string> includedIds)
		{
			// For {"A","B"} this produces " AND ( SID = 'A' OR  SID = 'B' )". A null or empty list
			// adds nothing, so no SID restriction applies.
			if (includedIds != null && includedIds.Count() > 0)
			{
				string whereClause = " AND (";
				var idCount = 0;
				foreach (var id in includedIds)
				{
					if (idCount != 0)
					{
						whereClause += " OR ";
					}
					whereClause += " SID = '" + EscapeWqlValue(id) + "'";
					idCount++;
				}
				whereClause += " )";
				return whereClause;
			}
			return "";
		}

		private static DateTime? GetPasswordExpirationDate(DirectoryEntry userEntry)
		{
			try
			{
				// Any exception, including a value that is not a DateTime, makes the method return
				// null.
				DateTime expirationDate = (DateTime)userEntry.InvokeGet("PasswordExpirationDate");
				return expirationDate.ToUniversalTime();
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static DateTime? GetLastPasswordSet(DirectoryEntry userEntry)
		{
			try
			{
				// The age is given in seconds. For example, 86400 yields UtcNow minus one day, and
				// an age of 0 yields null.
				long passwordAgeInSeconds = Convert.ToInt64(userEntry.Properties["PasswordAge"].Value);
				if (passwordAgeInSeconds == 0)
				{
					return null;
				}
				return DateTime.UtcNow.Subtract(new TimeSpan(0, 0, ((int)passwordAgeInSeconds)));
			}
			catch (Exception)
			{
				return null;
			}
		}

		private IQPUser MapUserInfo(ManagementObject user)
		{
			// WMI reports PasswordExpires, so the flag is inverted for PasswordNeverExpires.
			bool passwordNeverExpires = !Convert.ToBoolean(user["PasswordExpires"]);
			return new LocalUserInfo
			{
				Id = user["SID"].ToString(),
				SID = user["SID"].ToString(),
				SamAccountName = user["Name"].ToString(),
				DisplayName = user["FullName"].ToString(),
				Enabled = !Convert.ToBoolean(user["Disabled"]),
				IsLocked = Convert.ToBoolean(user["Lockout"]),
				UserCannotChangePassword = !Convert.ToBoolean(user["PasswordChangeable"]),
				PasswordNeverExpires = passwordNeverExpires
			};
		}

		private IQPUser MapUserInfo(UserPrincipal user)
		{
			return new LocalUserInfo
			{
				Id = user.Sid.ToString(),
				SID = user.Sid.ToString(),
				SamAccountName = user.Name,
				DisplayName = user.DisplayName,
				Enabled = user.Enabled ?? false,
				IsLocked = user.IsAccountLockedOut(),
				UserCannotChangePassword = user.IsAccountLockedOut() || user.UserCannotChangePassword,
				PasswordNeverExpires = user.PasswordNeverExpires
			};
		}



		private static long? GetRemainingSecondsToExpire(DateTime? expirationDate)
		{
			if (!expirationDate.HasValue)
			{
				return null;
			}

			TimeSpan remainingTime = expirationDate.Value - DateTime.Now;
			// Integer division truncates toward zero. For example, 90.7 seconds left gives 90, and
			// an expiry 1.5 seconds in the past gives -1.
			return remainingTime.Ticks / TimeSpan.TicksPerSecond;
		}

		private static bool GetUserMustChangePassword(DirectoryEntry userEntry)
		{
			try
			{
				long passwordAgeInSeconds = Convert.ToInt64(userEntry.Properties["PasswordAge"].Value);
				bool passwordExpired = Convert.ToBoolean(userEntry.Properties["PasswordExpired"].Value);
				// A PasswordAge of 0 or a set PasswordExpired flag both mean a change is required.
				// If either property cannot be read, the result is false.
				return passwordAgeInSeconds == 0 || passwordExpired;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public class GroupUser
		{
			public string Name { get; set; }

			public string Domain { get; set; }

			public GroupUser(string name, string domainName)
			{
				Name = name;
				Domain = domainName;
			}
		}
	}
}
