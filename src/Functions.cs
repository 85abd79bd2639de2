/*
 * Holds descriptions of device fuses, lock bits and programming settings, and writes them to and
 * reads them from a binary stream. Each class with Save and Load writes its fields in a fixed
 * order and reads them back in exactly that order, so the two methods of a class must always be
 * changed together. Variable-length parts are written as a count followed by the items, and a zero
 * count stands for a null or empty collection. ArrayHelper does this for raw bytes, while
 * PROGRAMMING, LOCKBits and FUSESStack do it for their nested records. Classes that own lists
 * create them before loading, because their Load methods append to those lists.
 */
using System;
using System.Collections.Generic;

namespace AVRCH341A
{
	/// <summary>
	/// Pairs a mask and a value with a text; in the stream it is the mask byte, the value byte,
	/// then the text.
	/// </summary>
	public class FUSEMasks
	{
		public byte bMask;
		public byte bValue;
		public string szText;
		
		public FUSEMasks(byte bMask, byte bValue, string szText)
		{
			this.bMask = bMask;
			this.bValue = bValue;
			this.szText = szText;
		}
		
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(bMask);
			bw.Write(bValue);
			bw.Write(szText);
		}
			
		public void Load(ExBinaryReader br)
		{
			bMask   = br.ReadByte();
			bValue  = br.ReadByte();
			szText  = br.ReadString();
		}
		
