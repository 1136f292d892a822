// Stand-in for the BIOS: the raw SMBIOS tables it publishes, and the token memory that its BFn method reads and writes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Wmi
{
    internal static class SmBios
    {
        private static Dictionary<uint, uint> tokenMemory = new Dictionary<uint, uint>();

        // The file that SMBIOS_TABLES names, else the machine's own raw tables as Linux shows them.
        public static byte[] Tables()
        {
            return File.ReadAllBytes(Environment.GetEnvironmentVariable("SMBIOS_TABLES") ?? "/sys/firmware/dmi/tables/DMI");
        }

        // DoBFn: the buffer begins with a command buffer (cbClass, cbSelect, cbARG1-4, cbRES1-4, little-endian).
        // cbClass 1 writes the value cbARG2 at the location cbARG1; cbClass 0 reads whether the token cbARG1 is set.
        public static byte[] DoBFn(byte[] buffer)
        {
            byte[] result = (byte[])buffer.Clone();
            ushort cbClass = BitConverter.ToUInt16(buffer, 0);
            uint arg1 = BitConverter.ToUInt32(buffer, 4);
            uint res2;
            if (cbClass == 1)
            {
                res2 = tokenMemory[arg1] = BitConverter.ToUInt32(buffer, 8);
            }
            else
            {
                ushort[] token = FindToken(Tables(), arg1);
                res2 = token != null && Read(token[0]) == token[1] ? 1u : 0u;
            }
            BitConverter.GetBytes(0u).CopyTo(result, 20);
            BitConverter.GetBytes(res2).CopyTo(result, 24);
            return result;
        }

        private static uint Read(uint location)
        {
            uint value;
            return tokenMemory.TryGetValue(location, out value) ? value : 0;
        }

        // Walks the SMBIOS structures; in each DA structure (type 0xDA), 6-byte tokens (id, location, value)
        // follow its 11-byte header up to the structure's length. Answers the token's {location, value}, or null.
        private static ushort[] FindToken(byte[] tables, uint tokenId)
        {
            int i = 0;
            while (i + 4 <= tables.Length && tables[i] != 127)
            {
                int length = tables[i + 1];
                if (tables[i] == 0xDA)
                {
                    for (int t = i + 11; t + 6 <= i + length; t += 6)
                    {
                        if (BitConverter.ToUInt16(tables, t) == tokenId)
                            return new[] { BitConverter.ToUInt16(tables, t + 2), BitConverter.ToUInt16(tables, t + 4) };
                    }
                }
                i += length;
                while (i + 1 < tables.Length && (tables[i] != 0 || tables[i + 1] != 0))
                    i++;
                i += 2;
            }
            return null;
        }
    }
}
