using System;
using System.Collections.Generic;
using System.Text;

namespace AVRCH341A
{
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
            // At least four hex digits; wider addresses print in full.
            sb.Append(String.Format("0x{0:x4}", Address));
            sb.Append(" [");
            foreach (byte b in Data)
            {
                sb.Append(String.Format("{0:x2}", b));
                sb.Append(" ");
            }
            // Drops the trailing space after the last byte; the guard keeps empty Data as "[]".
            if (Data.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            sb.Append("]");
            return sb.ToString();
        }
    }
    public class IntelHexException : Exception
    {
        public IntelHexException(string message)
            : base(message)
        {

        }
    }
}
