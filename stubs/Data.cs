// Stand-in for the product's plain data types that the callers hand around (namespace utilities).
using Torritix;

namespace utilities
{
    public class LocalUserWithPassword
    {
        public UserInfo UserInfo { get; set; }
        public bool IsSelected { get; set; }
    }

    public class Drive_Utilities
    {
        /// <summary>
        /// Windows' STORAGE_BUS_TYPE values.
        /// </summary>
        public enum BusType
        {
            BusTypeUsb = 7,
            BusTypeSd = 12
        }
    }
}
