/*
 * Presents one bit field of a fuse or lock byte as a drop-down of named choices in a property grid
 * and writes the chosen choice back into that byte. The constructor takes the settings, the byte's
 * index in FuseLock and a FUSE that supplies the field's mask and an optional list of named
 * values, then derives the field's shift and the list of texts. Converting to text reads the field
 * from the stored byte, and converting from text clears the mask bits and sets the chosen ones.
 * Both directions write to ic.FuseLock directly, never to a private copy of the byte.
 */
using System;
using System.ComponentModel;

namespace AVRCH341A
{
    public class FuseByteTypeConverter : System.ComponentModel.BooleanConverter 
    {
        
       
        string[] sStandartValues;
        public FUSE fValue;
        byte bPos;
        int iShiftVal;
        ICE_SETTINGS ic;
        /// <summary>
        /// Together with GetStandardValuesExclusive returning true, this makes the grid offer only
        /// the texts from GetStandardValues as choices.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            

            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
        /// <summary>
        /// Reads and writes the whole byte at bPos in FuseLock; the conversions change only the
        /// mask bits through it.
        /// </summary>
        public byte bValue
        {
            get { return ic.FuseLock[bPos]; }
            set { ic.FuseLock[bPos] = value; }
        }
        public FuseByteTypeConverter(ref ICE_SETTINGS ic,byte bPos,FUSE fValue)
        {
            this.ic = ic;
            this.bPos = bPos;
            this.fValue = fValue;
            // iShiftVal becomes the index of the lowest set mask bit, used to move enum values
            // into place; for example, mask 0x30 gives 4, and a zero mask leaves it 0.
            for(int i=0;i<8;i++)
            {
                if(((fValue.mask>>i) &0x01)!=0)
                {
                    iShiftVal = i;
                    break;
                }
            }
            // With named values, the list holds their texts in fenum order; otherwise the field is
            // shown as a two-state choice.
            if (fValue.fenum != null)
            {
                sStandartValues = new string[fValue.fenum.Count];
                for (int i = 0; i < fValue.fenum.Count; i++)
                {
                    sStandartValues[i] = fValue.fenum[i].text;
                }
            }
            else
            {
                // Order matters: index 0 is shown when any mask bit is set, index 1 when none is;
                // a set fuse or lock bit is unprogrammed, a cleared one programmed.
                sStandartValues = new string[2];
                sStandartValues[0] = "Unprogrammed";
                sStandartValues[1] = "Programmed";
            }
          
          
        }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
           return new StandardValuesCollection(sStandartValues);
        }
        public override bool CanConvertFrom(ITypeDescriptorContext context,Type sourceType)
        {
            
            if (sourceType == typeof(string))
            {    
                return true;
            }

               return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context,Type destinationType)
        {
            
            if (destinationType == typeof(string))
            {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
    }
        public object ConvertTo(byte value)
        {

            if (this.fValue.fenum != null)
            {

               // The enum path reads the stored byte, not the argument: with mask 0x30, shift 4
               // and a stored byte of 0x25, iIndex is (0x25 & 0x30) >> 4 = 2, which is then looked
               // for among the val entries.
               int iIndex = (bValue & fValue.mask) >> iShiftVal;
                if (this.fValue.fenum.Count <= 0)
                    return "Count of Enum is ZERO";
                int i;
                for (i = 0; i < this.fValue.fenum.Count; i++)
                {
                    if (this.fValue.fenum[i].val == iIndex)
                    {
                        return  this.fValue.fenum[i].text;
                   
                    }
                }
                // When no entry's val matches, the field is overwritten with the last entry's
                // value and that entry's text is returned, so the byte and the shown text agree
                // afterwards.
                bValue &= (byte)~fValue.mask;
                bValue |= (byte)(this.fValue.fenum[i - 1].val << iShiftVal);
                return this.fValue.fenum[i - 1].text;

            }
            else
            {


                // Without named values the argument decides: any set mask bit sets all mask bits
                // and shows the first text; otherwise all mask bits are cleared and the second
                // text is shown.
                if ((value & fValue.mask) != 0)
                {
                    bValue |= fValue.mask;
                    return sStandartValues[0];
                }
                bValue &= (byte)((~fValue.mask) & 0xff);
                return sStandartValues[1];
            }
             
            
        }
        public override object ConvertTo(ITypeDescriptorContext context,System.Globalization.CultureInfo culture,object value,Type destinationType)
        {
            
            // Only byte values are turned into text here; any other value goes to the base
            // converter.
            if (destinationType == typeof(string)&&value.GetType()==typeof(byte))
            {
                return ConvertTo((byte)value);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
        public override object ConvertFrom(ITypeDescriptorContext context,System.Globalization.CultureInfo culture, object value)
        {
      
            if (value.GetType() == typeof(string))
            {
                string sValue = (string)value;
                if (fValue.fenum != null)
                {
                    for (int i = 0; i < fValue.fenum.Count; i++)
                    {
                        // The text is compared with case ignored; on a match the field is cleared
                        // and the entry's val is shifted into place, so val 1 with shift 4 writes
                        // 0x10 under mask 0x30, and the whole updated byte is returned.
                        if (sValue.Equals(fValue.fenum[i].text, StringComparison.OrdinalIgnoreCase))
                        {
                            bValue &= (byte)~fValue.mask;
                            bValue |= (byte)(fValue.fenum[i].val << iShiftVal);

                            return bValue;
                        }
                    }
                }
                else
                {
                    if (sValue.Equals(sStandartValues[0], StringComparison.OrdinalIgnoreCase))
                    {
                        bValue |= fValue.mask;
                        return bValue;
                    }
                    else if (sValue.Equals(sStandartValues[1], StringComparison.OrdinalIgnoreCase))
                    {
                        bValue &= (byte)~fValue.mask;
                        return bValue;
                    }
                }
                // Text that matches no choice leaves the byte unchanged and returns it as it is.
                return bValue;
            }
            

            return base.ConvertFrom(context, culture, value);
        }
        
    }
    
}
