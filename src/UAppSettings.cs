/*
 * Keeps per-user settings: the folders and file names last used to load and save flash and EEPROM
 * files, a reload flag, and which erase, program and verify steps are selected. Each property
 * reads and writes the inherited settings store under a key equal to its own name. That key must
 * match the property name, because the base class finds settings by property name. Folder getters
 * pass the stored value through DefaultPathReturn, so they return either an existing folder or the
 * assembly's folder. Changes reach disk only when the inherited Save is called.
 */
using System;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace AVRCH341A
{
    /// <summary>
    /// User-scoped settings are stored separately for each Windows user, not in the shared
    /// application configuration.
    /// </summary>
    public class UAppSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Null, empty or no-longer-existing paths, such as a folder deleted since the last
        /// session, fall back to the folder holding the running assembly. The fallback is not
        /// written back, so the stored value stays until a setter replaces it.
        /// </summary>
        private string DefaultPathReturn(string InPath)
        {
            if (InPath == null || !Directory.Exists(InPath))
            {
                // CodeBase is a URI, so Uri.LocalPath first turns it into an ordinary file system
                // path, whose folder is then taken.
                return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            }
            else
            {
                return InPath;
            }
        }

        //--------------------------load only members--------------------------

        [UserScopedSettingAttribute()]
        public string FlashFilePathLoad
        {
            get
            {
                // This setting has no default value attribute, so before anything is stored the
                // getter can see null, which DefaultPathReturn replaces with the assembly folder.
                return DefaultPathReturn((string)(base["FlashFilePathLoad"]));
            }
            set
            {
                base["FlashFilePathLoad"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("")]
        public string FlashFileNameLoad
        {
            get
            {
                // The attribute default makes an unset name an empty string, not null.
                return ((string)(base["FlashFileNameLoad"]));
            }
            set
            {
                base["FlashFileNameLoad"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        public string EepromFilePathLoad
        {
            get
            {
                // The load and save folders are separate settings, so picking a folder for saving
                // leaves this one unchanged.
                return DefaultPathReturn((string)(base["EepromFilePathLoad"]));
            }
            set
            {
                base["EepromFilePathLoad"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("")]
        public string EepromFileNameLoad
        {
            get
            {
                return ((string)(base["EepromFileNameLoad"]));
            }
            set
            {
                base["EepromFileNameLoad"] = value;
            }
        }
        //--------------------------save only members--------------------------

        [UserScopedSettingAttribute()]
        public string FlashFilePathSave
        {
            get
            {
                // Same fallback as the load folders; an empty stored path also falls back, since
                // Directory.Exists is false for it.
                return DefaultPathReturn((string)(base["FlashFilePathSave"]));
            }
            set
            {
                base["FlashFilePathSave"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("")]
        public string FlashFileNameSave
        {
            get
            {
                return ((string)(base["FlashFileNameSave"]));
            }
            set
            {
                base["FlashFileNameSave"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        public string EepromFilePathSave
        {
            get
            {
                return DefaultPathReturn((string)(base["EepromFilePathSave"]));
            }
            set
            {
                base["EepromFilePathSave"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("")]
        public string EepromFileNameSave
        {
            get
            {
                return ((string)(base["EepromFileNameSave"]));
            }
            set
            {
                base["EepromFileNameSave"] = value;
            }
        }
        //--------------------------load save resume--------------------------

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("false")]
        public bool bReloadData
        {
            get
            {
                // The cast unboxes the stored object, so the stored value must be a bool; the
                // attribute gives false for a new user.
                return ((bool)(base["bReloadData"]));
            }
            set
            {
                base["bReloadData"] = value;
            }
        }
        //--------------------------execute cmd selected--------------------------

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("false")]
        public bool bChipErase
        {
            get
            {
                // Chip erase starts unselected, while flash and EEPROM program and verify start
                // selected.
                return ((bool)(base["bChipErase"]));
            }
            set
            {
                base["bChipErase"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("true")]
        public bool bFlashProgramm
        {
            get
            {
                return ((bool)(base["bFlashProgramm"]));
            }
            set
            {
                base["bFlashProgramm"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("true")]
        public bool bFlashVerify
        {
            get
            {
                return ((bool)(base["bFlashVerify"]));
            }
            set
            {
                base["bFlashVerify"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("true")]
        public bool bEepromProgramm
        {
            get
            {
                return ((bool)(base["bEepromProgramm"]));
            }
            set
            {
                base["bEepromProgramm"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("true")]
        public bool bEepromVerify
        {
            get
            {
                return ((bool)(base["bEepromVerify"]));
            }
            set
            {
                base["bEepromVerify"] = value;
            }
        }
        
        [UserScopedSettingAttribute()]
        [DefaultSettingValue("false")]
        public bool bFuseProgramm
        {
            get
            {
                // Fuse and lock steps start unselected, like chip erase.
                return ((bool)(base["bFuseProgramm"]));
            }
            set
            {
                base["bFuseProgramm"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("false")]
        public bool bFuseVerify
        {
            get
            {
                return ((bool)(base["bFuseVerify"]));
            }
            set
            {
                base["bFuseVerify"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("false")]
        public bool bLockProgramm
        {
            get
            {
                return ((bool)(base["bLockProgramm"]));
            }
            set
            {
                base["bLockProgramm"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValue("false")]
        public bool bLockVerify
        {
            get
            {
                return ((bool)(base["bLockVerify"]));
            }
            set
            {
                base["bLockVerify"] = value;
            }

        }
    }
}
