// Stand-in for the REAL ICE command-line programmer: the programmer and the board it programs are
// not here. It takes the options as Prodiction passes them (-P part, -F Intel HEX file, -N start,end
// address range, the others are taken and left), counts the data bytes of the file that fall in the
// range and reports them as programmed, a line at a time. A missing file or a bad record goes to
// the error stream, with exit code 1.
using System;
using System.Globalization;
using System.IO;

namespace RealICECMD
{
    static class Program
    {
        static int Main(string[] args)
        {
            string part = null;
            string hexFile = null;
            uint start = 0;
            uint end = uint.MaxValue;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-P"))
                    part = arg.Substring(2);
                else if (arg.StartsWith("-F"))
                    hexFile = arg.Substring(2);
                else if (arg.StartsWith("-N"))
                {
                    string[] range = arg.Substring(2).Split(',');
                    start = Convert.ToUInt32(range[0], 16);
                    end = Convert.ToUInt32(range[1], 16);
                }
            }

            Console.WriteLine("Part: " + part);
            try
            {
                int count = CountBytesInRange(hexFile, start, end);
                Console.WriteLine(count + " data bytes of " + hexFile + " in " + start.ToString("X8") + "-" + end.ToString("X8"));
                Console.WriteLine("Programmed " + count + " bytes");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Reads data (00), end of file (01) and extended linear address (04) records; other
        /// record types are passed over.
        /// </summary>
        static int CountBytesInRange(string hexFile, uint start, uint end)
        {
            uint upper = 0;
            int count = 0;
            string[] lines = File.ReadAllLines(hexFile);
            for (int n = 0; n < lines.Length; n++)
            {
                byte[] record = ParseRecord(lines[n].Trim(), n + 1);
                uint address = upper + (uint)(record[1] << 8 | record[2]);
                if (record[3] == 0)
                {
                    for (uint i = 0; i < record[0]; i++)
                        if (address + i >= start && address + i <= end)
                            count++;
                }
                else if (record[3] == 1)
                    break;
                else if (record[3] == 4)
                {
                    if (record[0] != 2)
                        throw new FormatException("Bad record at line " + (n + 1));
                    upper = (uint)(record[4] << 24 | record[5] << 16);
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the bytes of ":LLAAAATT...CC": length, address, type, data and checksum.
        /// </summary>
        static byte[] ParseRecord(string line, int lineNumber)
        {
            if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
                throw new FormatException("Bad record at line " + lineNumber);
            byte[] record = new byte[(line.Length - 1) / 2];
            byte sum = 0;
            for (int i = 0; i < record.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out record[i]))
                    throw new FormatException("Bad record at line " + lineNumber);
                sum += record[i];
            }
            if (sum != 0 || record.Length != record[0] + 5)
                throw new FormatException("Bad record at line " + lineNumber);
            return record;
        }
    }
}