		/// <summary>
		/// Builds the object only from the stream, so the reader must be positioned at the start of
		/// a record written by Save.
		/// </summary>
		public FUSEMasks(ExBinaryReader br)
		{
			Load(br);
		}
	}
	
	public class ICE_SETTINGS
	{
		/// <summary>
		/// Always eight bytes long; Save writes all eight and Load reads back FuseLock.Length
		/// bytes, so this record has a fixed size in the stream.
		/// </summary>
		public byte[] FuseLock = new byte[8];
		
		
		/// <summary>
		/// Slot 0 gets the low fuse, slot 1 the high fuse, slots 2 to 5 all get the same extended
		/// fuse, and slot 7 gets the lock bits; slot 6 is not set and stays zero.
		/// </summary>
		public ICE_SETTINGS(byte ExtendedFuse,  byte HighFuse,  byte LowFuse,  byte Lockbit)
		{
			FuseLock[1] = HighFuse;
			FuseLock[0] = LowFuse;
			FuseLock[2] = ExtendedFuse;
			FuseLock[3] = ExtendedFuse;
			FuseLock[4] = ExtendedFuse;
			FuseLock[5] = ExtendedFuse;
			FuseLock[7] = Lockbit;
		}
			
		/// <summary>
		/// Leaves all eight bytes zero, so it is usually followed by Load or direct writes to
		/// FuseLock.
		/// </summary>
		public ICE_SETTINGS() { }
			
		public void Save(ExBinaryWriter bw)
		{
			foreach (byte b in FuseLock)
				bw.Write(b);
		}
			
		public void Load(ExBinaryReader br)
		{
			for (int i = 0; i < FuseLock.Length; i++)
				FuseLock[i] = br.ReadByte();
		}
		
		public ICE_SETTINGS(ExBinaryReader br)
		{
			Load(br);
		}
	}		
	
	/// <summary>
	/// Class LOCKBit : Used to store the options avaible in the LOCKBits table
	/// </summary>
	public class LOCKBit
	{
		public string szName;
		public string szText;
		
		public LOCKBit(string szName, string szText)
		{
			this.szName = szName;
			this.szText = szText;
		}
		
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(szName);
			bw.Write(szText);
		}
			
		public void Load(ExBinaryReader br)
		{
			szName  = br.ReadString();
			szText  = br.ReadString();
		}
		
		public LOCKBit(ExBinaryReader br)
		{
			Load(br);
		}
	}

	public class FUSEEnum
	{
		public byte val;
		public string text;
		
		/// <summary>
		/// The value is hexadecimal text, so "3F" gives val 63; Convert.ToByte throws a
		/// FormatException for non-hex text and an OverflowException for anything above "FF".
		/// </summary>
		public FUSEEnum(string val, string text)
		{
			this.val = Convert.ToByte(val, 16);
			this.text = text;
		}
		
		public FUSEEnum(ExBinaryReader br)
		{
			Load(br);
		}
		
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(val);
			bw.Write(text);
		}
			
		public void Load(ExBinaryReader br)
		{
			val  = br.ReadByte();
			text = br.ReadString();
		}
	}
		
	/// <summary>
	/// Class FUSE : Used to store the fuses names, masks, etc.
	/// </summary>
	public class FUSE
	{
		public string name;
		public byte mask;
		public string text;
		public string enumname;	/* Name of the variable wich has it's enums */
		public List<FUSEEnum> fenum;
		
		/// <summary>
		/// The mask is parsed as hex in the same way as FUSEEnum; fenum is left null and is filled
		/// in by the caller when enumname is given.
		/// </summary>
		public FUSE(string name, string mask, string text, string enumname = null)
		{
			this.name = name;
			this.mask = Convert.ToByte(mask, 16);
			this.text = text;
			this.enumname = enumname;
		}
		
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(name);
			bw.Write(mask);
			
			bw.Write(text);
			
			/* Enums to save ? */
			if (enumname == null || fenum == null || fenum.Count == 0) {
				bw.Write((Byte)0);
				return;
			}
			
			/* Number of enums */
			bw.Write((Byte)fenum.Count);
			
			/* Write enum name */
			bw.Write(enumname);
				
			/* Save enums */
			for (int i = 0; i < fenum.Count; ++i)
				fenum[i].Save(bw);
		}
			
		public void Load(ExBinaryReader br)
		{
			name = br.ReadString();
			mask = br.ReadByte();
			text = br.ReadString();
			
			/* Enums loaded ? */
			int numenums = br.ReadByte();
			
			// With a zero count, the enum name and list are not read and keep their current
			// values, which are null for an object built by the reader constructor.
			if (numenums > 0)
			{
				enumname = br.ReadString();
				
				fenum = new List<FUSEEnum>();
				for (int i = 0; i < numenums; ++i)
					fenum.Add(new FUSEEnum(br));
			}
		}
		
		public FUSE(ExBinaryReader br)
		{
			Load(br);
		}
	}

	/// <summary>
	/// Class FUSEWarning : Used to avoid user trouble :).
	///                     if a given condition is satifyed, an aditional text
	///                     must be displayed.
	/// </summary>
	public class FUSEWarning
	{
		public byte bFusePos;		/* Address of the fuse to monitore */
		public byte bFuseMask;		/* The bit we are checking somehting was changed for */
		public byte bWarningValue; 	/* Setting the bit in this position */
		public string text;			/* Warning to show */

		/// <summary>
		/// The bLOW argument is what is stored as bWarningValue.
		/// </summary>
		public FUSEWarning(byte bFusePos, byte bFuseMask, byte bLOW, string text)
		{
			this.bFusePos 		= bFusePos;
			this.bFuseMask 		= bFuseMask;
			this.bWarningValue 	= bLOW;
			this.text 			= text;
		}

		public void Save(ExBinaryWriter bw)
		{
			bw.Write(bFusePos);
			bw.Write(bFuseMask);
			bw.Write(bWarningValue);
			bw.Write(text);
		}
			
		public void Load(ExBinaryReader br)
		{
			bFusePos		= br.ReadByte();
			bFuseMask		= br.ReadByte();
			bWarningValue	= br.ReadByte();
			text			= br.ReadString();
		}
		
		public FUSEWarning(ExBinaryReader br)
		{
			Load(br);
		}
	}

	/// <summary>
	/// Class ArrayHelper : Used to save and load the fuses and cmds bytes that are specfic in the
	///                     parser return.
	/// </summary>
	public static class ArrayHelper
	{
		/// <summary>
		/// Writes a 16-bit count and then each byte; null and empty both give a count of 0. For
		/// example, a list holding 0x20 and 0x40 is written as count 2 followed by those two bytes.
		/// </summary>
		public static void SaveBytesList(ExBinaryWriter bw, List<byte> bBytesList)
		{			
			if (bBytesList == null || bBytesList.Count <= 0)
				bw.Write((UInt16)0);
			else
			{
				bw.Write((UInt16)bBytesList.Count);
				
				foreach (byte b in bBytesList)
					bw.Write(b);
			}
		}
		
		public static void SaveBytesArray(ExBinaryWriter bw, byte[] bBytesList)
		{			
			if (bBytesList == null || bBytesList.Length == 0)
				bw.Write((UInt16)0);
			else
			{
				bw.Write((UInt16)bBytesList.Length);
				
				foreach (byte b in bBytesList)
					bw.Write(b);				
			}
		}
		
		/// <summary>
		/// Reads the 16-bit count and then that many bytes; a count of 0 returns null instead of an
		/// empty array, so an empty array saved by SaveBytesArray loads back as null.
		/// </summary>
		public static byte[] LoadBytesArray(ExBinaryReader br)
		{
			int numbytes = br.ReadUInt16();

			return ( numbytes > 0) ?  br.ReadBytes(numbytes) : null;
		}
		
		/// <summary>
		/// Mirrors LoadBytesArray for lists: a count of 0 gives null, and otherwise the list is
		/// filled one byte at a time.
		/// </summary>
		public static List<byte> LoadBytesList(ExBinaryReader br)
		{
			List<byte> Result = null;
			
			int numbytes = br.ReadUInt16();

			if ( numbytes > 0) {
				Result = new List<byte>();
				
				for (int i = 0; i < numbytes; ++i)
					Result.Add(br.ReadByte());
			}
			
			return Result;
		}
	}
	
	/// <summary>
	/// Class PROGRAMMING : Used to store all settings gathered by the parser.
	/// </summary>
	public class PROGRAMMING
	{
		public bool bSupported;
		public int iEepromPageSize;
		public int iEEPDelay;
		public int iFlashPageSize;
		public int iFLASHDelay;
		public int iEraseDelay;
		public int iTimeout;
		public int iStabDelay;
		public int iPollIndex;
		public int iPollValue;
		
		public int iFuseLockType;
		
		public byte  bEEPMode;
		public byte  bFLASHMode;
		public byte[]  bFLASHCMDs;
		public byte[]  bEEPCMDs;
		
		public List<byte> lbLockReadMask;	/* Decoded as per device / decoder for easy decoding*/
		public List<byte> lbFuseReadMask;	/* Decoded as per device / decoder for easy decoding*/
		public List<byte> lbFuseProgMask;	/* Decoded as per device / decoder for easy decoding*/
		
		/// <summary>
		/// Both flags default to true, and they are the first two values of the saved record.
		/// </summary>
		public bool bFuseProg = true;
		public bool bFuseLockRead = true;

		public List<FUSEWarning> sFUSEWarnings;

		/// <summary>
		/// Load replaces both command arrays with the stored ones (null when the stored count is 0)
		/// but appends to sFUSEWarnings, so the list must already exist before Load runs.
		/// </summary>
		private void AllocateDataArrays()
		{
			sFUSEWarnings = new List<FUSEWarning>();

			bEEPCMDs = new byte[3];
			bFLASHCMDs = new byte[3];
		}

		public PROGRAMMING(ExBinaryReader br) 
		{
			AllocateDataArrays();
			Load(br);
		}
		public PROGRAMMING()
		{
			AllocateDataArrays();
		}

		/// <summary>
		/// The record order is the two flags, bSupported, ten ints, the flash mode byte before the
		/// EEPROM mode byte, the flash and then EEPROM command arrays, the three mask lists, and
		/// finally the warning count and the warnings.
		/// </summary>
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(bFuseProg);
			bw.Write(bFuseLockRead);

			bw.Write(bSupported);
			bw.Write(iEepromPageSize);
			bw.Write(iEEPDelay);
			bw.Write(iFlashPageSize);
			bw.Write(iFLASHDelay);
			bw.Write(iEraseDelay);
			bw.Write(iTimeout);
			bw.Write(iStabDelay);
			bw.Write(iPollIndex);
			bw.Write(iPollValue);
			bw.Write(iFuseLockType);
			bw.Write(bFLASHMode);
			bw.Write(bEEPMode);

			ArrayHelper.SaveBytesArray(bw, bFLASHCMDs);
			ArrayHelper.SaveBytesArray(bw, bEEPCMDs);

			ArrayHelper.SaveBytesList(bw, lbLockReadMask);
			ArrayHelper.SaveBytesList(bw, lbFuseReadMask);
			ArrayHelper.SaveBytesList(bw, lbFuseProgMask);

			/* Save the fuse warning messages */
			if (sFUSEWarnings == null || sFUSEWarnings.Count <= 0)
				bw.Write((UInt16)0);
			else
			{
				bw.Write((UInt16)sFUSEWarnings.Count);

				for (int i = 0; i < sFUSEWarnings.Count; ++i)
					sFUSEWarnings[i].Save(bw);
			}
		}
			
		/// <summary>
		/// Calling Load a second time on the same object adds the stored warnings after the
		/// existing ones instead of replacing them.
		/// </summary>
		public void Load(ExBinaryReader br)
		{
			bFuseProg = br.ReadBoolean();
			bFuseLockRead = br.ReadBoolean();

			bSupported             = br.ReadBoolean();
			iEepromPageSize        = br.ReadInt32();
			iEEPDelay              = br.ReadInt32();
			iFlashPageSize         = br.ReadInt32();
			iFLASHDelay            = br.ReadInt32();
			iEraseDelay            = br.ReadInt32();
			iTimeout               = br.ReadInt32();
			iStabDelay             = br.ReadInt32();
			iPollIndex             = br.ReadInt32();
			iPollValue             = br.ReadInt32();
			iFuseLockType		   = br.ReadInt32();
			bFLASHMode             = br.ReadByte();
			bEEPMode               = br.ReadByte();

			bFLASHCMDs             = ArrayHelper.LoadBytesArray(br);
			bEEPCMDs               = ArrayHelper.LoadBytesArray(br);

			lbLockReadMask         = ArrayHelper.LoadBytesList(br);
			lbFuseReadMask         = ArrayHelper.LoadBytesList(br);
			lbFuseProgMask         = ArrayHelper.LoadBytesList(br);

			/* Load the fuse warning messages */
			int numwarnings = br.ReadUInt16();
			
			if (numwarnings > 0) {
				for (int i = 0; i < numwarnings; ++i)
					sFUSEWarnings.Add(new FUSEWarning(br));
			}
		}	
	}
	
	/// <summary>
	/// Class LOCKBITS : Used to store all lockbits info
	/// </summary>
	public class LOCKBits
	{
		public string szText = String.Empty;
		/// <summary>
		/// iNumBits and iNumMasks are saved exactly as set and are not checked against the list
		/// counts.
		/// </summary>
		public int iNumBits;	
		public int iNumMasks;
	
		public List<FUSEMasks> LOCKBitMasks;
		public List<LOCKBit> LOCKBit;
		
		private void AllocateDataArrays()
		{
			LOCKBitMasks = new List<FUSEMasks>();
			LOCKBit = new List<LOCKBit>();
		}

		/// <summary>
		/// The lists must be allocated first because Load adds to them.
		/// </summary>
		public LOCKBits(ExBinaryReader br) 
		{
			AllocateDataArrays();
			Load(br);
		}
		public LOCKBits()
		{
			AllocateDataArrays();
		}
		
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(szText);
			bw.Write(iNumBits);
			bw.Write(iNumMasks);

			// Each list is written as a 16-bit count followed by its items; the masks come before
			// the lock-bit options, which is the same order Load reads them in.
			int count = LOCKBitMasks.Count;

			if (count <= 0)
				bw.Write((UInt16)0);
			else
			{
				bw.Write((UInt16)count);

				for (int i = 0; i < count; ++i)
					LOCKBitMasks[i].Save(bw);
			}

			count = LOCKBit.Count;

			if (count <= 0)
				bw.Write((UInt16)0);
			else
			{
				bw.Write((UInt16)count);

				for (int i = 0; i < count; ++i)
					LOCKBit[i].Save(bw);
			}
		}
			
		/// <summary>
		/// Like PROGRAMMING.Load, this appends to the existing lists, so loading twice into one
		/// object builds up duplicate entries.
		/// </summary>
		public void Load(ExBinaryReader br)
		{
			szText              = br.ReadString();
			iNumBits            = br.ReadInt32();
			iNumMasks           = br.ReadInt32();

			int count = br.ReadUInt16();

			if (count > 0) 
			{
				for (int i = 0; i < count; ++i)
					LOCKBitMasks.Add(new FUSEMasks(br));
			}

			count = br.ReadUInt16();

			if (count > 0) 
			{
				for (int i = 0; i < count; ++i)
					LOCKBit.Add(new LOCKBit(br));
			}
		}
	}
	
	/// <summary>
	/// Class FreeFUSEEnum : Used to store all free fuse info
	/// </summary>
	public class FreeFUSEEnum
	{
		public string szName;
		public List<FUSEEnum> sEnums;
		
		/// <summary>
		/// Keeps a reference to the caller's list rather than a copy. This class has no Save or
		/// Load, so it never appears in the stream.
		/// </summary>
		public FreeFUSEEnum(string szName, List<FUSEEnum> sEnums)
		{
			this.szName = szName;
			this.sEnums = sEnums;
		}
	}
	
	/// <summary>
	/// Class FUSESStack : Used to store all fuse info
	/// </summary>
	public class FUSESStack
	{
		public string szName;

		public List<FUSE> sFuses;

		private void AllocateDataArrays()
		{
			sFuses = new List<FUSE>();
		}

		public FUSESStack(ExBinaryReader br)
		{
			AllocateDataArrays();
			Load(br);
		}

		/// <summary>
		/// Starts with an empty fuse list, and the caller adds the fuses.
		/// </summary>
		public FUSESStack(string szName)
		{
			AllocateDataArrays();

			this.szName = szName;
		}
		
		/// <summary>
		/// The record is the name, a 16-bit fuse count, then each FUSE record in list order; a name
		/// with no fuses still writes a count of 0.
		/// </summary>
		public void Save(ExBinaryWriter bw)
		{
			bw.Write(szName);
			
			int count = sFuses.Count;

			if (count <= 0)
				bw.Write((UInt16)0);
			else
			{
				bw.Write((UInt16)count);

				for (int i = 0; i < count; ++i)
					sFuses[i].Save(bw);
			}
		}
			
		/// <summary>
		/// Appends the loaded fuses to sFuses, which the reader constructor has already created.
		/// </summary>
		public void Load(ExBinaryReader br)
		{
			szName = br.ReadString();

			int count = br.ReadUInt16();

			if (count > 0) 
			{
				for (int i = 0; i < count; ++i)
					sFuses.Add(new FUSE(br));
			}
		}	
	}
}
