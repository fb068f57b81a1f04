/*
 * Turns raw directory attribute values (tick strings, userAccountControl flags, distinguished
 * names, security descriptors, memberof lists) into account facts such as locked, enabled,
 * password expiry and organizational-unit path. Tick strings go through ParseStringToLong and then
 * GetDateTimeFixedYear or GetDateFromTicks, which shift them by YEAR_OFFSET, while the DateTime
 * overloads skip that shift. Lock and expiry checks combine those dates with the lockout duration
 * and maximum password age from a CurrentDomainPolicy. The ADsSecurityUtility created in the
 * constructor is reused for every descriptor conversion. Callers may pass a dictionary so that
 * cannot-change-password results are shared across calls.
 */
using Core.DomainService.Models;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Core.ADService;
using ActiveDs;
using System.DirectoryServices.Protocols;

namespace Core.ADService.Utils
{
	public class ADUserUtils
	{
		/// <summary>
		/// Stored tick counts are read as DateTime ticks from year 1 and then moved forward this
		/// many years, so 0 ticks would become 1601-01-01.
		/// </summary>
		private const int YEAR_OFFSET = 1600;
		/// <summary>
		/// Formatting and then parsing with this pattern drops fractions of a second.
		/// </summary>
		private const string DATE_FORMAT = "yyyyMMddHHmmss'.0Z'";
		public const int DISABLED_BIT = 2;
		private const int PASSWORD_CANT_CHANGE_BIT = 64;
		private const int DONT_EXPIRE_PASSWORD_BIT = 65536;
		private ADsSecurityUtility secUtility;

		public ADUserUtils()
		{
			this.secUtility = new ADsSecurityUtility();
		}

		public bool GetIsLocked(string lockoutime, CurrentDomainPolicy currentDomain)
		{
			// A string "0" parses to 0, which GetDateTimeFixedYear turns into null, so the account
			// reads as not locked.
			long? lockoutTimeInTicks = this.ParseStringToLong(lockoutime);
			DateTime? lockoutTime = this.GetDateTimeFixedYear(lockoutTimeInTicks);

			return this.GetIsLockedAccount(lockoutTime, currentDomain);
		}

		public bool GetIsLocked(DateTime? lockoutime, CurrentDomainPolicy currentDomain)
		{
			if (lockoutime == null) {
				return false;
			}

			return this.GetIsLockedAccount(lockoutime, currentDomain);
		}

		public int? GetAccountControl(string userAccountControl)
		{
			return this.ParseStringToInt(userAccountControl);
		}

		public bool GetIsEnabled(int? accountControl)
		{
			// This uses nullable arithmetic: a null accountControl gives null, which is not equal
			// to DISABLED_BIT, so null counts as enabled. A value of 514 gives 514 & 2 = 2, so it
			// is disabled.
			return (accountControl & DISABLED_BIT) != DISABLED_BIT;
		}

		public DateTime? GetLastPasswordSet(string lastPasswordSet)
		{
			long? lastPasswordSetInTicks = this.ParseStringToLong(lastPasswordSet);

			return this.GetDateTimeFixedYear(lastPasswordSetInTicks);
		}

		public bool GetPasswordNeverExpires(int? userAccountControl)
		{
			return (userAccountControl & DONT_EXPIRE_PASSWORD_BIT) == DONT_EXPIRE_PASSWORD_BIT;
		}

		public bool GetUserCannotChangePassword(int? userAccountControl)
		{
			return (userAccountControl & PASSWORD_CANT_CHANGE_BIT) == PASSWORD_CANT_CHANGE_BIT;
		}

		public bool GetUserMustChangePassword(string lastPasswordSet, int? userAccountControl)
		{
			long? lastPasswordSetInTicks = this.ParseStringToLong(lastPasswordSet);
			bool passwordNeverExpires = (userAccountControl & DONT_EXPIRE_PASSWORD_BIT) == DONT_EXPIRE_PASSWORD_BIT;

			// A stored "0" with the never-expires bit clear means the user must change the
			// password. A null string parses to null, which never equals 0, so it gives false.
			return lastPasswordSetInTicks == 0 && !passwordNeverExpires;
		}

		public bool GetUserMustChangePassword(UserPrincipal userPrincipal)
		{
			bool passwordNeverExpires = userPrincipal.PasswordNeverExpires;

			return userPrincipal.LastPasswordSet == null && !passwordNeverExpires;
		}

		public DateTime? GetPasswordExpirationDate(
			string lastPasswordSet,
			CurrentDomainPolicy domain)
		{
			long? lastPasswordSetInTicks = this.ParseStringToLong(lastPasswordSet);
			TimeSpan domainMaxPasswordAge = domain.MaxPasswordAge;
			DateTime lastPasswordSetTime;

			// A maximum age larger than any DateTime tick count yields no expiration date.
			if (DateTime.MaxValue.Ticks < domainMaxPasswordAge.Ticks) {
				return null;
			}

			if (lastPasswordSetInTicks == null) {
				return null;
			}

			lastPasswordSetTime = new DateTime((long)lastPasswordSetInTicks, DateTimeKind.Utc).ToUniversalTime();

			// Zero ticks give DateTime.MinValue, which is treated as never set.
			if (lastPasswordSetTime == DateTime.MinValue) {
				return null;
			}

			return lastPasswordSetTime.AddYears(YEAR_OFFSET).Add(domainMaxPasswordAge);
		}

