/*
 * Drives a CH341 USB adapter as an in-system programmer for AT90/ATMEGA/ATtiny and AT89
 * microcontrollers, writing numbered progress lines to an optional RichTextBox. Target commands
 * are four-byte sequences passed through MegaSpiOutInData. That method either bit-bangs them over
 * the chip's UIO stream, packing each byte into two 32-byte packets and rebuilding the reply from
 * sampled input bits, or hands them to the native hardware SPI call. DevConnectedNum holds the
 * open device index: OpenProcess sets it when the device-notify callback reports arrival, and
 * removal or Dispose resets it to uint.MaxValue. InitiateMCUAccess must run before the other
 * target operations, because it resets the target, probes AVR and then AT89 mode, and leaves
 * iModePos set for the code that follows.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

#endregion

namespace AVRCH341A
{
	public class CH341Interface : IDisposable
	{
		#region Constants
		
		/// <summary>
		/// Status codes compared with the value given to NotifyRoutine: ARRIVAL opens the device,
		/// REMOVE closes it, and REMOVE_PEND causes no action.
		/// </summary>
		public const uint CH341_DEVICE_ARRIVAL		= 3;	// ?????????? USB-?豸 
		public const uint CH341_DEVICE_REMOVE_PEND	= 1;	// USB-?豸????ɲ???δ???? 
		public const uint CH341_DEVICE_REMOVE		= 0;	// USB-?豸?γ?
		
		public const int FILE_DEVICE_UNKNOWN		= 0x00000022;
		public const int FILE_ANY_ACCESS			= 0;
		public const int METHOD_BUFFERED			= 0; 
		/// <summary>
		/// Built with the Windows CTL_CODE layout: (0x22 &lt;&lt; 16) | (0 &lt;&lt; 14) | (0xF34
		/// &lt;&lt; 2) | 0 gives 0x00223CD0.
		/// </summary>
		public const int IOCTL_CH341_COMMAND        = (FILE_DEVICE_UNKNOWN << 16)|(FILE_ANY_ACCESS << 14)|(0x0F34<<2)|METHOD_BUFFERED;
		
		public const int mCH341_ENDP_INTER_UP       = 0x81;
		public const int mCH341_ENDP_INTER_DOWN     = 0x01;
		public const int mCH341_ENDP_DATA_UP        = 0x82;
		public const int mCH341_ENDP_DATA_DOWN      = 2;
		
		public const int mPipeDeviceCtrl			= 4;
		public const int mPipeInterUp				= 5;
		public const int mPipeDataUp				= 6;
		public const int mPipeDataDown				= 7;
		
	        public const int mFuncNoOperation			= 0x00;  // ?ղ???
		public const int mFuncGetVersion			= 0x01;  // ???汾
		public const int mFuncGetConfig				= 0x02;  // ?????????????
		public const int mFuncSetTimeout			= 0x09;  // ????USB?ܵ????д/???䳬ʱ
		public const int mFuncSetExclusive			= 0x0b;  // ?????ԭ?ӷ???
		public const int mFuncResetDevice			= 0x0c;  // ?﷢λҪ??λ?豸
		public const int mFuncResetPipe				= 0x0d;  // ?﷢λҪ??λָ???ܵ?
		public const int mFuncAbortPipe				= 0x0e;  // ?﷢λҪ???жϵȴ????ܵ?
		public const int mFuncSetParaMode			= 0x0f;  // ?????ݲ?ģʽ
		public const int mFuncReadData0				= 0x10;  // ???????Ĳ????ܵ???0??ȡ????
		public const int mFuncReadData1				= 0x11;  // ???????Ĳ????ܵ???1??ȡ????
		public const int mFuncWriteData0			= 0x12;  // ???????Ĳ????ܵ???0??˫??д?뷽ʽ
		public const int mFuncWriteData1			= 0x13;  // ???????Ĳ????ܵ???1??˫??д?뷽ʽ
		public const int mFuncWriteRead				= 0x14;  // ?ڶԲ???ͨѶ?????в????ܵ?0д?벢??????ȡ???ݣ??豸Ϊ???
		public const int mFuncBufferMode			= 32;
		public const int mFuncBufferModeDn			= 33;
		
		public const byte mUSB_CLR_FEATURE			= 0x01;
		public const byte mUSB_SET_FEATURE			= 0x03;
		public const byte mUSB_GET_STATUS			= 0x00;
		public const byte mUSB_SET_ADDRESS			= 0x05;
		public const byte mUSB_GET_DESCR			= 0x06;
		public const byte mUSB_SET_DESCR			= 0x07;
		public const byte mUSB_GET_CONFIG			= 0x08;
		public const byte mUSB_SET_CONFIG			= 0x09;
		public const byte mUSB_GET_INTERF			= 0x0a;
		public const byte mUSB_SET_INTERF			= 0x0b;
		public const byte mUSB_SYNC_FRAME			= 0x0c;
		
		public const byte mCH341_VENDOR_READ		= 0xC0;  /* CH341?????ݿ??ơ??ο?CH341DLL.SetBufUpload */
       	public const byte mCH341_VENDOR_WRITE		= 0x40;  /* CH341?????ݿ??ơ??ο?CH341DLL.SetBufDownload */
		public const byte mCH341_PARA_INIT			= 0xB1;
		public const byte mCH341_I2C_STATUS			= 0x52;
		public const byte mCH341_I2C_COMMAND		= 0x53;
		public const byte mCH341_PARA_CMD_R0		= 0xAC;
		public const byte mCH341_PARA_CMD_R1		= 0xAD;
		public const byte mCH341_PARA_CMD_W0		= 0xA6;
		public const byte mCH341_PARA_CMD_W1		= 0xA7;
		public const byte mCH341_PARA_CMD_STS		= 0xA0;
		public const byte mCH341A_CMD_SET_OUTPUT	= 0xA1;	// ?????ݿ??ƣ???????????????
		public const byte mCH341A_CMD_IO_ADDR		= 0xA2;	// ?????ݿ??ƣ?I/O?ӿ?ָ??(??D5??/D4??/D3??/D2??)
		public const byte mCH341A_CMD_PRINT_OUT		= 0xA3;	// ?????ݿ??ƣ????⽫?????????????Ĳ?????
		public const byte mCH341A_CMD_SPI_STREAM    = 0xA8;  /* SPI????ָ?? */
		public const byte mCH341A_CMD_SIO_STREAM    = 0xA9;
		public const byte mCH341A_CMD_I2C_STREAM    = 0xAA;  /* I2C????ӿ?ָ?? */
		public const byte mCH341A_CMD_UIO_STREAM    = 0xAB;  /* ????IO?ӿ?ָ??(D0 D1 D2???&& D3 D4 D5 D7???) */
		public const byte mCH341A_BUF_CLEAR			= 0xB2;	// ?????ݿ??ƣ???????????????
		public const byte mCH341A_I2C_CMD_X			= 0x54;	// ?????ݿ??ƣ???ֹ?ڵ?ǰ?ֵ?I2C????
		public const byte mCH341A_DELAY_MS			= 0x5E;	// ?????ݿ??ƣ?????ָ???ĺ???
		public const byte mCH341A_GET_VER			= 0x5F;	// ?????ݿ??ƣ?????оƬ?ͺż??汾??

		/// <summary>
		/// MegaSpiOutInData rounds the stream offset up to a multiple of this after each half-byte,
		/// so every output byte takes exactly two 32-byte packets.
		/// </summary>
		public const int mCH341_PACKET_LENGTH		= 32;
       	public const int mCH341_PKT_LEN_SHORT		= 8;
		
       	public const int mCH341_EPP_IO_MAX			= 31;
       	public const int mCH341A_EPP_IO_MAX			= 0xFF;
		
		public const byte mCH341A_CMD_IO_ADDR_W		= 0x00;	// D5-D0?????осƬ?ṩ
		public const byte mCH341A_CMD_IO_ADDR_R		= 0x80;	// D5-D0?????осƬ?ṩ

		
		public const byte mCH341A_CMD_I2C_STM_STA	= 0x74;
		public const byte mCH341A_CMD_I2C_STM_STO	= 0x75;
		public const byte mCH341A_CMD_I2C_STM_OUT	= 0x80;	// D4-D0?????????????ֽ???(0-31) */
		public const byte mCH341A_CMD_I2C_STM_IN	= 0xC0;	// D4-D0?????????????ֽ???(0-31), ???????ֽ???ACK
		public const byte mCH341A_CMD_I2C_STM_MAX	= 0x20;	// ?????ֽ????趨?? */
		public const byte mCH341A_CMD_I2C_STM_SET	= 0x60;	// D2: SPI I/O???ݷֽ?λ˳??(1MSB???ȳ?/0LSB???ȳ?); D1: SPIʱ?Ӽ???(1????/0??); D0: SPIʱ??????(1????/0??)
		public const byte mCH341A_CMD_I2C_STM_US	= 0x40;	// D3-D0?? ????ָ????ʱ
		public const byte mCH341A_CMD_I2C_STM_MS	= 0x50;	// D3-D0?? ????ָ??ʱ??(ms)
		public const byte mCH341A_CMD_I2C_STM_DLY	= 0x0F;
		public const byte mCH341A_CMD_I2C_STM_END	= 0x00;	// ????ֹͣ????????
		

		// GPIO??λ?????ݻ?????ƫ?Ƶ?ַ??ͨ??mCH341A_CMD_UIO_STREAM?ж?д(DOUT???DIN??)?Ĵ?????*?ΪGPIO 1-7??λ   D7 D6 D5 D4 D3 D2 D1 D0
		public const byte mCH341A_CMD_UIO_STM_IN	= 0x00;	// D0-D5Ϊ????????, IN?????ض?ȡ״̬, ѡ??D7:????DIN????, lOAD?????͵?INIT??ſ?ʼIN????,?????? */
		public const byte mCH341A_CMD_UIO_STM_DIR	= 0x40;	// D0-D5Ϊ???????? */	
		/// <summary>
		/// ProcessOneBit ORs pin bits into this opcode: 0x20 carries the data bit and 0x08 the
		/// clock, and AT89 mode also sets 0x01, plus 0x02 on the last bit.
		/// </summary>
		public const byte mCH341A_CMD_UIO_STM_OUT	= 0x80;	// D0-D5Ϊ???????? */
		/// <summary>
		/// The low four bits hold a delay count; ProcessOneBit ORs in DELAY_US, giving 0xC4.
		/// </summary>
		public const byte mCH341A_CMD_UIO_STM_US	= 0xC0;	// D3-D0????ʱus
		public const byte mCH341A_CMD_UIO_STM_END	= 0x20;	// ????ֹͣ????????
		
		public const byte mCH341_PARA_MODE_EPP	    = 0x00;	// EPPģʽ || MEM??һģʽ
		public const byte mCH341_PARA_MODE_EPP17	= 0x00;	// EPP1.7ģʽ || JTAGģʽ
		public const byte mCH341_PARA_MODE_EPP19	= 0x01;	// EPP1.9ģʽ
		public const byte mCH341_PARA_MODE_MEM	    = 0x02;	// MEM?ڶ?ģʽ
		
		// IO?ܽ?????????
		public const int mStateBitERR		= 0x00000100;
		public const int mStateBitPEMP		= 0x00000200;
		public const int mStateBitINT		= 0x00000400;
		public const int mStateBitSLCT		= 0x00000800;
		public const int mStateBitWAIT		= 0x00002000;	/* bit13, ???????? */
		public const int mStateBitDATAS		= 0x00004000;	/* bit14, ???ݵ????ַ??ʶ */
		public const int mStateBitADDRS		= 0x00008000;	/* bit15, ???ݵ????ַ??ʶ */
		public const int mStateBitRESET		= 0x00010000;	/* bit16 */
		public const int mStateBitWRITE		= 0x00020000;	/* bit17 */
		public const int mStateBitSDA		= 0x00800000;	/* bit23, SDA?????? */
		
		public const byte DELAY_US = 4;
		
		public const int MAX_DEVICE_PATH_SIZE = 128;
		public const int MAX_DEVICE_ID_SIZE = 64;
		#endregion
		
		/// <summary>
		/// Count of finished log steps. DeligateString numbers the next line iLogPos + 1, and
		/// ReportProcessState(string) advances the count only when a textbox is assigned.
		/// </summary>
		private int iLogPos = 0;	// algorithm LOG
		/// <summary>
		/// Set only by InitiateMCUAccess and read by the signature, flash and bit-encoding code, so
		/// the probe must run first or those methods use the previous target's mode.
		/// </summary>
		private int iModePos = 0;	// 0 - AT90/ATMEGA/ATtiny, 1 - AT89
		
		/// <summary>
		/// Result of CH341OpenDevice, used only by Open to test for -1; the other native calls are
		/// addressed by device index.
		/// </summary>
		private IntPtr handle;	/* Handle to the driver object. */
		
		#region CH341Dll.DLL functions
		/// <summary>
		/// Native entry points in CH341DLL. Most of them take the device index as their first
		/// argument.
		/// </summary>
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern IntPtr CH341OpenDevice(uint iIndex);    // ?򿪹رձ?????
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern void CH341CloseDevice(uint iIndex);  // ?رչرձ?????	 

		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern void CH341GetVersion();    	// ???ؿ???汾	    
	    
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern void CH341DriverCommand(uint iIndex, mPCH341_NOTIFY_ROUTINE ioCommand);    // ?????
	    
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern uint CH341SetDeviceNotify(uint iIndex, byte[] iDeviceID, mPCH341_NOTIFY_ROUTINE iNotifyRoutine);	// ???ü???ӳ????

		/// <summary>
		/// The length is passed as a one-element uint array so it is marshalled as a pointer;
		/// callers count the bytes in iLength[0] while building the stream.
		/// </summary>
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341WriteData(uint iIndex, byte[] iBuffer, uint[] ioLength);	// ???ݵ?ǰ?ܵ????
        
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern uint CH341GetVerIC(uint iIndex);	// CH341?????汾?ţ?1 ~ 255???ɹ?,?????? δ֪?ͺ?
        
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341SetStream(uint iIndex, uint iMode);	// ????оƬ?Ĺ????ӿ?ģʽ
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341Set_D5_D0(uint iIndex, uint iSetDirOut, uint iSetDataOut);
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341SetDelaymS(uint iIndex, uint iDelay);
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341SetExclusive(uint iIndex, uint iExclusive);
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341StreamSPI5(uint iIndex, uint iChipSelect, uint iLength, byte[] iBuffer, byte[] oBuffer); 
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341StreamSPI4(uint iIndex, uint iChipSelect, uint iLength, byte[] ioBuffer);  // ????SPI???ӿ??ϣ?ͬʱ?? CS??Ƭѡ?źţ?Ϊ0?????豸SPI??????д??????4?ֽ?
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341BitStreamSPI(uint iIndex, uint iLength, byte[] ioBuffer);			// ????SPI???ӿ??ϣ??????豸SPI??????д??????8?ֽ?
		
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341StreamSPI3(uint iIndex, uint iChipSelect, uint iLength, byte[] ioBuffer);
		
		/// <summary>
		/// MegaSpiOutInData passes a read step of 4 and OutLen * 2 read times, then requires
		/// oReadLength to come back as OutLen * 8 bytes.
		/// </summary>
		[DllImport("CH341DLL", CharSet=CharSet.Auto, SetLastError=true, ThrowOnUnmappableChar=true)]
		static extern bool CH341WriteRead(uint iIndex, uint iWriteLength, byte[] iWriteBuffer, uint iReadStep, uint iReadTimes, uint[] oReadLength, byte[] oReadBuffer);
		#endregion
		
		#region Globals
		/// <summary>
		/// uint.MaxValue is the no-device sentinel. OpenProcess sets 0 and falls back to the
		/// sentinel on failure, and IsDeviceOppened compares against it.
		/// </summary>
		private uint DevConnectedNum = uint.MaxValue; /* FF в???ʼ??Ϊ???豸 */
		public uint uiChipVersion{get{return _CH341ChipVer;}}
		public bool IsSPIHISpeedSupport{get{return _CH341SPIBit;}}
		public uint iDevConnectedNum{get{return DevConnectedNum;}}
		public bool IsDeviceOppened { get { return DevConnectedNum != uint.MaxValue;} }
		
		/// <summary>
		/// Reads signature byte bNumber, whose command layout depends on iModePos: AVR mode sends
		/// 0x30, 0x00, n and AT89 mode sends 0x28, n, 0x00. In both modes the answer is the fourth
		/// byte clocked back, and a failed transfer leaves bByteID unchanged.
		/// </summary>
		private bool ReadSingatureByte(ref byte bByteID, byte bNumber, bool bSPIBit)
		{
			byte[] DataBuf = new byte[4];
		
			if (iModePos == 0) {
				DataBuf[0] = 0x30;
				DataBuf[1] = 0x00;
				DataBuf[2] = bNumber;
			} else {
				DataBuf[0] = 0x28;
				DataBuf[1] = bNumber;
				DataBuf[2] = 0x00;
			}
			
			if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, bSPIBit)) return false; 

			bByteID = DataBuf[3];
			
			return true; 
		}
		
		/// <summary>
		/// Reads lock bits only for families 2, 4 and 5 to 9; any other iMode returns false without
		/// a transfer. Each case sends four bytes and decodes DataBuf[3].
		/// </summary>
		public bool ReadLockBits(ref byte bLockBits, int iMode)
		{
			byte[] DataBuf = new byte[4];
			
			switch (iMode) {
			default: return false;
			case 2:
				DataBuf[0] = 0x24;       
				DataBuf[1] = 0xFF;        
				DataBuf[2] = 0xFF;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				// The mask 0x1C keeps lock bits 3 to 1 (bits 4 to 2); the one programmed gives the mode.
				switch (DataBuf[3] & 0x1C) {
				case 0x10: bLockBits = 3; break;
				case 0x08: bLockBits = 2; break;
				case 0x04: bLockBits = 1; break;
				default:   bLockBits = 0; break;
				}
				break;
			case 4:
				DataBuf[0] = 0x58;       
				DataBuf[1] = 0xFF;        
				DataBuf[2] = 0xFF;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				// The two shifted copies are ORed, for example a reply of 0xC0 gives 0x03 | 0x0C =
				// 0x0F.
				bLockBits =  (byte)((DataBuf[3] >> 6) | (DataBuf[3] >> 4));
				break;
			case 5:
			case 6:
			case 7:
			case 8:
			case 9:
				DataBuf[0] = 0x58;       
				DataBuf[1] = 0x00;        
				DataBuf[2] = 0x00;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				bLockBits = DataBuf[3];
				break;
			}
			
			return true;
		}
		
		/// <summary>
		/// Only families 4 to 9 give a reading. Family 4 uses the same command as its lock-bit
		/// read, so it returns that raw byte.
		/// </summary>
		public bool ReadFuseLow(ref byte bFuseBits, int iMode)
		{
			byte[] DataBuf = new byte[4];
			
			switch (iMode) {
			default: return false;
			case 4:
				DataBuf[0] = 0x58;       
				DataBuf[1] = 0xFF;        
				DataBuf[2] = 0xFF;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				bFuseBits = DataBuf[3];
				break;
			case 5:
			case 6:
			case 7:
			case 8:
			case 9:
				DataBuf[0] = 0x50;       
				DataBuf[1] = 0x00;        
				DataBuf[2] = 0x00;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				bFuseBits = DataBuf[3];
				break;
			}
			
			return true;
		}
		
		/// <summary>
		/// Families 5, 7, 8 and 9 give a reading; all the others return false with nothing sent.
		/// </summary>
		public bool ReadFuseHigh(ref byte bFuseBits, int iMode)
		{
			byte[] DataBuf = new byte[4];
			
			switch (iMode) {
			default: return false;
			case 0:
			case 1:
			case 2:
			case 3:
			case 4:
			case 6:
				return false;
			case 5:
			case 7:
			case 8:
			case 9:
				DataBuf[0] = 0x58;       
				DataBuf[1] = 0x08;        
				DataBuf[2] = 0x00;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				bFuseBits = DataBuf[3];
				break;
			}
			
			return true;
		}
		
		/// <summary>
		/// Only families 5 and 7 give a reading; every other value returns false.
		/// </summary>
		public bool ReadFuseExtended(ref byte bFuseBits, int iMode)
		{
			byte[] DataBuf = new byte[4];
			
			switch (iMode) {
			default: return false;
			case 0:
			case 1:
			case 2:
			case 3:
			case 4:
			case 6:
				return false;
			case 5:
			case 7:
				DataBuf[0] = 0x50;       
				DataBuf[1] = 0x08;        
				DataBuf[2] = 0x00;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				bFuseBits = DataBuf[3];
				break;
			case 8:
			case 9:
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Families 5, 7, 8 and 9 read one byte with command 0x38 and leave it in bCalibration.
		/// </summary>
		public bool ReadCalibration(ref byte bCalibration, int iMode)
		{
			byte[] DataBuf = new byte[4];
			
			switch (iMode) {
			default: return false;
			case 0:
			case 1:
			case 2:
			case 3:
			case 4:
			case 6:
				return false;
			case 5:
			case 7:
			case 8:
			case 9:
				DataBuf[0] = 0x38;       
				DataBuf[1] = 0x00;        
				DataBuf[2] = 0x00;        
				DataBuf[3] = 0xFF;
	        
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				bCalibration = DataBuf[3];
				break;
			}
			
			return true;
		}
		
		/// <summary>
		/// Builds the command for families 4 to 9 and returns false for any other value. The caller
		/// applies the mask, and some families then force bits to 1: family 4 with 0x00 puts 0x5F
		/// into the second byte.
		/// </summary>
		public bool WriteFuseLow(byte bFuseBitsWithApplyedMask, int iMode)
		{
			byte[] DataBuf = new byte[4];
			switch (iMode) {
			default: return false;
			case 4:
				DataBuf[0] = 0xAC;
				DataBuf[1] = (byte)(bFuseBitsWithApplyedMask | 0x5F);
				DataBuf[2] = 0xFF;
				DataBuf[3] = 0xFF;
				break;
			case 5:
			case 7:
			case 9:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xA0;
				DataBuf[2] = 0x00;
				DataBuf[3] = bFuseBitsWithApplyedMask;
				break;
			case 6:
				DataBuf[0] = 0xAC;
				DataBuf[1] = bFuseBitsWithApplyedMask;
				DataBuf[2] = 0xFF;
				DataBuf[3] = 0xFF;
				break;
			case 8:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xE0;
				DataBuf[2] = 0x00;
				// Family 8 forces bits 4 and 5, so 0x0F is sent as 0x3F.
				DataBuf[3] = (byte)(bFuseBitsWithApplyedMask | 0x30);
				break;
			}
			return MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false);
		}
		
		/// <summary>
		/// Only families 5, 7, 8 and 9 send a command; the rest return false.
		/// </summary>
		public bool WriteFuseHigh(byte bFuseBitsWithApplyedMask, int iMode)
		{
			byte[] DataBuf = new byte[4];
			switch (iMode) {
			default: return false;
			case 0:
			case 1:
			case 2:
			case 3:
			case 4:
			case 6:
				return false;
			case 5:
			case 7:
			case 9:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xA8;
				DataBuf[2] = 0x00;
				DataBuf[3] = bFuseBitsWithApplyedMask;
				break;
			case 8:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xA8;
				DataBuf[2] = 0x00;
				// Family 8 keeps only the low three bits of the input, so 0x05 becomes 0xFD.
				DataBuf[3] = (byte)(bFuseBitsWithApplyedMask | 0xF8);
				break;
			}
			return MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false);
		}
		
		/// <summary>
		/// Only families 5 and 7 send a command; every other value returns false.
		/// </summary>
		public bool WriteFuseExtended(byte bFuseBitsWithApplyedMask, int iMode)
		{
			byte[] DataBuf = new byte[4];
			switch (iMode) {
			default: return false;
			case 0:
			case 1:
			case 2:
			case 3:
			case 4:
			case 6:
			case 8:
			case 9:
				return false;
			case 5:
			case 7:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xA4;
				DataBuf[2] = 0x00;
				DataBuf[3] = bFuseBitsWithApplyedMask;
				break;
			}
			return MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false);
		}
		
		/// <summary>
		/// Has no case for family 0, which falls to default and returns false. Families 1, 2 and 4
		/// OR in 0xE0, families 3 and 6 keep only bits 1 and 2 through 0xF9, families 5, 8 and 9 OR
		/// 0xC0 into the fourth byte, and family 7 sends the value unchanged.
		/// </summary>
		public bool WriteLockBits(byte bLockBitsWithApplyedMask, int iMode)
		{
			byte[] DataBuf = new byte[4];
			switch (iMode) {
			default: return false;
			case 1:
			case 2:
			case 4:
				DataBuf[0] = 0xAC;
				DataBuf[1] = (byte)(bLockBitsWithApplyedMask | 0xE0);
				DataBuf[2] = 0xFF;
				DataBuf[3] = 0xFF;
				break;
			case 3:
			case 6:
				DataBuf[0] = 0xAC;
				DataBuf[1] = (byte)(bLockBitsWithApplyedMask | 0xF9);
				DataBuf[2] = 0xFF;
				DataBuf[3] = 0xFF;
				break;
			case 5:
			case 8:
			case 9:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xE0;
				DataBuf[2] = 0xFF;
				DataBuf[3] = (byte)(bLockBitsWithApplyedMask | 0xC0);
				break;
			case 7:
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0xE0;
				DataBuf[2] = 0x00;
				DataBuf[3] = bLockBitsWithApplyedMask;
				break;
			}
			return MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false);
		}
		
		#endregion
		/// <summary>
		/// Waits 10 ms before and after the write. Any iPos other than 1, 2 or 7 falls through to
		/// the low fuse. If the second wait fails, the method returns false without logging a
		/// result.
		/// </summary>
		public bool WriteFUSELOCKBits(byte bData, int FusesLockType, int iPos)
		{
			bool bSuc = false;
			
			if (!WaitProgramReady(10)) return false;
			switch (iPos) {
			default:
			case 0:
				ReportLog("Write FUSE LOW...");
				bSuc = WriteFuseLow(bData, FusesLockType);
				break;
			case 1:
				ReportLog("Write FUSE High...");
				bSuc = WriteFuseHigh(bData, FusesLockType);
				break;
			case 2:
				ReportLog("Write FUSE Extended...");
				bSuc = WriteFuseExtended(bData, FusesLockType);
				break;
			case 7:
				ReportLog("Write LOCKBITS...");
				bSuc = WriteLockBits(bData, FusesLockType);
				break;
			}
			if (!WaitProgramReady(10)) return false;
			
			ReportProcessState(bSuc);
			
			return bSuc;
		}
		
		/// <summary>
		/// Has the same iPos dispatch as the write, with unknown values reading the low fuse. There
		/// are no settle delays, because only reads are sent.
		/// </summary>
		public bool ReadFUSELOCKBits(ref byte bData, int FusesLockType, int iPos)
		{
			bool bSuc = false;
			
			switch (iPos) {
			default:
			case 0:
				ReportLog("Reading FUSE LOW...");
				bSuc = ReadFuseLow(ref bData, FusesLockType);
				break;
			case 1:
				ReportLog("Reading FUSE High...");
				bSuc = ReadFuseHigh(ref bData, FusesLockType);
				break;
			case 2:
				ReportLog("Reading FUSE Extended...");
				bSuc = ReadFuseExtended(ref bData, FusesLockType);
				break;
			case 7:
				ReportLog("Reading LOCKBITS...");
				bSuc = ReadLockBits(ref bData, FusesLockType);
				break;
			}
			
			ReportProcessState(bSuc);
			
			return bSuc;
		}
		
		/// <summary>
		/// When no box is assigned, every log and state call returns at once, so iLogPos also stops
		/// advancing.
		/// </summary>
		public void AssignTextbox(RichTextBox rt) { _textbox = rt; }
		/// <summary>
		/// Polls up to 32 times, sleeping 20 ms before each poll, so it waits about 640 ms at most.
		/// It returns true when bit 0 clears and also when the polls run out; only a failed
		/// transfer gives false.
		/// </summary>
		public bool ReadRDY_nBSY()
		{
			byte[] DataBuf = new byte[4];
			
			int i = 32;
			
			while (i-- != 0) {
				System.Threading.Thread.Sleep(20);
				
				DataBuf[0] = 0xF0;
				DataBuf[1] = 0;
				DataBuf[2] = 0;
				DataBuf[2] = 0xFF;
				
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return false;
				
				// The loop ends as soon as bit 0 of the reply is clear: a set bit 0 means busy.
				if ((DataBuf[3] & 0x01) == 0x00) break;
			}
			
			return true;
		}
		/// <summary>
		/// A positive iDelay is a fixed sleep that always succeeds; zero or a negative value
		/// switches to busy polling with ReadRDY_nBSY.
		/// </summary>
		public bool WaitProgramReady(int iDelay)
		{
			if (iDelay > 0) { System.Threading.Thread.Sleep(iDelay); return true; } else { return ReadRDY_nBSY(); }
		}
		
		/// <summary>
		/// Sends 0xAC 0x80 0xFF with the fourth byte left at 0, then waits as
		/// WaitProgramReady(iDelay) decides. The wait is skipped when the transfer fails.
		/// </summary>
		public bool SpiERASECMD(int iDelay)
		{
			byte[] DataBuf = new byte[4];
			bool bSuc = false;
			
			DataBuf[0] = 0xAC;
			DataBuf[1] = 0x80;
			DataBuf[2] = 0xFF;
				
			bSuc = MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false);
			if (bSuc) return WaitProgramReady(iDelay);
			
			return bSuc;
		}
		
		/// <summary>
		/// Sends the same probe as InitiateMCUAccess without resetting the target, and judges the
		/// answer only by the echo in the third byte.
		/// </summary>
		public int SpiCheckMCUAnswer()
		{
			byte[] DataBuf = new byte[4];
			
			DataBuf[0] = 0xAC;
			DataBuf[1] = 0x53;
			DataBuf[2] = 0xFF;
		
			if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, false)) return -1;   // ERROR
			if (DataBuf[2] != 0x53) return 0;                              // NO_MCU_DETECTED
		
			return 1;                                                    // MCU_DETECTED
		}
		
		/// <summary>
		/// Resets iModePos to AVR mode and starts the log afresh unless bNoResetCounts is set. A
		/// value of 0 for iStabDelay means 200 ms. The loop runs at most twice: it enables the UIO
		/// pins, resets the target for the current mode and sends 0xAC 0x53 0xFF 0xFF.
		/// </summary>
		public bool InitiateMCUAccess(bool bSPIBit, int iStabDelay, bool bNoResetCounts)
		{
			if (!bNoResetCounts)
				iLogPos = 0;
			
			iModePos = 0;
			if (iStabDelay == 0) iStabDelay = 200;
			if (_textbox != null && !bNoResetCounts) _textbox.Clear();
			
			if (DevConnectedNum == uint.MaxValue) return false;

			byte[] DataBuf;

			do {
				if (!MegaSpiEnable(DevConnectedNum)) return false;
			
				// Each mode has its own reset sequence, so a retry in AT89 mode repeats the enable
				// and uses the AT89 reset.
				if (iModePos == 0) if (!SpiResetMega(DevConnectedNum, iStabDelay)) return false;
				if (iModePos != 0) if (!SpiReset89s(DevConnectedNum)) return false;
				
				if (iModePos == 0) { ReportLog("Try to enable AT90/ATMEGA/ATtiny programming mode..."); 
				               } else { ReportLog("Try to enable AT89 programming mode..."); } 
				
				DataBuf = new byte[8];
				DataBuf[0] = 0xAC;
				DataBuf[1] = 0x53;
				DataBuf[2] = 0xFF;
				DataBuf[3] = 0xFF;
				if (!MegaSpiOutInData(DevConnectedNum, 4, DataBuf, bSPIBit)) {ReportProcessState(false); return false; }
				// In AVR mode a 0x53 echo in the third byte ends the probe; otherwise iModePos
				// moves to 1 and the loop tries again. The AT89 pass always breaks out and is
				// checked below.
				if (DataBuf[2] == 0x53 || iModePos != 0) {
					break;
				} else {
					iModePos++;
					ReportProcessState(" No MCU Detected!");
				}
			} while (true);
			// AT89 mode is accepted only when the fourth reply byte is 0x69; iModePos stays 1 even
			// when this check fails.
			if (DataBuf[3] != 0x69 && iModePos == 1) { ReportProcessState(" No MCU Detected!"); return false; }
			
			ReportProcessState(true);
			
			return true;
		}
		
		/// <summary>
		/// Returns the three signature bytes read with indexes 0, 1 and 2 after a successful probe,
		/// or null if the probe or any read fails.
		/// </summary>
		public byte[] ReadMCUID(bool bSPIBit, int iStabDelay, bool bNoResetCounts = false)
		{
			byte[] ResultID = new byte[3];
			
			if (!InitiateMCUAccess(bSPIBit, iStabDelay, bNoResetCounts)) return null;
			
			ReportLog("Read signature Bytes...");
			
			for (int i = 0; i < 3; i++) {
				if (!ReadSingatureByte(ref ResultID[i], (byte)i, bSPIBit)) { ReportProcessState(false); return null; }
			}
			
			ReportProcessState(true);
			
			return ResultID;
		}
		
		/// <summary>
		/// Adds a newline and advances the step counter, so the next ReportLog line gets the next
		/// number.
		/// </summary>
		public string ReportProcessStateString(string szText)
		{
			iLogPos++;
			return szText + "\n";
		}
		
		/// <summary>
		/// Finishes the current log line. With no textbox it returns before the counter moves.
		/// </summary>
		public void ReportProcessState(string szText)
		{
			if (_textbox == null) return;
			_textbox.AppendText(ReportProcessStateString(szText));
		}
		
		/// <summary>
		/// Appends " OK." or " ERROR." after the step text written by ReportLog.
		/// </summary>
		public void ReportProcessState(bool bState)
		{
			if (_textbox == null) return;
			ReportProcessState(bState ? " OK." : " ERROR.");
		}
		
		/// <summary>
		/// Starts a log line without a newline; the matching ReportProcessState call completes it.
		/// For example, with iLogPos at 0 the line reads "1. Enable CH341 SPI interface... OK.".
		/// </summary>
		public void ReportLog(string szText)
		{
			if (_textbox == null) return;
			_textbox.AppendText(DeligateString(szText));
		}
		
		/// <summary>
		/// Prefixes the text with the one-based number of the step in progress.
		/// </summary>
		public string DeligateString(string szText)
		{
			return string.Format("{0}. {1}", iLogPos + 1, szText);
		}
		
		/// <summary>
		/// Packs the status and open flag into event arguments and raises CH341StatusChangedEvent
		/// with a null sender.
		/// </summary>
		public void NotifyStatusChanged(uint iEventStatus, bool bDevOppened)
		{
   			CH341StatusChangedEventArgs e = new CH341StatusChangedEventArgs();
            		e.iEventStatus = iEventStatus;
            		e.iDeviceOpened = bDevOppened;
            		CH341StatusChangedEvent?.Invoke(null, e);
		}

		public event EventHandler<CH341StatusChangedEventArgs> CH341StatusChangedEvent;

		/// <summary>
		/// Raises the same event as NotifyStatusChanged, but with this instance as the sender.
		/// </summary>
		protected virtual void OnCH341StatusChanged(CH341StatusChangedEventArgs e)
		{
			CH341StatusChangedEvent?.Invoke(this, e);
		}

		#region SPI Processing
		/// <summary>
		/// Closes the device only when one is open, then restores the sentinel so IsDeviceOppened
		/// reads false.
		/// </summary>
		private void CloseProcess()
		{
			if (DevConnectedNum != uint.MaxValue) { Close(DevConnectedNum); DevConnectedNum = uint.MaxValue; }
		}
		/// <summary>
		/// Closes any open device first, then always opens index 0. A failed open leaves
		/// DevConnectedNum at the sentinel.
		/// </summary>
		private void OpenProcess()
		{
			CloseProcess();
			DevConnectedNum = 0;
			if (!Open(DevConnectedNum)) DevConnectedNum = uint.MaxValue;
		}
		/// <summary>
		/// Device-notify handler: arrival reopens index 0 and removal closes it. Any other code,
		/// including REMOVE_PEND, is ignored, and the method always returns true.
		/// </summary>
		public bool NotifyRoutine(uint iEventStatus)
		{
			if (iEventStatus == CH341_DEVICE_ARRIVAL) OpenProcess(); else
               		if (iEventStatus == CH341_DEVICE_REMOVE) CloseProcess();
			return true;
		}

		/// <summary>
		/// The native registration returns 0 on failure, which becomes false here.
		/// </summary>
		public bool SetDeviceNotify(uint iIndex, byte[] iDeviceID, mPCH341_NOTIFY_ROUTINE iNotifyRoutine)
    		{
       			if (CH341SetDeviceNotify(iIndex, iDeviceID, iNotifyRoutine) == 0) return false;
       			return true;
    		}
		
		public void Close(uint iIndex)
		{
			CH341CloseDevice(iIndex);
		}
		#endregion
		
		/// <summary>
		/// Sends one UIO stream of six bytes (the opener, an output opcode, three setting bytes and
		/// the end marker) to set up the pins for bit-banging. It runs at the start of every
		/// InitiateMCUAccess pass.
		/// </summary>
		public bool MegaSpiEnable(uint index)
		{
			byte[] DataBuf = new byte[ 32 ];
			uint[] iLength = new uint[ 1 ];
			
			DataBuf[ iLength[0]++ ] = mCH341A_CMD_UIO_STREAM; 
			DataBuf[ iLength[0]++ ] = mCH341A_CMD_UIO_STM_OUT;
			DataBuf[ iLength[0]++ ] = 0x69;
			DataBuf[ iLength[0]++ ] = 0x6F;
			DataBuf[ iLength[0]++ ] = 0xE0;
			DataBuf[ iLength[0]++ ] = mCH341A_CMD_UIO_STM_END; 
			
			ReportLog("Enable CH341 SPI interface...");
			bool bSuc = CH341WriteData(index, DataBuf, iLength);
			ReportProcessState(bSuc);
			return bSuc;
		}
	
		/// <summary>
		/// Drives the UIO outputs with only bit 0x01 set (0x81 is the output opcode 0x80 plus 0x01)
		/// and waits iStabDelay. If that write succeeds, it drives every output bit low and waits
		/// iStabDelay again, so the method takes at least one delay period.
		/// </summary>
		public bool SpiResetMega(uint index, int iStabDelay)
		{					
			bool bSuc;
			byte[] DataBuff = new byte[32];		  
			uint[] iLength = new uint[1];
		
			ReportLog("Process device reset...");
		
			iLength[0] = 0; 
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STREAM;
			DataBuff[iLength[0]++] = 0x81;
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_END; 
			bSuc = CH341WriteData(index, DataBuff,  iLength);
			System.Threading.Thread.Sleep(iStabDelay);
		
			if (bSuc) {
				iLength[0] = 0;
				DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STREAM;
				DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_OUT;                                       
				DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_END;
	                        
				bSuc = CH341WriteData(index, DataBuff,  iLength);
				System.Threading.Thread.Sleep(iStabDelay);
			}
			
			ReportProcessState(bSuc);

			return bSuc; 
		}
		
		/// <summary>
		/// Sends the direction opcode with no bits set to device DevConnectedNum, then sleeps
		/// iStabDelay whatever the result.
		/// </summary>
		public bool SpiMCUFree(int iStabDelay)
		{
			byte[] DataBuff = new byte[32];		  
			uint[] iLength = new uint[1];
				
			iLength[0] = 0; 
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STREAM;
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_DIR;
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_END; 
			bool bSuc = CH341WriteData(this.DevConnectedNum, DataBuff,  iLength);
			System.Threading.Thread.Sleep(iStabDelay);
			return bSuc;
		}
		
		/// <summary>
		/// Uses the same two-step pattern as the AVR reset, but with fixed delays: outputs 0x02 for
		/// 20 ms, then 0x03 for 100 ms.
		/// </summary>
		public bool SpiReset89s(uint index)
		{
			bool bSuc;
			byte[] DataBuff = new byte[ 32 ];		  
			uint[] iLength = new uint[ 1 ];
		
			ReportLog("Process device reset...");
		
			iLength[0] = 0;                     
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STREAM;
			DataBuff[iLength[0]++] = 0x82;
			DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_END; 
			bSuc = CH341WriteData( index, DataBuff,  iLength ); 
			System.Threading.Thread.Sleep( 20 );
			
			if (bSuc) {
				iLength[0] = 0;
				DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STREAM;
				DataBuff[iLength[0]++] = 0x83;                                       
				DataBuff[iLength[0]++] = mCH341A_CMD_UIO_STM_END;
				bSuc = CH341WriteData( index, DataBuff,  iLength ); 
				System.Threading.Thread.Sleep( 100 );
			}
			
			ReportProcessState(bSuc);
			
			return bSuc;
		}

		// Process single state of Output BIT for Programming Algorithm
		private void ProcessOneBit( bool BitVal, byte[] DataBuf, ref uint k, bool bLastBit = false)
		{
			// Each bit adds six stream bytes: clock low, wait, clock high, wait, sample, clock
			// low. In AT89 mode the first and last bits of a packet add two more bytes.
			byte bTmp = (byte)( BitVal ? 0x20 : 0x00 );

			// In AT89 mode bit 0x01 is held high, and an extra clock-low step is sent before the
			// first bit of a packet (k == 1, right after the UIO stream opener) and before the last bit.
			if ( iModePos != 0 ) {
				bTmp |= 0x01;                                         // set latch for AT89	
				if (bLastBit) bTmp |= 0x02;                           // for last bit send CMD
				if (k == 1 || bLastBit) {
					DataBuf[k++] = (byte)( mCH341A_CMD_UIO_STM_OUT | bTmp );          // set clock down
		  			DataBuf[k++] = (byte)( mCH341A_CMD_UIO_STM_US | DELAY_US );      // wait
				}
			}
			
			DataBuf[k++] = (byte)( mCH341A_CMD_UIO_STM_OUT | bTmp );              // set clock down
			DataBuf[k++] = (byte)( mCH341A_CMD_UIO_STM_US | DELAY_US );          // wait

			DataBuf[k++] =(byte)(mCH341A_CMD_UIO_STM_OUT | bTmp | 0x08);      	 // set clock up
			DataBuf[k++] =(byte)(mCH341A_CMD_UIO_STM_US | DELAY_US);            // wait
			
			// The input is sampled while the clock is high; MegaSpiOutInData later keeps bit 7 of
			// each sampled byte.
			DataBuf[k++] = mCH341A_CMD_UIO_STM_IN;                               // read input
	  
			DataBuf[k++] = (byte)( mCH341A_CMD_UIO_STM_OUT | bTmp );             // set clock down

		}

		/// <summary>
		/// Loads uiWordSize words into the page buffer, sending the low byte with 0x40 and the high
		/// byte with 0x48 at word offset i. Source bytes come from bData[uiIndex + 2i] and
		/// bData[uiIndex + 2i + 1], and bytes past the end of the list are sent as 0xFF.
		/// WriteFLASHPage must follow to commit the page.
		/// </summary>
		public bool LoadFLASHPage(List<byte> bData, uint uiIndex, uint uiWordSize, bool SpiBit)
		{
			byte[] DataBuf = new byte[4];
			int n = 0;
			
			for (uint i = 0; i < uiWordSize; i++ ) {
		  		DataBuf[0] = 0x40;
		  		DataBuf[1] = (byte)(i >> 8);
		  		DataBuf[2] = (byte)i;

				// With uiIndex 128 and i 3, the low byte comes from index 134 and the high byte
				// from index 135.
				n = (int)((i << 1) + uiIndex); DataBuf[3] = (n >= bData.Count ? (byte)0xFF : bData[n] );

		  		if ( !MegaSpiOutInData( DevConnectedNum, 4, DataBuf, SpiBit ) ) return false; 
		  		
				DataBuf[0] = 0x48;
		  		DataBuf[1] = (byte)(i >> 8);
		  		DataBuf[2] = (byte)i;

				n = (int)((i << 1)+1 + uiIndex);  DataBuf[3] = (n >= bData.Count ? (byte)0xFF : bData[n] );

		  		if ( !MegaSpiOutInData( DevConnectedNum, 4, DataBuf, SpiBit ) ) return false; 
			}
			
			return true;
		}
		
		/// <summary>
		/// Sends 0x4C with the 16-bit page address split across bytes two and three, then waits as
		/// iPageWriteDelay decides.
		/// </summary>
		public bool WriteFLASHPage(uint uiPageAddress, int iPageWriteDelay, bool SpiBit)
		{
		 	byte[] DataBuf = new byte[4];

			DataBuf[0] = 0x4C;
		  	DataBuf[1] = (byte)( uiPageAddress >> 8);
		  	DataBuf[2] = (byte)uiPageAddress;
		  	DataBuf[3] = 0xFF;
			
		  	if ( !MegaSpiOutInData( DevConnectedNum, 4, DataBuf, SpiBit ) ) return false; 

		  	return WaitProgramReady(iPageWriteDelay);
		}
		
		/// <summary>
		/// Writes flash one byte at a time, waiting after each byte it sends. Source indexing is
		/// the same as in LoadFLASHPage.
		/// </summary>
		public bool WriteFLASH(List<byte> bData, uint uiIndex, uint uiAddress, uint uiWordSize, int iByteWriteDelay, bool SpiBit)
		{
			byte[] DataBuf = new byte[ 4 ];
			int n = 0;
			
			// In AT89 mode the word address becomes a byte address: word 0x10 starts at byte 0x20,
			// its high byte goes to 0x21, and the next word starts at 0x22.
			if ( iModePos != 0 ) uiAddress <<= 1;
			
			for (uint i = 0; i < uiWordSize; i++ ) {  
		  		DataBuf[0] = 0x40;
				DataBuf[1] = (byte)(uiAddress >> 8);
				DataBuf[2] = (byte)uiAddress;

				n = (int)((i << 1) + uiIndex ); 	DataBuf[3] = (n >= bData.Count ? (byte)0xFF : bData[n] );
				
				
				// Bytes equal to 0xFF, including padding past the end of the list, are skipped
				// entirely: no transfer and no wait.
				if (DataBuf[3] != 0xFF)
				{
					if ( !MegaSpiOutInData( DevConnectedNum, 4, DataBuf, SpiBit ) ) return false; 
					if ( !WaitProgramReady(iByteWriteDelay)) return false;
				}
				
				// AVR mode writes the high byte with 0x48 at the same word address. AT89 mode uses
				// 0x40 again at the next byte address.
				if ( iModePos != 0 ) { DataBuf[0] = 0x40; uiAddress++; } else { DataBuf[0] = 0x48; }
				DataBuf[1] = (byte)(uiAddress >> 8);
				DataBuf[2] = (byte)uiAddress;
				n = (int)((i << 1) +1 + uiIndex );     DataBuf[3] = (n >= bData.Count ? (byte)0xFF : bData[n] );

				if (DataBuf[3] != 0xFF)
				{
					if ( !MegaSpiOutInData( DevConnectedNum, 4, DataBuf, SpiBit ) ) return false; 
					if ( !WaitProgramReady(iByteWriteDelay)) return false;
				}
				
				uiAddress++;
			}
			
			return true;
		}
		
		/// <summary>
		/// Writes every byte, 0xFF included, with 0xC0 at consecutive addresses, and waits after
		/// each one. Indexes past the end of the list are sent as 0xFF.
		/// </summary>
		public bool WriteEEP(List<byte> bData, uint uiIndex, uint uiAddress, uint uiByteSize, int iByteWriteDelay, bool SpiBit)
		{
			byte[] DataBuf = new byte[ 4 ];
			int n = 0;
			
			for ( uint i = 0; i < uiByteSize; i++ ) {		                      		/* write EEPROM */

		  		DataBuf[0] = 0xC0;
		  		DataBuf[1] = (byte)(uiAddress >> 8);
		  		DataBuf[2] = (byte)uiAddress;
		  		
		  		n = (int)(i + uiIndex); DataBuf[3] = (n >= bData.Count ? (byte)0xFF : bData[n] );
		  		
				if ( !MegaSpiOutInData( DevConnectedNum, 4, DataBuf, SpiBit ) ) return false; 
				if ( !WaitProgramReady(iByteWriteDelay)) return false;

		  		uiAddress++;
			} 

			return true;
		}
		
		/// <summary>
		/// Mirrors WriteFLASH: it uses 0x20 for the low byte, and 0x28 for the high byte in AVR
		/// mode or 0x20 at the next byte in AT89 mode. bData must hold at least uiIndex + 2 *
		/// uiWordSize bytes.
		/// </summary>
		public bool ReadFLASHBytes(byte[] bData, uint uiIndex, uint uiAddress, uint uiWordSize, bool SpiBit)
		{
		 	byte[] DataBuf = new byte[4];

			if (iModePos != 0) uiAddress <<= 1;
			
			for (uint i = 0; i < uiWordSize; i++ ) {
		  		
		  		DataBuf[0] = 0x20;
		  		DataBuf[1] = (byte)(uiAddress >> 8);
		  		DataBuf[2] = (byte)uiAddress;
				if ( !MegaSpiOutInData(DevConnectedNum, 4, DataBuf, SpiBit) ) return false;
				
				// The reply byte lands at an even offset from uiIndex, and the high byte follows
				// at the next odd offset.
				bData[(int)((i << 1)+uiIndex)] = DataBuf[3];
		  		
		  		if (iModePos != 0) { DataBuf[0] = 0x20; uiAddress++; } else { DataBuf[0] = 0x28;}
		  		DataBuf[1] = (byte)(uiAddress >> 8);
		  		DataBuf[2] = (byte)uiAddress;
				if ( !MegaSpiOutInData(DevConnectedNum, 4, DataBuf, SpiBit) ) return false;
				
				bData[(int)((i << 1)+1+uiIndex)] = DataBuf[3];
				
				uiAddress++;
			}
			
			return true;
		}
		
		/// <summary>
		/// Reads uiByteSize bytes with 0xA0 from consecutive addresses into bData starting at
		/// uiIndex; the array must be long enough to hold them.
		/// </summary>
		public bool ReadEEPBytes(byte[] bData, uint uiIndex, uint uiAddress, uint uiByteSize, bool SpiBit)
		{
		 	byte[] DataBuf = new byte[4];

			for ( uint i = 0; i < uiByteSize; i++ ) {				/* read EEPROM */
		  		DataBuf[0] = 0xA0;
				DataBuf[1] = (byte)(uiAddress >> 8);
				DataBuf[2] = (byte)uiAddress;
				
				if ( !MegaSpiOutInData( this.DevConnectedNum, 4, DataBuf, SpiBit ) ) return false;
				
				bData[(int)(i+uiIndex)] = DataBuf[3];
				
				uiAddress++;
			} 
			
			return true;
		}
		
		/// <summary>
		/// USB-SPI Data in/out function 
		/// </summary>
		public bool MegaSpiOutInData(uint index, uint OutLen, byte[] DataBuf, bool SpiBit) 
		{	
			// j walks the caller's bytes and s is the write offset into the outgoing stream.
			uint j = 0; 
		    uint i, k, s;
			byte Bt1 = 0; 
			
			// Scratch size is 0x200 (512 bytes). Each output byte uses two 32-byte packets, so
			// OutLen must stay at most 8 or s runs past the end.
			byte[] DataTmp = new byte[ 0x200 ];
			// Used only on the hardware SPI path, as a copy of DataBuf.
			byte[] DataIn = new byte[DataBuf.Length];

			// Bit-banged path: each byte is split into two 4-bit halves, sent MSB first, with each
			// half in its own UIO packet.
			if (!SpiBit) {
				s = 0; j = 0;
				for ( i = 0; i != OutLen; i++ ) {
					int CmdVal = DataBuf[j++];
		      		DataTmp[s++] = mCH341A_CMD_UIO_STREAM;
            
					// CmdVal is an int, so shifted-out bits above bit 7 are ignored by the 0x80
					// test.
					for ( k = 0; k != 4; k++ ) {
			  			ProcessOneBit( ( CmdVal & 0x80 ) == 0x80, DataTmp, ref s, false );
						CmdVal <<= 1;
		    		}
					
		            // Closes this packet's UIO stream.
		            DataTmp[s++] = mCH341A_CMD_UIO_STM_END;
		            // Rounds up to the next 32-byte boundary. An AVR-mode half ends at offset 26,
		            // which moves to 32, and a second half then ends at 64.
		            s += (mCH341_PACKET_LENGTH - 1);
		            s = (uint)(s & (~(mCH341_PACKET_LENGTH - 1)));
		  
		            DataTmp[s++] = mCH341A_CMD_UIO_STREAM;
		  
		            for ( k = 0; k != 4; k++ ) {
		    			ProcessOneBit( ( CmdVal & 0x80 ) == 0x80, DataTmp, ref s, k==3 );
		    			CmdVal <<= 1;
		    		}
		            
		            DataTmp[s++] = mCH341A_CMD_UIO_STM_END;

		            s += (mCH341_PACKET_LENGTH - 1);
		            s = (uint)(s & (~(mCH341_PACKET_LENGTH - 1)));
		    
            	}

				uint[] rlen = new uint[ 1 ]; rlen[0] = 4;
            			
				// The stream is s bytes long, 64 per output byte. The replies overwrite DataTmp
				// from offset 0.
				if ( !CH341WriteRead( index, s, DataTmp, 4, OutLen * 2, rlen, DataTmp ) ) return false;	
	            // Each packet samples four bits, so a full reply is OutLen * 8 sampled bytes; any
	            // other count fails the call.
	            if ( rlen[0] != OutLen * 8 ) return false;
            

				i = 0; s = 0; j = 0;
				// Rebuilds each reply byte from bit 7 of eight sampled bytes, MSB first, writing
				// it over the caller's buffer. For four output bytes, 32 samples become four
				// bytes.
				for ( i = 0; i != OutLen; i++ ) {   
		            
					Bt1 = 0;                                                              
					for ( k = 0; k < 8; k++ ) {                  
						Bt1 <<= 1;                                                
						if ( ( DataTmp[s++] & 0x80 ) == 0x80 ) Bt1++;
					}
					DataBuf[j++] = Bt1;
				}
		
				return true;
			} else {
				// Hardware SPI path. The stream call works on a copy, and the reply is written
				// back into DataBuf.
				DataBuf.CopyTo(DataIn,0);
				if (!CH341StreamSPI4( index, 0, OutLen, DataIn )) return false;
				DataIn.CopyTo(DataBuf,0); return true;
			}
		}
		#region CH341A Programmer open/close functions
		/// <summary>
		/// Chip version read in Open; 0x30 or above turns on _CH341SPIBit.
		/// </summary>
		uint _CH341ChipVer = 0;
		bool _CH341SPIBit = false;

		/// <summary>
		/// Optional log target assigned through AssignTextbox; all logging is skipped while it is
		/// null.
		/// </summary>
		RichTextBox _textbox;

		/// <summary>
		/// Registers the device-notify callback for index 0 through StaticObject. Opening happens
		/// later, through NotifyRoutine or OpenProcess, not here.
		/// </summary>
		public CH341Interface(ProgrammerForm _prgForm)
		{
			StaticObject.AssignInvoker(this, _prgForm);
			SetDeviceNotify(0, StaticObject.iDeviceID, StaticObject.myCallBack);
		}
		
		/// <summary>
		/// Opens device iIndex and returns true whenever the handle is not -1. The results of the
		/// exclusive, stream, pin and delay setup calls are not checked.
		/// </summary>
		public bool Open(uint iIndex)
		{
			handle = CH341OpenDevice(iIndex);
			
			if (handle != new IntPtr(-1)) { 
				CH341SetExclusive(iIndex, 1); 
				_CH341ChipVer = CH341GetVerIC(iIndex); _CH341SPIBit = false; 
				// Chips at version 0x30 or above get hardware SPI: the stream mode is set, the low
				// six D5-D0 bits are set as outputs driven low, and a 4 ms delay is configured.
				if (this._CH341ChipVer >= 0x30) { 
					_CH341SPIBit = true; CH341SetStream( iIndex, 0x81 ); CH341Set_D5_D0( iIndex, 0x3F, 0x00 ); CH341SetDelaymS( iIndex, 4 ); 
				} 
			
				return true; 
			} 
			return false;
		}
		#endregion
		
		/// <summary>
		/// Can be called repeatedly: the flag limits the close to the first call, and a device is
		/// closed only if one is open.
		/// </summary>
		public void Dispose() { 
			if (!disposed)
			{
				CloseProcess();
				disposed = true;
			}
		}
		 // Flag: Has Dispose already been called? 

		 private bool disposed = false; 

		private enum ChipMode : int
		{
			none = 0,
			AT90 = 1,
			ATMEGA = 2,
		}
	}
}
