/*
 * Extension helpers read the first value of a named attribute from a directory SearchResult as
 * text, as the raw object, or as a Guid. They return null, or a default-constructed Guid, when the
 * attribute has no values.
 */
using System;
using System.DirectoryServices;

namespace Core.ADService
{
	public static class ADExtensionMethods
	{
		public static string GetPropertyValue(this SearchResult sr, string propertyName)
		{
			string returnString = null;

			if (sr.Properties[propertyName].Count > 0) {
				returnString = sr.Properties[propertyName][0].ToString();
			}

			return returnString;
		}

		public static object GetPropertyValueWithoutParse(this SearchResult sr, string propertyName)
		{
			if (sr.Properties[propertyName].Count > 0) {
				return sr.Properties[propertyName][0];
			}

			return null;
		}

		public static Guid GetGuid(this SearchResult sr)
		{
			Guid objectId = new Guid();
			string propertyName = "objectguid";

			if (sr.Properties[propertyName].Count > 0) {
				// The objectguid value is held as raw bytes, so the first value is cast to byte[]
				// and wrapped in a Guid.
				objectId = new Guid((byte[])sr.Properties[propertyName][0]);
			}

			return objectId;
		}

		public static bool IsNullOrEmpty(this string value)
		{
			return string.IsNullOrEmpty(value);
		}
	}
}