		public DateTime? GetPasswordExpirationDate(
			DateTime? lastPasswordSet,
			CurrentDomainPolicy domain)
		{
			if (lastPasswordSet == null) {
				return null;
			}

			TimeSpan domainMaxPasswordAge = domain.MaxPasswordAge;

			if (DateTime.MaxValue.Ticks < domainMaxPasswordAge.Ticks) {
				return null;
			}

			DateTime lastPasswordSetTime = ((DateTime)lastPasswordSet).ToUniversalTime();

			if (lastPasswordSetTime == DateTime.MinValue) {
				return null;
			}

			// The date is already a calendar date, so no year offset is added.
			return lastPasswordSetTime.Add(domainMaxPasswordAge);
		}

		public long? GetRemainingSecondsToExpire(DateTime? passwordExpirationDate)
		{
			DateTime? expirationDate = passwordExpirationDate == null ? (DateTime?)null : ((DateTime)(passwordExpirationDate)).ToLocalTime();

			if (expirationDate == null) {
				return null;
			}

			// Both sides are local time, and integer division truncates toward zero. So 90.7
			// seconds left gives 90, and past dates give negative counts.
			TimeSpan remainingTime = (DateTime)expirationDate - DateTime.Now;

			return remainingTime.Ticks / TimeSpan.TicksPerSecond;
		}


		public DateTime? GetAccountExpires(string accountExpires)
		{
			long? accountExpiresInTicks = this.ParseStringToLong(accountExpires);

			// Only values strictly between the MinValue and MaxValue tick counts yield a date; 0,
			// or anything at or above MaxValue ticks, gives null.
			return this.GetDateFromTicks(accountExpiresInTicks);
		}

		public bool GetIsPasswordExpired(bool passwordNeverExpires, DateTime? passwordExpirationDate)
		{
			if (passwordNeverExpires) {
				return false;
			}

			DateTime? currentDate = DateTime.Now.ToUniversalTime();

			// This is a lifted comparison, so a null expiration date makes it false.
			return passwordExpirationDate <= currentDate;
		}

		public string GetParsedOrganizationalUnit(string distinguishedName)
		{
			try {
				if (distinguishedName.IsNullOrEmpty()) {
					return null;
				}

				// Lazily captures the run from the first OU= up to the first ",DC=", or a CN=Users
				// container directly before it.
				string regex = @"(OU=.+?(?=,DC=))+|(CN=Users+?(?=,DC=))+";

				Match match = Regex.Match(distinguishedName, regex);

				if (!match.Success || match.Length == 0) {
					return null;
				}

				// For "CN=u1,OU=Sales,OU=East,DC=corp,DC=local" the match is "OU=Sales,OU=East",
				// which splits into "Sales," and "East". The reverse loop then builds
				// "East/Sales/", and a user under CN=Users gives "Users/".
				string[] ouTokens = match.Value.Split(new[] { "OU=", "CN=" }, StringSplitOptions.RemoveEmptyEntries);

				if (ouTokens.Length == 0) {
					// Caso algo de errado ocorra na separação das OUs de forma la/etc/alegre nosso concatenador fara besteira 
					// por isso interrompo a execulção do bloco e caio no catch dando return null
					throw new Exception();
				}

				StringBuilder stringBuilder = new StringBuilder();

				for (int i = ouTokens.Length - 1; i >= 0; i--) {
					stringBuilder.Append(ouTokens[i].TrimEnd(',') + "/");
				}

				// Unescape turns backslash escape sequences in the names into their characters.
				// Any exception in this method yields null.
				return Regex.Unescape(stringBuilder.ToString());
			}
			catch (Exception) {
				return null;
			}
		}

		public bool GetCannotChangePassword(
			object ntSecurityDescriptor, 
			Dictionary<string, bool> cache = null)
		{
			if(ntSecurityDescriptor == null) {
				return false;
			}

			string cacheKey = null;

			if (cache != null) {
				// The Base64 text of the descriptor bytes is the key, so byte-identical
				// descriptors are evaluated once per cache; without a cache every call
				// recalculates.
				cacheKey = Convert.ToBase64String((byte[])ntSecurityDescriptor);

				bool hasCachedValue = cache.TryGetValue(cacheKey, out bool cachedValue);

				if (hasCachedValue) {
					return cachedValue;
				}
			}

			bool cannotChangePassword = this.CalculateCannotChangePassword(ntSecurityDescriptor);

			if (cache != null) {
				cache[cacheKey] = cannotChangePassword;
			}

			return cannotChangePassword;
		}

