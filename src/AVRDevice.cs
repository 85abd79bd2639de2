/*
 * Describes one AVR part: its name, speed, memory sizes, three signature bytes, programming
 * parameters, default fuse and lock values, and the bit fields of each fuse and lock byte. A
 * device is filled in one of two ways: the parameterless constructor creates six empty fuse stacks
 * and Parse is then fed XML nodes one at a time, or the reader constructor loads a binary record
 * that Save wrote. The fuse and lock comparisons mask DEFAULTS.FuseLock with the OR of the field
 * masks, so only bits that some field describes are compared. CheckFusesWarning asks the user
 * before a value that matches a warning is written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Windows.Forms;

namespace AVRCH341A
{
	public class AVRDevice
	{
		public String szName;
		public String sSpeed;		
		public int iFlashSize;
		public int iEEPSize;
		/// <summary>
		/// Three bytes when built by the parameterless constructor, filled from the ADDR000 to
		/// ADDR002 signature tags.
		/// </summary>
		public byte[] bSignature;
		public PROGRAMMING ISPInterface;
		public ICE_SETTINGS DEFAULTS;
		public LOCKBits LB;
		/// <summary>
		/// Indexed by fuse byte position; the same index selects the byte in DEFAULTS.FuseLock and
		/// in the arrays passed to IsFusesEqual.
		/// </summary>
		public List<FUSESStack> FUSES;
		/// <summary>
		/// Enumerators from an NVM module that matched no field when parsed; AddFuse looks them up
		/// by name for fields that come later.
		/// </summary>
		public List<FreeFUSEEnum> FreeEnumerator;
		public List<FUSE> FLOCKBITS;
		
		/// <summary>
		/// Both constructors call this before anything else, because Load and Parse append to these
		/// lists and set members on these objects.
		/// </summary>
		void AllocateDataArrays()
		{
			FUSES = new List<FUSESStack>();
			FLOCKBITS = new List<FUSE>();
			ISPInterface = new PROGRAMMING();
			LB = new LOCKBits();
			DEFAULTS = new ICE_SETTINGS();
			FreeEnumerator = new List <FreeFUSEEnum>();			
		}
		
		/// <summary>
		/// The field order here must match Load exactly, since the record carries no tags. Each
		/// list is written as a UInt16 count followed by its items, and a zero count is still
		/// written so Load can read it. DEFAULTS must be set before this is called.
		/// </summary>
		public void Save(ExBinaryWriter bw)
		{
			bw.Write( szName );
			bw.Write( sSpeed );
			bw.Write( iFlashSize );
			bw.Write( iEEPSize );
			ArrayHelper.SaveBytesArray( bw, bSignature );
			ISPInterface.Save( bw );
			DEFAULTS.Save( bw );
			LB.Save( bw );
			
			int iStackNum = FUSES.Count;			
			if( iStackNum > 0 )
			{
				bw.Write( (UInt16)(iStackNum) );
				for( int i=0; i<iStackNum; i++ )
					FUSES[i].Save( bw );					
			}
			else bw.Write( (UInt16)(0) );
			

			iStackNum = FLOCKBITS.Count;
			if( iStackNum > 0 )
			{
				bw.Write( (UInt16)(iStackNum) );
				for( int i=0; i<iStackNum; i++ )
					FLOCKBITS[i].Save( bw );					
			}
			else bw.Write( (UInt16)(0) );			
		}
		
		/// <summary>
		/// Items are appended, so the lists should be empty, as they are when called from the
		/// reader constructor. A stored EEPROM size of zero or less forces the EEPROM page size to
		/// 0 at the end, whatever value ISPInterface.Load read.
		/// </summary>
		public void Load(ExBinaryReader br)
		{
			szName = br.ReadString();
			sSpeed = br.ReadString();
			iFlashSize = br.ReadInt32();
			iEEPSize = br.ReadInt32();
			bSignature = ArrayHelper.LoadBytesArray( br );
			ISPInterface.Load( br );
			DEFAULTS.Load( br );
			LB.Load( br );
			

			int iStackNum = br.ReadUInt16();
			
			if( iStackNum > 0 )
			{
				for( int i=0; i<iStackNum; i++ )
				{
					FUSES.Add( new FUSESStack(br) );
				}				
			}

			iStackNum = br.ReadUInt16();

			if( iStackNum > 0 )
			{
				for( int i=0; i<iStackNum; i++ )
				{
					FLOCKBITS.Add( new FUSE(br) );
				}				
			}
			
			if( iEEPSize <= 0)			
					ISPInterface.iEepromPageSize = 0;			
		}
		
		public AVRDevice(ExBinaryReader br)
		{
			AllocateDataArrays();			
			Load( br );
		}
		
		/// <summary>
		/// The six stacks sit at positions 0 to 5, matching the FUSEBYTE0 to FUSEBYTE5 registers
		/// that Parse writes into by index.
		/// </summary>
		public AVRDevice()
		{
			AllocateDataArrays();			
			// Left to the file's DEFAULT_SETTINGS; LoadDevice gives FF defaults when there are none.
			DEFAULTS = null;

			FUSES.Add( new FUSESStack("0") );
			FUSES.Add( new FUSESStack("1") );
			FUSES.Add( new FUSESStack("2") );
			FUSES.Add( new FUSESStack("3") );
			FUSES.Add( new FUSESStack("4") );
			FUSES.Add( new FUSESStack("5") );
			bSignature = new byte[3];			
		}
		

		
		/// <summary>
		/// Only the first warning whose masked default fuse byte matches is shown, and the user's
		/// Yes or No becomes the result. With no matching warning the result is true. Example: mask
		/// 0x80, warning value 0x00, fuse byte 0x7F gives 0x7F &amp; 0x80 = 0x00, so the question
		/// is shown.
		/// </summary>
		public bool CheckFusesWarning()
		{
			if( ISPInterface.sFUSEWarnings.Count > 0 )
			{
				foreach( FUSEWarning FW in ISPInterface.sFUSEWarnings )
				{				
					//This checks if FUSE byte under conciderration contains value set on warning list
					//If does we are showing up warning with question .. do you realy want to wipe that byte out ??
					if( (DEFAULTS.FuseLock[FW.bFusePos] & FW.bFuseMask) == FW.bWarningValue ) 
					{
						if( System.Windows.Forms.MessageBox.Show( FW.text+"\n\n Write this value anyway?" , "Warning", System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Warning ) == DialogResult.Yes )
						{ return true; }
						else
						{ return false; }
						
					}
				}
			}
			return true;
		}
		

		/// <summary>
		/// Strips one leading "0x" or "$" so the text can be passed to Convert.ToByte with base 16:
		/// "0x1E" and "$1E" both give "1E", and "1E" is returned unchanged.
		/// </summary>
		public string ExtractValidTextForValue( string Value )
		{
		    if( Value.StartsWith( "0x", StringComparison.CurrentCultureIgnoreCase ) )
		    	return Value.Substring( 2 );
		    if( Value.StartsWith( "$", StringComparison.CurrentCultureIgnoreCase ) )
		    	return Value.Substring( 1 );
		    
		    return Value;
		    
		}
		
		
		public bool IsLockBytePresent()
		{		
			return FLOCKBITS.Count > 0;
		}
			
		public bool IsFuseBytePresent( int iBytePos )
		{
			return FUSES[iBytePos].sFuses.Count > 0;
		}
		
		/// <summary>
		/// ORs the masks of every field in the stack; for masks 0x0F and 0x30 the result is 0x3F.
		/// An empty stack gives 0.
		/// </summary>
		public byte GetFusesMask( int iBytePos )
		{
			byte bMask = 0;
			
			foreach( FUSE bF in FUSES[iBytePos].sFuses )			
				bMask |= bF.mask;
			
			return bMask;			
		}
		
		public byte GetLockMask()
		{
			byte bMask = 0;
			
			foreach( FUSE bF in FLOCKBITS )			
				bMask |= bF.mask;
			
			return bMask;	
		}
		
		/// <summary>
		/// The lock value is read from FuseLock slot 7. When no lock fields exist, the values count
		/// as equal.
		/// </summary>
		public bool IsLockEqual( byte bLocks )
		{
			int iLockByte = 7;
			byte bMask = GetLockMask();
			
			if( IsLockBytePresent() && (DEFAULTS.FuseLock[iLockByte] & bMask) != (bLocks & bMask))
				return false;
			return true;
		}
		
		
		/// <summary>
		/// This and IsFuseReadable return the same flag, which the NoFuseLockRead tag clears.
		/// </summary>
		public bool IsLockReadable()
		{
			return ISPInterface.bFuseLockRead;
		}
		
		public bool IsFuseReadable()
		{
			return ISPInterface.bFuseLockRead;
		}
		
		public bool IsFuseWritable()
		{
			return ISPInterface.bFuseProg;
		}
		
		/// <summary>
		/// Stacks with no fields are skipped, and bFuses needs at least FUSES.Count entries.
		/// Example: default 0x62, read 0xE2, mask 0x7F gives 0x62 on both sides, so they count as
		/// equal.
		/// </summary>
		public bool IsFusesEqual( byte[] bFuses )
		{
			for( int bStack=0; bStack<FUSES.Count; bStack++ )
			{
				byte bMask = GetFusesMask( bStack );								
				if( IsFuseBytePresent( bStack ) && (DEFAULTS.FuseLock[bStack] & bMask) != (bFuses[bStack] & bMask ) )
					return false;
				
			}
			return true;
		}

		
		/// <summary>
		/// Children without attributes, such as text or comment nodes, are skipped. The name, mask
		/// and text attributes must be present. An enum name is resolved only against
		/// FreeEnumerator entries collected before this call, and when several share a name the
		/// last one wins.
		/// </summary>
		void AddFuse(  List < FUSE > Fuses, XmlNode FuseEnumNode )
		{
			foreach(XmlNode FuseEnum in FuseEnumNode )
			{
				if(FuseEnum.Attributes != null )
				{
					FUSE F = new FUSE( FuseEnum.Attributes["name"].Value , FuseEnum.Attributes["mask"].Value , FuseEnum.Attributes["text"].Value );

					if( FuseEnum.Attributes["enum"] != null )
					{
						F.enumname = FuseEnum.Attributes["enum"].Value;
						
						//This is search for free enum list	
						for( int iFreeEnum = 0; iFreeEnum < FreeEnumerator.Count; iFreeEnum++ )
						{							
							if( FreeEnumerator[iFreeEnum].szName == F.enumname )
							{								
								F.fenum = FreeEnumerator[iFreeEnum].sEnums; //Overwrite Enumeration List with one specified in FREE Module
							}														
						}						
					}
					
					Fuses.Add( F );
				}
			}
		}
		
		/// <summary>
		/// Each attributed child supplies one value and text pair, kept in document order.
		/// </summary>
		List < FUSEEnum > ParseEnumerator( XmlNode FuseEnumeratorNode )
		{
			List < FUSEEnum > FEnum = new List < FUSEEnum >();
			
			foreach( XmlNode child in FuseEnumeratorNode.ChildNodes )
			{
				if(child.Attributes != null )
				{
					FEnum.Add( new FUSEEnum( child.Attributes["val"].Value , child.Attributes["text"].Value ) );
				}
			}
			

			return FEnum;
		}
		
		/// <summary>
		/// Every stack is searched, so each stack's first matching field receives its own parsed
		/// copy of the list.
		/// </summary>
		void AssignEnumerator( List < FUSESStack > FusesArrayList, XmlNode FuseEnumNode )
		{
			for( int iStack=0; iStack < FusesArrayList.Count; iStack++ )
			{							
				AssignEnumerator( FusesArrayList[iStack].sFuses , FuseEnumNode ); 							
			}
		}
		
		/// <summary>
		/// Only the first field in the list whose enum name equals the node's name attribute
		/// receives the parsed list; the result reports whether such a field was found.
		/// </summary>
		bool AssignEnumerator( List < FUSE > FusesArrayList, XmlNode FuseEnumNode )
		{			
			for( int i=0; i < FusesArrayList.Count; i++ )
			{													
				if( FuseEnumNode.Attributes["name"].Value == FusesArrayList[i].enumname )
				{
							FusesArrayList[i].fenum = ParseEnumerator( FuseEnumNode );
							return true;
				}							
			}
			return false;
		}

		/// <summary>
		/// Stops at the first stack that contains a matching field.
		/// </summary>
		bool AssignEnumeratorToStack( List < FUSESStack > FusesArrayList, XmlNode FuseEnumNode )
		{
			for( int iStack=0; iStack < FusesArrayList.Count; iStack++ )
			{
				if( AssignEnumerator( FusesArrayList[iStack].sFuses , FuseEnumNode ) )
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Each call handles one node by its tag name, and unknown names are ignored. When the same
		/// setting appears more than once, the value parsed last wins: the flash and EEPROM page
		/// sizes, for example, can come from PROGRAMMING and from STK500_2 blockSize.
		/// </summary>
		public void Parse( XmlNode Node )
		{			
			switch( Node.Name )
			{					
				case "PROGRAMMING":					
					foreach ( XmlNode child in Node.ChildNodes ) 
					{
						switch ( child.Name )
						{
							case "ISPInterface":
								// The ISPInterface tag marks ISP as supported even when it has no
								// children; the No... tags inside it only clear flags.
								ISPInterface.bSupported = true;
								foreach ( XmlNode ISPField in child ) 
								{
									switch( ISPField.Name )
									{
									case "NoFuseProg":
										ISPInterface.bFuseProg = false;
										break;
										
									case "NoFuseLockRead":
										ISPInterface.bFuseLockRead = false;
										break;
										
									case "LockReadMask":
										ISPInterface.lbLockReadMask = ExtractBytesList( ISPField );
										break;
									case "FuseReadMask":
										ISPInterface.lbFuseReadMask = ExtractBytesList( ISPField );
										break;
									case "FuseProgMask":
										ISPInterface.lbFuseProgMask = ExtractBytesList( ISPField );
										break;
										
									case "FuseWarning":
										ISPInterface.sFUSEWarnings.Add( ExtractFuseWarning( ISPField ) );							
										break;										
									}																			
								}
								break;
								
							case "FlashPageSize":
								ISPInterface.iFlashPageSize = int.Parse( child.FirstChild.Value );
								break;									
								
							case "EepromPageSize":
								ISPInterface.iEepromPageSize = int.Parse( child.FirstChild.Value );										
								break;
						}						
					}							
					break;
					
				case "ADMIN":
					foreach( XmlNode child in Node.ChildNodes )
					{
						switch( child.Name )
						{
							case "PART_NAME":
								szName = child.FirstChild.Value;
								break;
							case "SPEED":
								sSpeed = child.FirstChild.Value;
								break;
							case "SIGNATURE":
								// Only tags ADDR000 to ADDR002 are read, as hex with an optional
								// "0x" or "$" prefix; any other child is ignored.
								foreach( XmlNode SIG in child.ChildNodes )
									switch( SIG.Name )
								{
									case "ADDR000":
										bSignature[0] = Convert.ToByte( ExtractValidTextForValue( SIG.FirstChild.Value ) , 16 );
										break;
									case "ADDR001":
										bSignature[1] = Convert.ToByte( ExtractValidTextForValue( SIG.FirstChild.Value ) , 16 );
										break;
									case "ADDR002":
										bSignature[2] = Convert.ToByte( ExtractValidTextForValue( SIG.FirstChild.Value ) , 16 );
										break;
								}
								break;
						}
					}
					break;
					
				case "MEMORY":
					foreach( XmlNode child in Node.ChildNodes)
					{
						switch( child.Name )
						{
							case "PROG_FLASH":
								iFlashSize = int.Parse( child.FirstChild.Value );
								break;
							case "EEPROM":
								iEEPSize = int.Parse( child.FirstChild.Value );
								break;
						}
					}
					break;
					
				case "ICE_SETTINGS":
					foreach( XmlNode child in Node.ChildNodes)
						switch( child.Name )
						{
							case "STK500_2":
								foreach( XmlNode SET in child.ChildNodes )
								{
									if( SET.Name == "IspEnterProgMode" )
										foreach( XmlNode PRM in SET.ChildNodes )
											switch( PRM.Name )
										{
											case "timeout":
												// Timing values are decimal bytes, while pollValue
												// below is hex and may carry a prefix.
												ISPInterface.iTimeout = Convert.ToByte( PRM.FirstChild.Value , 10);
												break;
											case "stabDelay":
												ISPInterface.iStabDelay = Convert.ToByte( PRM.FirstChild.Value , 10);
												break;
											case "pollIndex":
												ISPInterface.iPollIndex = Convert.ToByte( PRM.FirstChild.Value , 10);
												break;
											case "pollValue":
												ISPInterface.iPollValue = Convert.ToByte( ExtractValidTextForValue(PRM.FirstChild.Value) , 16);
												break;
										}
							
									if( SET.Name == "IspChipErase" )
										foreach( XmlNode PRM in SET.ChildNodes )
											if( PRM.Name == "eraseDelay" )
												ISPInterface.iEraseDelay = Convert.ToByte( PRM.FirstChild.Value , 10);												
									
									if( SET.Name == "IspProgramFlash" )
										foreach( XmlNode PRM in SET.ChildNodes )
											switch( PRM.Name )
										{
											case "mode":
												ISPInterface.bFLASHMode = Convert.ToByte( PRM.FirstChild.Value , 16);
												break;
											case "blockSize":
												ISPInterface.iFlashPageSize = Convert.ToInt32( PRM.FirstChild.Value , 10);
												break;
											case "delay":
												ISPInterface.iFLASHDelay = Convert.ToByte( PRM.FirstChild.Value , 10);
												break;
											case "cmd1":
												ISPInterface.bFLASHCMDs[0] = Convert.ToByte( PRM.FirstChild.Value , 16 );
												break;
											case "cmd2":
												ISPInterface.bFLASHCMDs[1] = Convert.ToByte( PRM.FirstChild.Value , 16 );
												break;
											case "cmd3":
												ISPInterface.bFLASHCMDs[2] = Convert.ToByte( PRM.FirstChild.Value , 16 );
												break;
										}						

									if( SET.Name == "IspProgramEeprom" )
										foreach( XmlNode PRM in SET.ChildNodes )
											switch( PRM.Name )
										{
											case "mode":
												ISPInterface.bEEPMode = Convert.ToByte( PRM.FirstChild.Value , 16);
												break;
											case "blockSize":
												ISPInterface.iEepromPageSize = Convert.ToInt32( PRM.FirstChild.Value , 10);
												break;
											case "delay":
												ISPInterface.iEEPDelay = Convert.ToByte( PRM.FirstChild.Value , 10);
												break;
											case "cmd1":
												ISPInterface.bEEPCMDs[0] = Convert.ToByte( PRM.FirstChild.Value , 16 );
												break;
											case "cmd2":
												ISPInterface.bEEPCMDs[1] = Convert.ToByte( PRM.FirstChild.Value , 16 );
												break;
											case "cmd3":
												ISPInterface.bEEPCMDs[2] = Convert.ToByte( PRM.FirstChild.Value , 16 );
												break;

										}		
								}
								break;
								
						case "SIMULATOR":
							foreach(  XmlNode OptBits in child.ChildNodes )
							{
								// A fuse tag that is missing from DEFAULT_SETTINGS stays 0 in the
								// new ICE_SETTINGS, and a later DEFAULT_SETTINGS replaces an
								// earlier one.
								if( OptBits.Name == "DEFAULT_SETTINGS" )
								{
									byte bHigh = 0;
									byte bExtended = 0;
									byte bLow = 0;
									byte bLockBit = 0;
									
									foreach( XmlNode PRM in OptBits.ChildNodes )
										switch( PRM.Name )
									{
											case "HighFuse":
												bHigh = Convert.ToByte( PRM.FirstChild.Value , 16);
												break;
											case "ExtendedFuse":
												bExtended = Convert.ToByte( PRM.FirstChild.Value , 16);
												break;
											case "LowFuse":
												bLow = Convert.ToByte( PRM.FirstChild.Value , 16);
												break;
											case "Lockbit":
												bLockBit = Convert.ToByte( PRM.FirstChild.Value , 16);
												break;
									}
									DEFAULTS = new ICE_SETTINGS( bExtended,bHigh,bLow,bLockBit );
								}
							}
							break;	
							}
					break;
					
			case "registers":
					if( Node.Attributes != null )
					{
					if( Node.Attributes["name"] != null )
					{
						// Only the first child named LOCKBITS is added; the loop stops after it.
						if( Node.Attributes["name"].Value == "NVM_LOCKBITS" ) //Old AVRSTUDIO File Format
						{	
							foreach ( XmlNode child in Node ) 
							{
								if( child.Attributes["name"].Value == "LOCKBITS" )
								{
									AddFuse( FLOCKBITS, child );
									break;
								}
							}
						}
						else
							if( Node.Attributes["name"].Value == "NVM_FUSES" ) //Old AVRSTUDIO File Format
						{	
								foreach ( XmlNode child in Node ) 
								{
									// FUSEBYTE0 to FUSEBYTE5 map to stacks 0 to 5, and each stack
									// takes the register's name.
									if( child.Attributes["name"] != null )
									switch(  child.Attributes["name"].Value )
									{
										case   "FUSEBYTE0" :
											FUSES[0].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[0].sFuses, child );
											break;
											
										case   "FUSEBYTE1" :
											FUSES[1].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[1].sFuses, child );
											break;
											
										case   "FUSEBYTE2" :
											FUSES[2].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[2].sFuses, child );
											break;
											
										case   "FUSEBYTE3" :
											FUSES[3].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[3].sFuses, child );
											break;
											
										case   "FUSEBYTE4" :
											FUSES[4].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[4].sFuses, child );
											break;
											
										case   "FUSEBYTE5" :
											FUSES[5].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[5].sFuses, child );
											break;
									}
								}					
						}
						else
							if( Node.Attributes["name"].Value == "FUSE" ) //New AVRSTUDIO File Format
						{	
								foreach ( XmlNode child in Node ) 
								{
									if( child.Name == "reg" )
									{
									// BYTE0 or LOW go to stack 0, BYTE1 or HIGH to stack 1, and
									// BYTE2 or EXTENDED to stack 2. Other register names are
									// ignored.
									switch(  child.Attributes["name"].Value )
									{
										case   "BYTE0" :
											FUSES[0].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[0].sFuses, child );
											break;
										case   "LOW" :
											FUSES[0].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[0].sFuses, child );
											break;
											
										case   "BYTE1" :
											FUSES[1].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[1].sFuses, child );
											break;
										case   "HIGH" :
											FUSES[1].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[1].sFuses, child );
											break;
										case   "BYTE2" :
											FUSES[2].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[2].sFuses, child );
											break;
										case   "EXTENDED" :
											FUSES[2].szName = child.Attributes["name"].Value;
											AddFuse( FUSES[2].sFuses, child );
											break;
									}
								}
								}					
						}
						else
							if( Node.Attributes["name"].Value == "LOCKBIT" ) //New AVRSTUDIO File Format
						{	
								foreach ( XmlNode child in Node ) 
								{
									// Every reg named LOCKBIT is appended, so several such
									// registers all add their fields to the one lock list.
									if( child.Name == "reg" )
									if( child.Attributes["name"].Value == "LOCKBIT" )
									{
											AddFuse( FLOCKBITS, child );
									}
								}
															
						}						
					}
				}
					break;	
					
				case "LOCKBIT":
					foreach ( XmlNode child in Node.ChildNodes )
					{			
						// Empty elements are skipped, so every branch below can read FirstChild.
						if(child.FirstChild != null )
						switch( child.Name )
						{
							case "TEXT":								
								LB.szText = child.FirstChild.Value;								
								break;
							case "NMB_TEXT":								
								LB.iNumMasks = Convert.ToByte( ExtractValidTextForValue( child.FirstChild.Value ) , 10 );
								break;
							case "NMB_LOCK_BITS":
								LB.iNumBits = Convert.ToByte( ExtractValidTextForValue( child.FirstChild.Value ) ,10 );
								break;
							default:
								// Selects names that sort after "TEXT", such as "TEXT1". The mask
								// entry is added only if MASK, VALUE and TEXT were all found and
								// not empty; MASK and VALUE are read as hex.
								if(  child.Name.CompareTo("TEXT") == 1 )
								{
									string szMASK = "";
									string szVALUE = "";
									string szTEXT = "";																		
									
									foreach( XmlNode LMASK in child.ChildNodes )
									
										switch( LMASK.Name )
									{
										case "MASK":											
											szMASK = LMASK.FirstChild.Value;
											break;											
										case "VALUE":
											szVALUE = LMASK.FirstChild.Value;
											break;
										case "TEXT":
											szTEXT = LMASK.FirstChild.Value;
											break;										
									}
									
									if( szMASK != "" && szVALUE != "" && szTEXT != "" )
									LB.LOCKBitMasks.Add( new FUSEMasks( Convert.ToByte( ExtractValidTextForValue( szMASK ),16),Convert.ToByte( ExtractValidTextForValue( szVALUE ) , 16),szTEXT ) );
									
									
								}
								break;	
						}
					}
					break;
				

					
				// Only enumerators whose parent is a module element are handled. For the NVM
				// class, fuse stacks are tried first, then lock bits, and an enumerator matching
				// neither is kept in FreeEnumerator for fields parsed later.
				case "enumerator":
					if( Node.Attributes != null )
					if( Node.Attributes["name"] != null )
					if( Node.ParentNode.Name == "module" ) //New AVRSTUDIO File format
					{
							switch( Node.ParentNode.Attributes["class"].Value )
							{
								case "FUSE":
									AssignEnumerator( FUSES , Node );
									break;
								case "LOCKBIT":
									AssignEnumerator( FLOCKBITS , Node );
									break;
								case "NVM":
									if( AssignEnumeratorToStack( FUSES , Node ) ) break;
									if( AssignEnumerator( FLOCKBITS , Node ) ) break;									
									FreeEnumerator.Add( new FreeFUSEEnum( Node.Attributes["name"].Value, ParseEnumerator( Node ) ) );
									break;
							}
							break;														
					}				
					break;									
			}		
		}
		
		/// <summary>
		/// Removes spaces, then reads each comma-separated part as hex: "3F, C0" becomes 0x3F and
		/// 0xC0.
		/// </summary>
		public List< byte > ExtractBytesList( XmlNode Node )
		{
			List < byte > Arry = new List < byte >();
			string[] sA = Node.FirstChild.Value.Replace(" ", "").Split(',');			
			
			foreach( string s in sA )
				Arry.Add( Convert.ToByte(s , 16) );
				
			return Arry;
		}
		
		/// <summary>
		/// Splits on commas into three hex bytes and a text, passed to FUSEWarning in that order.
		/// Example: "1,80,00,Text" gives 0x01, 0x80, 0x00 and "Text". Text after a further comma is
		/// dropped.
		/// </summary>
		public FUSEWarning ExtractFuseWarning( XmlNode Node )
		{
			string[] sA = Node.FirstChild.Value.Split(',');			
			
			return new FUSEWarning( Convert.ToByte( sA[0] , 16 ),Convert.ToByte( sA[1] , 16 ),Convert.ToByte( sA[2] , 16 ), sA[3] );
		}
		
		

	}
}
