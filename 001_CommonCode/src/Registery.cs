/*
 * Reads and writes the POS-to-PC link settings in the Windows registry, returning a built-in
 * default whenever a value is missing. The constructor opens or creates the application key and
 * its two subkeys once, and every getter and setter then works on those cached keys. Init_Registry
 * writes defaults for missing values, so later reads find stored entries instead of falling back.
 * Integer settings are stored as DWORDs and read back by parsing their text, so a value replaced
 * by a non-numeric string makes the matching getter throw.
 */
using Microsoft.Win32;
using System.IO;

namespace CommonCode
{
    /// <summary>
    /// Settings live under HKLM\Software\POSPC_SYRINOR. The key and its WSERVICE and WebSERVICE
    /// subkeys are created when absent, which needs write access to that hive.
    /// </summary>
    public class Registery
    {
        private readonly RegistryKey _SoftwareKey;
        private readonly RegistryKey _AppNameKey;

        private readonly RegistryKey _WINSERVICEKey;
        private readonly RegistryKey _WEBSERVICEKey;

        /// <summary>
        /// Software must be opened writable, because CreateSubKey on a key opened read-only throws.
        /// If Software cannot be opened, _AppNameKey and both subkeys stay null and any later
        /// getter or setter on this object throws NullReferenceException.
        /// </summary>
        public Registery()
        {
            _SoftwareKey = Registry.LocalMachine.OpenSubKey("Software", true);
            if (_SoftwareKey != null)
            {
                // CreateSubKey opens the key when it exists and creates it otherwise, so building
                // many Registery objects neither duplicates nor clears it.
                _AppNameKey = _SoftwareKey.CreateSubKey("POSPC_SYRINOR");
            }
            if (_AppNameKey != null)
            {
                _WINSERVICEKey = _AppNameKey.CreateSubKey("WSERVICE");
                _WEBSERVICEKey = _AppNameKey.CreateSubKey("WebSERVICE");
            }
        }


        #region CommunicationType
        public string Get_CommunicationType()
        {
            // The stored text is returned as is; Services compares it case-sensitively with
            // "SERIAL" and "TCP/IP".
            if (_AppNameKey.GetValue("CommunicationType") == null) return "SERIAL";
            return _AppNameKey.GetValue("CommunicationType").ToString();
        }

        public void Set_CommunicationType(string _value)
        {
            _AppNameKey.SetValue("CommunicationType", _value, RegistryValueKind.String);
        }
        #endregion

        #region PC_PORT_Name
        public string Get_PC_PORT_Name()
        {
            if (_AppNameKey.GetValue("PC_PORT_Name") == null) return "COM1";
            return _AppNameKey.GetValue("PC_PORT_Name").ToString();
        }

        public void Set_PC_PORT_Name(string _value)
        {
            _AppNameKey.SetValue("PC_PORT_Name", _value, RegistryValueKind.String);
        }
        #endregion

        #region PC_PORT_BaudRate
        public int Get_PC_PORT_BaudRate()
        {
            if (_AppNameKey.GetValue("PC_PORT_BaudRate") == null) return 9600;
            // A DWORD comes back as a boxed int whose ToString gives plain digits, which int.Parse
            // reads; a string value such as "9600" also parses, but "fast" throws FormatException.
            return int.Parse(_AppNameKey.GetValue("PC_PORT_BaudRate").ToString());
        }

        public void Set_PC_PORT_BaudRate(int _value)
        {
            _AppNameKey.SetValue("PC_PORT_BaudRate", _value, RegistryValueKind.DWord);
        }
        #endregion

        #region POS_IP
        public string Get_POS_IP()
        {
            if (_AppNameKey.GetValue("POS_IP") == null) return "192.168.0.1";
            return _AppNameKey.GetValue("POS_IP").ToString();
        }

        public void Set_POS_IP(string _value)
        {
            _AppNameKey.SetValue("POS_IP", _value, RegistryValueKind.String);
        }
        #endregion

        #region POS_PORT_TCP
        public int Get_POS_TCP_PORT()
        {
            if (_AppNameKey.GetValue("POS_PORT_TCP") == null) return 1024;
            return int.Parse(_AppNameKey.GetValue("POS_PORT_TCP").ToString());
        }

        public void Set_POS_TCP_PORT(int _value)
        {
            _AppNameKey.SetValue("POS_PORT_TCP", _value, RegistryValueKind.DWord);
        }
        #endregion

        #region PC_PORT_ReadTimeout
        public int Get_PC_PORT_ReadTimeout()
        {
            // 3 * 60 * 1000 = 180000 milliseconds, that is three minutes.
            if (_AppNameKey.GetValue("PC_PORT_ReadTimeout") == null) return 3 * 60 * 1000; // ms
            return int.Parse(_AppNameKey.GetValue("PC_PORT_ReadTimeout").ToString());
        }

        public void Set_PC_PORT_ReadTimeout(int _value)
        {
            _AppNameKey.SetValue("PC_PORT_ReadTimeout", _value, RegistryValueKind.DWord);
        }

        #endregion

        #region WIN_SERVICE_IP

        /// <summary>
        /// Returns the loopback address without reading the registry, so the IP that
        /// Set_WIN_SERVICE_IP stores has no effect on this result.
        /// </summary>
        public string Get_WIN_SERVICE_IP()
        {
            return "127.0.0.1";
        }

        public void Set_WIN_SERVICE_IP(string _value)
        {
            _WINSERVICEKey.SetValue("IP", _value, RegistryValueKind.String);
        }
        #endregion

        #region WIN_SERVICE_PORT

        public int Get_WIN_SERVICE_PORT()
        {
            if (_WINSERVICEKey.GetValue("PORT") == null) return 1024;
            return int.Parse(_WINSERVICEKey.GetValue("PORT").ToString());
        }

