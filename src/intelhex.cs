/*
 * Turns Intel HEX text into a flat byte image indexed by absolute address, and turns such an image
 * back into Intel HEX text. Read parses each non-blank line with ParseRecord and places DATA bytes
 * at the base address plus the record address. The base address is updated by extended segment or
 * linear address records, and reading stops at the first EOF record. Write cuts the image into
 * 16-byte DATA records, emits an EXT_LIN record before each 64 KiB block after the first, and ends
 * with EOF, building each line through WriteRecord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AVRCH341A
{
    /// <summary>
    /// One parsed line: the byte count, the 16-bit address field, the record type and the data
    /// bytes that follow the type.
    /// </summary>
    public class Record
    {
        public uint Length;
        public uint Address;
        public RecordType Type;
        public Byte[] Data;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Type);
            sb.Append(" @");
            sb.Append(String.Format("0x{0:x4}", Address));
            sb.Append(" [");
            foreach (byte b in Data)
            {
                sb.Append(String.Format("{0:x2}", b));
                sb.Append(" ");
            }
            // Drops the space after the last byte, so an empty record prints as "[]".
            if (Data.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            sb.Append("]");
            return sb.ToString();
        }
    }
    /// <summary>
    /// Reads and writes memory images as Intel HEX files.
    /// </summary>
    public static class IntelHex
    {
        /// <summary>
        /// Reads a file into a list that holds each byte at its address; gaps are 0xFF.
        /// </summary>
        public static List<byte> Read(string fileName)
        {
            List<byte> data = new List<byte>();
            // Added to every DATA address; it stays 0 until an extended address record sets it.
            uint baseAddress = 0;
            int lineNumber = 0;

            foreach (string line in File.ReadAllLines(fileName))
            {
                lineNumber++;
                if (line.Trim().Length == 0)
                    continue;
                Record record = ParseRecord(line.Trim(), lineNumber);
                switch (record.Type)
                {
                    case RecordType.DATA:
                        for (uint i = 0; i < record.Length; i++)
                        {
                            int address = (int)(baseAddress + record.Address + i);
                            // Pads with 0xFF up to the target address, so addresses that no record
                            // covers read as 0xFF and a later record may fill an earlier gap.
                            while (data.Count <= address)
                                data.Add(0xFF);
                            data[address] = record.Data[i];
                        }
                        break;
                    case RecordType.EOF:
                        // Lines after the EOF record are never parsed.
                        return data;
                    case RecordType.EXT_SEG:
                        // Segment base: the 16-bit value times 16, so data 12 34 gives 0x12340.
                        baseAddress = (uint)((record.Data[0] << 8) | record.Data[1]) << 4;
                        break;
                    case RecordType.EXT_LIN:
                        // Linear base: the 16-bit value is the upper half of the address, so data
                        // 00 01 gives 0x10000.
                        baseAddress = (uint)((record.Data[0] << 8) | record.Data[1]) << 16;
                        break;
                }
            }
            return data;
        }

        /// <summary>
        /// Parses one line ":LLAAAATT[DD...]CC"; a malformed line, a bad checksum or an unknown
        /// type throws IntelHexException.
        /// </summary>
        static Record ParseRecord(string line, int lineNumber)
        {
            // A record needs the colon plus at least five byte pairs (count, two address bytes,
            // type, checksum), which is 11 characters and always an odd length.
            if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
                throw new IntelHexException(String.Format("Line {0}: not an Intel HEX record", lineNumber));

            byte[] bytes = new byte[(line.Length - 1) / 2];
            byte checksum = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!Byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                    throw new IntelHexException(String.Format("Line {0}: not a hex number", lineNumber));
                // The byte sum wraps modulo 256; including the checksum byte, a valid line sums to
                // 0.
                checksum += bytes[i];
            }

            Record record = new Record();
            record.Length = bytes[0];
            record.Address = (uint)((bytes[1] << 8) | bytes[2]);
            record.Type = (RecordType)bytes[3];
            // The five framing bytes plus the declared count must equal the number of bytes on the
            // line.
            if (bytes.Length != record.Length + 5)
                throw new IntelHexException(String.Format("Line {0}: length does not match", lineNumber));
            if (checksum != 0)
                throw new IntelHexException(String.Format("Line {0}: bad checksum", lineNumber));
            // Types numbered above START_LIN are rejected.
            if (record.Type > RecordType.START_LIN)
                throw new IntelHexException(String.Format("Line {0}: unknown record type {1:X2}", lineNumber, bytes[3]));
            if ((record.Type == RecordType.EXT_SEG || record.Type == RecordType.EXT_LIN) && record.Length != 2)
                throw new IntelHexException(String.Format("Line {0}: address record needs 2 bytes", lineNumber));
            record.Data = new byte[record.Length];
            // Data starts after the count, address and type bytes, so it is taken from index 4.
            Array.Copy(bytes, 4, record.Data, 0, record.Length);
            return record;
        }

        /// <summary>
        /// Writes the bytes as DATA records of 16 bytes, an EXT_LIN record at each 64 KiB
        /// boundary, and an EOF record.
        /// </summary>
        public static void Write(string fileName, IList<byte> data)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                for (int address = 0; address < data.Count; address += 16)
                {
                    // The address always lands on each 64 KiB boundary because 65536 is a multiple
                    // of 16; at 0x10000 an EXT_LIN with 00 01 is written, and the following DATA
                    // records restart at address 0000.
                    if (address > 0 && (address & 0xFFFF) == 0)
                        WriteRecord(writer, 0, RecordType.EXT_LIN, new byte[] { (byte)(address >> 24), (byte)(address >> 16) });
                    // Only the last record can be shorter than 16 bytes; empty data produces just
                    // the EOF record.
                    byte[] line = new byte[Math.Min(16, data.Count - address)];
                    for (int i = 0; i < line.Length; i++)
                        line[i] = data[address + i];
                    WriteRecord(writer, (uint)(address & 0xFFFF), RecordType.DATA, line);
                }
                WriteRecord(writer, 0, RecordType.EOF, new byte[0]);
            }
        }

        static void WriteRecord(StreamWriter writer, uint address, RecordType type, byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            // Sums the count, the address high and low bytes and the type, wrapping to one byte.
            byte checksum = (byte)(data.Length + (address >> 8) + address + (byte)type);
            sb.Append(String.Format(":{0:X2}{1:X4}{2:X2}", data.Length, address, (byte)type));
            foreach (byte b in data)
            {
                sb.Append(String.Format("{0:X2}", b));
                checksum += b;
            }
            // Writes the two's complement of the sum; an EOF record sums to 0x01, which gives
            // ":00000001FF", and a sum of 0 gives 0x100, which the cast wraps back to 00.
            sb.Append(String.Format("{0:X2}", (byte)(0x100 - checksum)));
            writer.WriteLine(sb.ToString());
        }
    }

    /// <summary>
    /// Thrown by ParseRecord for malformed lines; the message names the line number.
    /// </summary>
    public class IntelHexException : Exception
    {
        public IntelHexException(string message)
            : base(message)
        {

        }
    }
}
