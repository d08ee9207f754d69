/*
 * Rebuilds a config ZPackage without the entries for one file. It reads a leading byte, a count
 * and four strings per entry. An entry is dropped when its first string, with backslashes made
 * slashes and outer slashes trimmed, matches the file name ignoring case. The remaining entries
 * are written back in order with the same byte and a new count.
 */
using System;
using System.Collections.Generic;

namespace RenneNex
{
    internal static class ServerConfigPacketFilter
    {
        internal static ZPackage RemoveModEntries(ZPackage package, string fileName)
        {
            // Reading from a copy leaves the caller's package position untouched.
            var source = new ZPackage(package.GetArray());
            byte magic = source.ReadByte();
            int count = source.ReadInt();
            // Counts outside 0 to 65536 and leftover bytes both raise InvalidDataException.
            if (count < 0 || count > 65536)
                throw new System.IO.InvalidDataException("Invalid entry count.");
            var retained = new List<string[]>();
            for (int i = 0; i < count; i++)
            {
                string[] entry = new string[4];
                for (int part = 0; part < entry.Length; part++)
                    entry[part] = source.ReadString();
                if (!string.Equals(entry[0].Replace('\\', '/').Trim('/'), fileName, StringComparison.OrdinalIgnoreCase))
                    retained.Add(entry);
            }
            if (source.GetPos() != source.Size())
                throw new System.IO.InvalidDataException("Trailing config data.");

            var output = new ZPackage();
            output.Write(magic);
            output.Write(retained.Count);
            foreach (string[] entry in retained)
                foreach (string part in entry)
                    output.Write(part);
            // Rewound so the consumer reads from the start.
            output.SetPos(0);
            return output;
        }
    }
}
