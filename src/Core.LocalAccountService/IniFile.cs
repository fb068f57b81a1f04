/*
 * Parses an INI text file into IniSection dictionaries keyed by section name. Blank lines and ';'
 * lines are skipped. A line starting with '[' opens a new section, and other lines containing '='
 * become key/value pairs in the current section. Lines before any header go into the section whose
 * name is the empty string.
 */
using System.Collections.Generic;
using System.IO;

namespace Core.LocalAccountService
{
    internal class IniFile
    {
        public static IniFile Load(string filename)
        {
            IniFile result = new IniFile();
            result.Sections = new Dictionary<string, IniSection>();
            IniSection section = new IniSection(string.Empty);
            result.Sections.Add(section.Name, section);
            foreach (string line in File.ReadAllLines(filename))
            {
                string textline = line.Trim();
                if (textline.Length == 0)
                {
                    continue;
                }

                switch (textline[0])
                {
                    case ';':
                        continue;

                    case '[':
                        // The first and last characters are dropped, so "[System Access]" gives
                        // "System Access"; Add throws ArgumentException if that name already
                        // exists.
                        section = new IniSection(textline.Substring(1, textline.Length - 2));
                        result.Sections.Add(section.Name, section);
                        continue;

                    default:
                        // Only the first '=' separates key and value, so "a=b=c" stores "b=c".
                        var parts = textline.Split(new[] { '=' }, 2);
                        // Lines without '=' are ignored.
                        if (parts.Length > 1)
                        {
                            section.Add(parts[0].Trim(), parts[1].Trim());
                        }

                        break;
                }
            }
            return result;
        }

        public IDictionary<string, IniSection> Sections { get; private set; }
    }
}
