using System;
using Core.CommandsAPI.Enums;
using Core.Extensions;
using System.Threading;
using System.Data.SqlTypes;

namespace Core.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string GetText(this Enum value)
        {
            // Get the type
            Type type = value.GetType();

            // Build the base enum text
            string typeName = type.Name;
            string valueName = value.ToString();
            // Resource keys follow TypeName_ValueName, for example a value Open of an enum Status
            // gives "Status_Open".
            string baseText = string.Format("{0}_{1}", typeName, valueName);

            // Get the related attribute
            var attributes = (EnumTextProviderAttribute[])type.GetCustomAttributes(typeof(EnumTextProviderAttribute), false);

            // Fall back to the base text if the related attribute wasn't found
            if (attributes == null || attributes.Length == 0)
            {
                return baseText;
            }

            // Otherwise fetch the text from it
            return attributes[0].GetText(baseText);
        }

        public static Commands ParseCommand(this string text)
        {
            try
            {
                // Matching ignores case, so "start" and "START" give the same value; numeric
                // strings also parse.
                return (Commands)Enum.Parse(typeof(Commands), text, true);
            }
            catch
            {
                // Any failure, including null or unknown text, yields the value 0 rather than
                // throwing.
                return Commands.None;
            }
        }

        public static string ToCamelCase(this string text)
        {
            //if we don't have text pass back an empty string
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            //split the words up
            var words = text.Split(' ');

            //loop through them building up our string
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i];

                //skip empty entries left by repeated spaces
                if (word.Length == 0)
                {
                    // Splitting on single spaces leaves empty entries between repeated spaces;
                    // skipping them keeps the output from gaining stray characters.
                    continue;
                }

                //lowercase the first letter of the first word, uppercase it in the others
                var first = sb.Length == 0 ? word.Substring(0, 1).ToLower() : word.Substring(0, 1).ToUpper();

                //get the remainder of the word from the next location
                var remainder = word.Substring(1, word.Length - 1);

                //add them to our new version
                sb.Append(first);
                // Words are joined with no separator, so "Order Total" becomes "orderTotal"; only
                // each first letter changes.
                sb.Append(remainder);
            }

            return sb.ToString();
        }

        public static string ToPascalCase(this string text)
        {
            // Title casing depends on the current thread culture and leaves all-uppercase words
            // unchanged; the spaces between the words are then dropped.
            return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(text).Replace(" ", "");
        }

        /// <summary>
        /// Returns null when the date is before the earliest
        /// value SQL datetime supports (1753)
        /// </summary>
        public static DateTime? FixSqlDateTime(this DateTime? datetime)
        {
            if (datetime == null)
            {
                return null;
            }
            var date = (DateTime)datetime;

            var minTime = SqlDateTime.MinValue.Value;
            // The comparison ignores Kind, so only the tick value matters.
            if (date.CompareTo(minTime) < 0)
            {
                return null;
            }
            return datetime;
        }
    }
}
