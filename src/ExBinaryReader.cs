using System;
using System.IO;
using System.Text;

namespace AVRCH341A
{
    /// <summary>
    /// Reader counterpart of ExBinaryWriter; both sides must use the same ushort-prefixed ASCII
    /// string format.
    /// </summary>
    public class ExBinaryReader : BinaryReader
    {
        /// <summary>
        /// Read an ASCII string with an Unsigned(ushort) length-prefix.
        /// </summary>
        /// <returns></returns>
        public override string ReadString()
        {
            // Reads the ushort prefix written by ExBinaryWriter.Write(string), so strings longer
            // than 65535 characters cannot round-trip.
            var length = ReadUInt16();
            return Encoding.ASCII.GetString(ReadBytes(length), 0, length);
        }

        public ExBinaryReader(Stream stream) : base(stream)
        {
        }
    }
}
