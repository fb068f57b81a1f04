/*
 * Marks a type with a resource source and looks up text by key, wrapping the key in double
 * brackets when no text is found.
 */
using System;
using System.Resources;

namespace Core.Extensions
{
    public class EnumTextProviderAttribute : Attribute
    {
        private readonly ResourceManager resource;

        public EnumTextProviderAttribute(Type resourceType)
        {
            this.resource = new ResourceManager(resourceType);
        }

        public string GetText(string key)
        {
            string text = this.resource.GetString(key);

            if (text.IsNullOrEmpty())
            {
                // A missing or empty entry for the key Color_Red gives [[Color_Red]].
                return string.Format("[[{0}]]", key);
            }

            return text;
        }
    }
}
