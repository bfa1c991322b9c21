/*
 * Reads the store size and temporary space figures from a pre-migration XML report.
 */
using System;
using System.Xml.Linq;

namespace USMTUtils
{
    public class PreMigrationXmlHandler
    {
        /// <summary>
        /// Expects root/storeSize/size and root/temporarySpace/size to hold unsigned 64-bit
        /// integers. Because &amp;= does not short-circuit, both parses run even when the first
        /// fails. A missing element gives a null string, which TryParse rejects while setting the
        /// output to 0. A load exception sets both outputs to 0 and returns false.
        /// </summary>
        public static bool GetSpaceInfo(string filename ,out UInt64 storeSize, out UInt64 temporarySpace)
        {
            bool ret = true;

            try
            {
                XElement root = XElement.Load(filename);

                ret &= UInt64.TryParse(root.Element("storeSize")?.Element("size")?.Value, out storeSize);

                ret &= UInt64.TryParse(root.Element("temporarySpace")?.Element("size")?.Value, out temporarySpace);
                if (ret)
                {
                    LogWrapper.Logger.Debug($"PreMigrationXmlHandler.GetSpaceInfo, storeSize = {storeSize}, temporarySpace = {temporarySpace}.");
                }
                else
                {
                    LogWrapper.Logger.Error("PreMigrationXmlHandler.GetSpaceInfo, can't parse storeSize and temporarySpace.");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PreMigrationXmlHandler.GetSpaceInfo exception: " + ex);
                storeSize = temporarySpace = 0;
                ret = false;
            }
            return ret;
        }
       
    }
}
