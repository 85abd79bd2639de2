/*
 * Maps each record-type byte 0x00–0x05 to a name; UNKNOWN is 0xFF.
 */
using System;

namespace AVRCH341A
{
    /// <summary>
    /// 数据记录类型均为字节(Byte)
    /// </summary>
    public enum RecordType
    {
        DATA = 0x00,
        EOF = 0x01,
        EXT_SEG = 0x02,
        START_SEG = 0x03,
        EXT_LIN = 0x04,
        START_LIN = 0x05,
        UNKNOWN = 0xFF
    };
}
