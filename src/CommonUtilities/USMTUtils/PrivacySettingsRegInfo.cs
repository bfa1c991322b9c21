namespace USMTUtils
{
    /// <summary>
    /// One saved registry value. UserName is empty for machine-wide values, and ValueKind holds a
    /// RegistryValueKind as an int.
    /// </summary>
    public class PrivacySettingRegistryInfo
    {
        public string UserName { get; private set; }
        /// <summary>
        /// reg sub key
        /// </summary>
        public string SubKey { get; set; }

        /// <summary>
        /// reg value name
        /// </summary>
        public string ValueName { get; set; }

        /// <summary>
        /// reg value kind
        /// </summary>
        public int ValueKind { get; set; }

        /// <summary>
        /// reg value data
        /// </summary>
        public object ValueData { get; set; }
        public PrivacySettingRegistryInfo(string userName,string subKey, string valueName, int valueKind, object valueData)
        {
            UserName = userName;
            SubKey = subKey;
            ValueName = valueName;
            ValueKind = valueKind;
            ValueData = valueData;
        }
    }
}
