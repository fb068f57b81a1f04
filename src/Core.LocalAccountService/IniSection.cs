/*
 * Holds one INI section's key/value pairs, with keys compared case-insensitively, plus the
 * section's name.
 */
namespace Core.LocalAccountService
{
    using System;
    using System.Collections.Generic;

    internal class IniSection : Dictionary<string, string>
    {
        public IniSection(string name)
            : base(StringComparer.OrdinalIgnoreCase)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
