using System.IO;
using System.Text;

namespace AVRCH341A
{
    public class ExBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// Write the specified value at the end of the stream with an Unsigned(ushort) length-prefix.
        /// The string is written as ASCII bytes after the length-prefix.
        /// </summary>
        /// <param name="str"></param>
        public override void Write(string str)
        {
            // The prefix is the character count, which equals the byte count only for ASCII;
            // non-ASCII characters become '?' and keep one byte each.
            Write((ushort)str.Length);
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            Write(bytes);
        }

        public ExBinaryWriter(Stream stream) : base(stream)
        {
        }
    }
}