        public void Set_WIN_SERVICE_PORT(int _value)
        {
            _WINSERVICEKey.SetValue("PORT", _value, RegistryValueKind.DWord);
        }
        #endregion

        #region WEB_SERVICE_IP

        /// <summary>
        /// Only a setter exists for the web service IP; no method in this class reads the value
        /// back.
        /// </summary>
        public void Set_WEB_SERVICE_IP(string _value)
        {
            _WEBSERVICEKey.SetValue("IP", _value, RegistryValueKind.String);
        }
        #endregion

        #region WEB_SERVICE_PORT

        public int Get_WEB_SERVICE_PORT()
        {
            if (_WEBSERVICEKey.GetValue("PORT") == null) return 1024;
            return int.Parse(_WEBSERVICEKey.GetValue("PORT").ToString());
        }

        public void Set_WEB_SERVICE_PORT(int _value)
        {
            _WEBSERVICEKey.SetValue("PORT", _value, RegistryValueKind.DWord);
        }
        #endregion

        #region LogPath_Name

        public string Get_LogPathName()
        {
            if (_AppNameKey.GetValue("LogPathName") == null) return "D:\\SYRINORPosPc\\";
            return _AppNameKey.GetValue("LogPathName").ToString();
        }

        /// <summary>
        /// Values of zero or one character are dropped and nothing is written. Longer values get a
        /// trailing separator, e.g. D:\Logs becomes D:\Logs\ on Windows, so SimpleLogger can append
        /// the file name directly.
        /// </summary>
        public void Set_LogPathName(string value)
        {
            
            if (value.Length > 1) {

                if (value[value.Length - 1] != Path.DirectorySeparatorChar)
                {
                    value = value+Path.DirectorySeparatorChar;
                }

                if(value != null)
                _AppNameKey.SetValue("LogPathName", value, RegistryValueKind.String);
            }
        }

        #endregion

        #region ISLog

        public int Get_ISLOG()
        {
            // Absent means 1; SimpleLogger writes only when this reads exactly 1.
            if (_AppNameKey.GetValue("ISLog") == null) return 1;
            return int.Parse(_AppNameKey.GetValue("ISLog").ToString());
        }

        public void Set_ISLOG(int _value)
        {
            _AppNameKey.SetValue("ISLog", _value, RegistryValueKind.DWord);
        }
        #endregion

        #region RService

        public int Get_RunningService()
        {
            if (_AppNameKey.GetValue("RService") == null) return 0;
            return int.Parse(_AppNameKey.GetValue("RService").ToString());
        }

        public void Set_RunningService(int _value)
        {
            _AppNameKey.SetValue("RService", _value, RegistryValueKind.DWord);
        }
        #endregion

        /// <summary>
        /// Writes a value only where one is absent, so stored settings are kept and a second call
        /// writes nothing unless values were removed in between. The seeded ports can differ from
        /// the getters' fallbacks: before this runs Get_POS_TCP_PORT returns 1024, afterwards it
        /// reads the stored 1028, and WebSERVICE PORT likewise becomes 1028.
        /// </summary>
        public void Init_Registry()
        {
            #region WIN_SERVICE_PORT
            if (_WINSERVICEKey.GetValue("PORT") == null)
                _WINSERVICEKey.SetValue("PORT", 1024, RegistryValueKind.DWord);
            #endregion

            #region WEB_SERVICE_PORT
            if (_WEBSERVICEKey.GetValue("PORT") == null)
                _WEBSERVICEKey.SetValue("PORT", 1028, RegistryValueKind.DWord);
            #endregion            

            #region CommunicationType
            if (_AppNameKey.GetValue("CommunicationType") == null)
                _AppNameKey.SetValue("CommunicationType", "SERIAL", RegistryValueKind.String);
            #endregion                      

            #region ISLOG
            if (_AppNameKey.GetValue("ISLog") == null)
                _AppNameKey.SetValue("ISLog", 1, RegistryValueKind.DWord);
            #endregion

            #region Log_Path_Name
            if (_AppNameKey.GetValue("LogPathName") == null)
                _AppNameKey.SetValue("LogPathName", "D:\\SYRINORPosPc\\", RegistryValueKind.String);
            #endregion           

            #region PC_PORT_ReadTimeout
            if (_AppNameKey.GetValue("PC_PORT_ReadTimeout") == null)
                _AppNameKey.SetValue("PC_PORT_ReadTimeout", 3 * 60 * 1000, RegistryValueKind.DWord);
            #endregion

            #region POS_PORT_TCP
            if (_AppNameKey.GetValue("POS_PORT_TCP") == null)
                _AppNameKey.SetValue("POS_PORT_TCP", 1028, RegistryValueKind.DWord);
            #endregion

            #region POS_IP
            if (_AppNameKey.GetValue("POS_IP") == null)
                _AppNameKey.SetValue("POS_IP", "192.168.0.1", RegistryValueKind.String);
            #endregion

            #region PC_PORT_BaudRate
            if (_AppNameKey.GetValue("PC_PORT_BaudRate") == null)
                _AppNameKey.SetValue("PC_PORT_BaudRate", 9600, RegistryValueKind.DWord);
            #endregion    
            
            #region PC_PORT_Name
            if (_AppNameKey.GetValue("PC_PORT_Name") == null)
                _AppNameKey.SetValue("PC_PORT_Name", "COM1", RegistryValueKind.String);
            #endregion
                        

            #region RService

            if (_AppNameKey.GetValue("RService") == null)
                _AppNameKey.SetValue("RService", 0, RegistryValueKind.DWord);
            #endregion
            
        }
    }
}
