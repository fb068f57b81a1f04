/*
 * Attribute that returns an enum value's member name, upper-cased with the current culture when
 * AllCaps is set.
 */
using System;

namespace Core.SocketClient.Attributes
{
    public class EnumNameProviderAttribute : Attribute
    {
        public virtual bool AllCaps { get; set; } = false;

        public string GetName(Enum value)
        {
            return AllCaps ? value.ToString().ToUpper() : value.ToString();
        }
    }
}