		private bool CalculateCannotChangePassword(object ntSecurityDescriptor)
		{
			try {
				bool userHasNegativeAce = false;
				bool selfHasNegativeAce = false;
				// Converts the raw descriptor bytes into an IADsSecurityDescriptor so its DACL can
				// be walked as ACE objects.
				IADsSecurityDescriptor securityDescriptor = 
					(IADsSecurityDescriptor)this.secUtility.ConvertSecurityDescriptor(
						(byte[])ntSecurityDescriptor, 
						(int)ADS_SD_FORMAT_ENUM.ADS_SD_FORMAT_RAW, 
						(int)ADS_SD_FORMAT_ENUM.ADS_SD_FORMAT_IID
					);

				foreach (IADsAccessControlEntry ace in (IADsAccessControlList)securityDescriptor.DiscretionaryAcl) {
					try {
						// Only the first ACE whose object type equals this GUID is examined, and
						// the break ends the walk after it whatever its trustee is.
						if (ace.ObjectType != null && ace.ObjectType.ToUpper() == "{AB721A53-1E2F-11D0-9819-00AA0040529B}") {
							// A deny-object ACE for Everyone or for NT AUTHORITY\SELF on that
							// entry marks the password as not changeable.
							if (ace.Trustee == "Everyone" && ace.AceType == (int)ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT) {
								userHasNegativeAce = true;
							}

							if (ace.Trustee == "NT AUTHORITY\\SELF" && ace.AceType == (int)ADS_ACETYPE_ENUM.ADS_ACETYPE_ACCESS_DENIED_OBJECT) {
								selfHasNegativeAce = true;
							}

							break;
						}
					}
					catch (Exception ex) {
						throw new Exception("Error getting user cannot change password property: " + ex.Message);
					}
				}

				if (userHasNegativeAce || selfHasNegativeAce) {
					return true;
				}

				return false;
			}
			catch (Exception) {
				// Any failure ends here and yields false, including the exception rethrown inside
				// the loop or a descriptor that is not a byte[].
				return false;
			}
		}

		public long? ParseStringToLong(string numberInString)
		{
			// long.Parse throws on non-numeric text; only null maps to null.
			return numberInString == null ? (long?)null : long.Parse(numberInString);
		}

		public int? ParseStringToInt(string numberInString)
		{
			return numberInString == null ? (int?)null : int.Parse(numberInString);
		}

		private DateTime? GetDateFromTicks(long? dateInTicks)
		{
			if (!dateInTicks.HasValue) {
				return null;
			}

			if (dateInTicks > DateTime.MinValue.Ticks && dateInTicks < DateTime.MaxValue.Ticks) {
				DateTime parsedDate = new DateTime(dateInTicks.Value);

				return parsedDate.AddYears(YEAR_OFFSET);
			}

			return null;
		}

		public DateTime? GetDateTimeFixedYear(long? dateInTicks)
		{
			if (dateInTicks == null) {
				return null;
			}

			// 0 ticks become DateTime.MinValue and give null. Any other value is shifted by
			// YEAR_OFFSET and round-tripped through DATE_FORMAT, so fractions of a second are
			// lost.
			DateTime parsedDate = new DateTime((long)dateInTicks, DateTimeKind.Utc).ToUniversalTime();

			if (parsedDate == DateTime.MinValue) {
				return null;
			}

			if (parsedDate > DateTime.MinValue) {
				parsedDate = parsedDate.AddYears(YEAR_OFFSET);
			}

			return DateTime.ParseExact(parsedDate.ToString(DATE_FORMAT), DATE_FORMAT, CultureInfo.CurrentCulture);
		}

		public IEnumerable<string> GetMemberOf(Dictionary<string, DirectoryAttribute> valueMap)
		{
			List<string> groupList = new List<string>();
			// The key must match "memberof" under the dictionary's own comparer. A missing
			// attribute returns an empty list rather than null.
			valueMap.TryGetValue("memberof", out DirectoryAttribute memberOfAttribute);

			if (memberOfAttribute == null) {
				return groupList;
			}

			for (int i = 0; i < memberOfAttribute.Count; i++) {
				string group = memberOfAttribute[i].ToString();
				groupList.Add(group);
			}

			return groupList;
		}

		private bool GetIsLockedAccount(DateTime? lockoutTime, CurrentDomainPolicy currentDomain)
		{
			if (lockoutTime != null) {
				TimeSpan lockoutDuration = currentDomain.LockoutDuration;

				// A duration equal to TimeSpan.MaxValue means locked with no end. Returning here
				// also avoids the overflow that Add would throw.
				if (lockoutDuration.Ticks == TimeSpan.MaxValue.Ticks) {
					return true;
				}

				// For example, an account locked at 10:00 UTC with a 30-minute duration is still
				// locked at 10:20 UTC and is unlocked from 10:30 UTC.
				return ((DateTime)lockoutTime).Add(lockoutDuration) > DateTime.Now.ToUniversalTime();
			}

			return false;
		}
	}
}
