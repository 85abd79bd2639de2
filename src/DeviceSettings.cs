/*
 * Builds an AVRDevice either from an XML device file or from a binary .dev file, and writes
 * devices back to that binary form. XML loading walks the document depth-first and hands each node
 * to the device's Parse. It then fills DEFAULTS when nothing set it, and last turns the ISP flags
 * and masks into a small integer fuse/lock mode. The binary path pairs Save with Load through
 * ExBinaryWriter and ExBinaryReader, whose strings are a ushort length followed by ASCII bytes.
 * Streams come either from the file system or from resources embedded in the executing assembly.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Reflection;

namespace AVRCH341A
{
    public static class DeviceSettings
    {
        public static Stream GetResourceStream(string fResourceName)
        {
            // GetManifestResourceStream returns null, not an exception, when no resource has
            // exactly this manifest name; the caller owns the returned stream and must dispose it.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(fResourceName);
        }

        public static Stream GetStream(string szFileName)
        {
            // File.Open with only a mode opens for read and write with no sharing, so a missing
            // file throws FileNotFoundException and a file held open elsewhere throws IOException.
            return File.Open(szFileName, FileMode.Open);
        }
        /// <summary>
        /// 解析XML设备文件
        /// </summary>
        /// <param name="resourceStream"></param>
        /// <returns></returns>
        public static AVRDevice LoadDevice(Stream resourceStream)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Malformed XML throws here and nothing in this method catches it, so the exception
            // reaches the caller.
            xmlDoc.Load(resourceStream);
            AVRDevice Dev = new AVRDevice();

            // 解析XML文档包含的所有元素
            ProcessNode(xmlDoc.DocumentElement, Dev);
            // After the parse DEFAULTS may still be null; giving every field 0xff makes sure the
            // returned device never has a null DEFAULTS.
            if (Dev.DEFAULTS == null)
            {
                Dev.DEFAULTS = new ICE_SETTINGS(0xff, 0xff, 0xff, 0xff);
            }
            // Must come after the whole parse, because the mode is worked out from ISP flags and
            // masks that are only complete once every node has gone through Parse.
            Dev.ISPInterface.iFuseLockType = DetectFuseLockMode(Dev);
            return Dev;
        }

        /// <summary>
        /// 递归处理并解析设备文件，过程中特殊情况特殊处理
        /// </summary>
        /// <param name="inXmlNode"></param>
        /// <param name="sAVRDev"></param>
        private static void ProcessNode(XmlNode inXmlNode, AVRDevice sAVRDev)
        {

            if (inXmlNode.HasChildNodes)
            {
                XmlNode node;
                //外层循环：遍历一个节点下的所有孩子
                XmlNodeList nodes = inXmlNode.ChildNodes;
                // Each child is parsed before its own children, and siblings in document order.
                // Text and comment nodes are children too and reach Parse like elements. The
                // document element itself is never passed to Parse, only its descendants.
                for (int iIndex = 0; iIndex <= nodes.Count - 1; iIndex++)
                {
                    //得到当前节点
                    node = inXmlNode.ChildNodes[iIndex];
                    //解析当前节点
                    sAVRDev.Parse(node);
                    //内层循环，递归解析节点的孩子
                    ProcessNode(node, sAVRDev);
                }
            }
        }

        /// <summary>
        /// Tests the two ISP flags and three byte-mask lists top to bottom, and the first full
        /// match wins. A list must match both in length and in every byte, and null is a case of
        /// its own, distinct from any list. Several layouts share codes 5 and 7, and anything
        /// unmatched gives 0.
        /// </summary>
        private static int DetectFuseLockMode(AVRDevice sAVRDev)
        {
            // Lock ONLY
            // ATmega16, ATmega323, ATmega32, ATmega64, ATmega128, Xmega 16/32/64/128 
            if (!sAVRDev.ISPInterface.bFuseLockRead &&
                !sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask == null &&
                sAVRDev.ISPInterface.lbFuseReadMask == null &&
                sAVRDev.ISPInterface.lbLockReadMask != null &&
                sAVRDev.ISPInterface.lbLockReadMask.Count == 1 &&
                sAVRDev.ISPInterface.lbLockReadMask[0] == 0)
            {
                // Both flags off and no fuse masks; a lock read mask of [0x00] together with fuse
                // masks of [0x00] goes to code 3 instead.
                return 1;
            }
            else if (sAVRDev.ISPInterface.bFuseLockRead &&  // this one means fuse connect (protect) to LockByte
           !sAVRDev.ISPInterface.bFuseProg &&
           sAVRDev.ISPInterface.lbFuseProgMask == null &&
           sAVRDev.ISPInterface.lbFuseReadMask == null &&
           sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // All three masks null with fuse-lock read on; code 6 below is the same except
                // that fuse programming is also on.
                return 2;
            }
            else if (!sAVRDev.ISPInterface.bFuseLockRead &&
                !sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 1 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0 &&
                sAVRDev.ISPInterface.lbFuseReadMask != null &&
                sAVRDev.ISPInterface.lbFuseReadMask.Count == 1 &&
                sAVRDev.ISPInterface.lbFuseReadMask[0] == 0 &&
                sAVRDev.ISPInterface.lbLockReadMask != null &&
                sAVRDev.ISPInterface.lbLockReadMask.Count == 1 &&
                sAVRDev.ISPInterface.lbLockReadMask[0] == 0)
            {
                // Every mask must be exactly [0x00]; a two-byte mask such as [0x00, 0x00] matches
                // no branch and ends at 0.
                return 3;
            }
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 1 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseReadMask == null &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Program mask [0xdf] with no read mask gives 4; the same program mask with read
                // mask [0xdf] skips this branch and reaches the single-fuse-byte branch, which
                // gives 7.
                return 4;
            }
            // This one is for ATmega164/324/644/1284
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 3 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xff &&
                sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseProgMask[2] == 0xff &&
                sAVRDev.ISPInterface.lbFuseReadMask != null &&
                sAVRDev.ISPInterface.lbFuseReadMask.Count == 3 &&
                sAVRDev.ISPInterface.lbFuseReadMask[0] == 0xff &&
                sAVRDev.ISPInterface.lbFuseReadMask[1] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseReadMask[2] == 0xff &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Three-byte masks [0xff, 0xdf, 0xff] give 5, while the three-byte masks ending in
                // 0x01 further down give 7, so only the last byte separates the two codes.
                return 5;
            }
            // This one is ATmega8/AT90S8515/88/168/328
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
               sAVRDev.ISPInterface.bFuseProg &&
               sAVRDev.ISPInterface.lbFuseProgMask != null &&
               sAVRDev.ISPInterface.lbFuseProgMask.Count == 2 &&
               sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xff &&
               sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xdf &&
               sAVRDev.ISPInterface.lbFuseReadMask != null &&
               sAVRDev.ISPInterface.lbFuseReadMask.Count == 2 &&
               sAVRDev.ISPInterface.lbFuseReadMask[0] == 0xff &&
               sAVRDev.ISPInterface.lbFuseReadMask[1] == 0xdf &&
               sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Program and read masks must both be [0xff, 0xdf]; with the read mask null the
                // same program mask instead reaches a later branch that returns 5.
                return 7;
            }
            // This one is ATtiny 13A
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
               sAVRDev.ISPInterface.bFuseProg &&
               sAVRDev.ISPInterface.lbFuseProgMask != null &&
               sAVRDev.ISPInterface.lbFuseProgMask.Count == 2 &&
               sAVRDev.ISPInterface.lbFuseProgMask[0] == 0x7f &&
               sAVRDev.ISPInterface.lbFuseProgMask[1] == 0x1f &&
               sAVRDev.ISPInterface.lbFuseReadMask != null &&
               sAVRDev.ISPInterface.lbFuseReadMask.Count == 2 &&
               sAVRDev.ISPInterface.lbFuseReadMask[0] == 0x7f &&
               sAVRDev.ISPInterface.lbFuseReadMask[1] == 0x1f &&
               sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Same flags and mask lengths as the branch above, but masks [0x7f, 0x1f] lead to
                // 5 instead of 7.
                return 5;
            }
            // This one is AT90S1200
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
               sAVRDev.ISPInterface.bFuseProg &&
               sAVRDev.ISPInterface.lbFuseProgMask != null &&
               sAVRDev.ISPInterface.lbFuseProgMask.Count == 2 &&
               sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xff &&
               sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xff &&
               sAVRDev.ISPInterface.lbFuseReadMask != null &&
               sAVRDev.ISPInterface.lbFuseReadMask.Count == 2 &&
               sAVRDev.ISPInterface.lbFuseReadMask[0] == 0xff &&
               sAVRDev.ISPInterface.lbFuseReadMask[1] == 0xff &&
               sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Two-byte masks of [0xff, 0xff] on both lists also give 5.
                return 5;
            }
            // This one is ATmega88/168/328
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 3 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xff &&
                sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseProgMask[2] == 0x01 &&
                sAVRDev.ISPInterface.lbFuseReadMask != null &&
                sAVRDev.ISPInterface.lbFuseReadMask.Count == 3 &&
                sAVRDev.ISPInterface.lbFuseReadMask[0] == 0xff &&
                sAVRDev.ISPInterface.lbFuseReadMask[1] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseReadMask[2] == 0x01 &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Trace: both flags on, program and read masks [0xff, 0xdf, 0x01], lock mask null.
                // The earlier three-byte branch fails on the last byte (0x01, not 0xff), so this
                // branch returns 7.
                return 7;
            }
            // Single fuse byte; Mask: 0xdf
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 1 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseReadMask != null &&
                sAVRDev.ISPInterface.lbFuseReadMask.Count == 1 &&
                sAVRDev.ISPInterface.lbFuseReadMask[0] == 0xdf &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Both one-byte masks must be [0xdf]; with the read mask null, the code 4 branch
                // above has already matched.
                return 7;
            }
            // HIGH, LOW program mask 0xff,0xdf without read mask
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 2 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xff &&
                sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseReadMask == null &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Trace: both flags on, program mask [0xff, 0xdf], read and lock masks null. The
                // code 7 branch with this program mask needs a read mask, so control falls through
                // to here and returns 5.
                return 5;
            }
            // ATmega128: HIGH, LOW; Mask: 0xdf,0xff
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 2 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xff &&
                sAVRDev.ISPInterface.lbFuseReadMask != null &&
                sAVRDev.ISPInterface.lbFuseReadMask.Count == 2 &&
                sAVRDev.ISPInterface.lbFuseReadMask[0] == 0xdf &&
                sAVRDev.ISPInterface.lbFuseReadMask[1] == 0xff &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // The byte order is the reverse of the code 7 branch: [0xdf, 0xff] here against
                // [0xff, 0xdf] there, so swapping the two bytes in the device file changes the
                // mode.
                return 8;  // This detection full is according to ATmega128 standard, with high byte 0xDF..
            }
            // ATmega163 needs FB_NONE options
            else if (sAVRDev.ISPInterface.bFuseLockRead && sAVRDev.ISPInterface.bFuseProg && sAVRDev.ISPInterface.lbFuseProgMask == null && sAVRDev.ISPInterface.lbFuseReadMask == null && sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Both flags on and no masks at all; the code 2 branch differs only in having fuse
                // programming off.
                return 6;
            }
            // ATmega162: HIGH, LOW; Mask: 0xFF,0xF7
            else if (sAVRDev.ISPInterface.bFuseLockRead &&
                sAVRDev.ISPInterface.bFuseProg &&
                sAVRDev.ISPInterface.lbFuseProgMask != null &&
                sAVRDev.ISPInterface.lbFuseProgMask.Count == 2 &&
                sAVRDev.ISPInterface.lbFuseProgMask[0] == 0xff &&
                sAVRDev.ISPInterface.lbFuseProgMask[1] == 0xf7 &&
                sAVRDev.ISPInterface.lbFuseReadMask == null &&
                sAVRDev.ISPInterface.lbLockReadMask == null)
            {
                // Only program mask [0xff, 0xf7] with a null read mask reaches 9; the same program
                // mask with any read mask falls through to 0.
                return 9;
            }
            else
            {
                // Reached by every other combination, for example masks of other lengths, or any
                // non-null lock mask while fuse programming is on.
                return 0;
            }
        }

        /// <summary>
        /// save device to .dev file. 
        /// </summary>
        /// <param name="avrdev"> avr device; might be null.</param>
        /// <param name="szFileName"></param>
        /// <returns></returns>
        public static bool Save(AVRDevice avrdev, string szFileName)
        {
            // Every failure, such as a null device (the call below then throws) or a file that
            // cannot be created, becomes a plain false; the exception itself is dropped.
            try
            {
                // Create truncates an existing file, so no old trailing bytes stay after a shorter save.
                using (ExBinaryWriter exbw = new ExBinaryWriter(File.Open(szFileName, FileMode.Create)))
                {
                    // Strings go out through ExBinaryWriter as a ushort length and ASCII bytes,
                    // the form Load reads back. Leaving the using block flushes and closes the
                    // file.
                    avrdev.Save(exbw);
                }

            }
            catch (Exception)
            {
                { return false; }
            }
            return true;

        }


        public static AVRDevice Load(Stream stream)
        {
            AVRDevice avrdev = null;
            try
            {
                // Disposing the reader also closes the passed stream, so once the reader has been
                // created the caller's stream is closed when this method returns, on success or
                // failure.
                using (ExBinaryReader exbr = new ExBinaryReader(stream))
                {
                    // The AVRDevice constructor does all the reading; any exception it lets out
                    // ends in the catch below.
                    avrdev = new AVRDevice(exbr);
                }


            }
            catch (Exception exception)
            {
                // Failures are shown to the user here and then signalled to the caller only as
                // null.
                MessageBox.Show(exception.Message);
                return null;
            }
            return avrdev;
        }


    }
}
