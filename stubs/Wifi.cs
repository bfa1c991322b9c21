// Stand-in for the recovery environment's Wi-Fi side (namespaces Mailbox, NTCore, ServiceOS.NetworkSvc):
// the mailbox that the main OS leaves is the XML file named by the setting MAILBOX_FILE (a list of
// WifiNetwork); the Wi-Fi adapter's connected network is the WifiNetworkMapper in the XML file named by
// CURRENT_WIFI_FILE; WLAN profiles are written as `netsh wlan add profile` reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using ServiceOS.NetworkSvc;

namespace Mailbox
{
    public enum WifiSecurity
    {
        None,
        WEP,
        WPAPSK,
        WPA2PSK
    }

    public class WifiNetwork
    {
        public string SSID { get; set; }
        public string Password { get; set; }
        public WifiSecurity Security { get; set; }
        public string User { get; set; }
        public bool AutoConnect { get; set; }
        public bool IsHidden { get; set; }
    }

    public class MainMailBox
    {
        private static readonly MainMailBox _instance = new MainMailBox();

        public static MainMailBox GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// The networks in the mailbox; null when there is none.
        /// </summary>
        public List<WifiNetwork> GetWifiNetworks()
        {
            return XmlFile.Read<List<WifiNetwork>>("MAILBOX_FILE");
        }
    }

    internal static class XmlFile
    {
        /// <summary>
        /// The object in the XML file named by the setting; default when unset or missing.
        /// </summary>
        internal static T Read<T>(string setting)
        {
            string file = Environment.GetEnvironmentVariable(setting);
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                return default(T);
            }

            using (var stream = File.OpenRead(file))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}

namespace ServiceOS.NetworkSvc
{
    public class WifiNetworkMapper
    {
        public string SSID { get; set; }
        public string Password { get; set; }
        public NTCore.WifiSecurity Security { get; set; }
        public string User { get; set; }
        public bool AutoConnect { get; set; }
        public bool IsHidden { get; set; }

        public override string ToString()
        {
            return $"WiFi SSID:{SSID}, Security:{Security}, AutoConnect:{AutoConnect}, IsHidden:{IsHidden}";
        }
    }
}

namespace NTCore
{
    /// <summary>
    /// One enum under both the names that WifiSettingsMigration and WifiSettingsPersistence use.
    /// </summary>
    public enum WifiSecurity
    {
        WIFI_SECURITY_NONE = 1,
        WIFI_SECURITY_WEP = 2,
        WIFI_SECURITY_WPAPSK = 3,
        WIFI_SECURITY_WPA2PSK = 4,
        None = WIFI_SECURITY_NONE,
        WEP = WIFI_SECURITY_WEP,
        WPAPSK = WIFI_SECURITY_WPAPSK,
        WPA2PSK = WIFI_SECURITY_WPA2PSK
    }

    public class WifiAccessPoint
    {
        public WifiAccessPoint(WifiNetworkMapper network, bool isSaved)
        {
            SSID = network.SSID;
            Password = network.Password;
            Security = network.Security;
            IsHidden = network.IsHidden;
        }

        public string SSID { get; set; }
        public string Password { get; set; }
        public WifiSecurity Security { get; set; }
        public bool IsHidden { get; set; }
    }

    public class NTManager
    {
        public static NTManager Instance { get; } = new NTManager();

        /// <summary>
        /// The connected network; null when there is none.
        /// </summary>
        public WifiAccessPoint GetCurrentConnectingWifi()
        {
            WifiNetworkMapper network = Mailbox.XmlFile.Read<WifiNetworkMapper>("CURRENT_WIFI_FILE");
            return network == null ? null : new WifiAccessPoint(network, true);
        }
    }

    public class WifiProfileRepo
    {
        private static readonly XNamespace Profile = "http://www.microsoft.com/networking/WLAN/profile/v1";

        /// <summary>
        /// The network's WLANProfile XML.
        /// </summary>
        public string genWifiProfile(WifiAccessPoint accessPoint)
        {
            string authentication = "open", encryption = "none";
            switch (accessPoint.Security)
            {
                case WifiSecurity.WEP:
                    encryption = "WEP";
                    break;
                case WifiSecurity.WPAPSK:
                    authentication = "WPAPSK";
                    encryption = "TKIP";
                    break;
                case WifiSecurity.WPA2PSK:
                    authentication = "WPA2PSK";
                    encryption = "AES";
                    break;
            }

            var security = new XElement(Profile + "security",
                new XElement(Profile + "authEncryption",
                    new XElement(Profile + "authentication", authentication),
                    new XElement(Profile + "encryption", encryption),
                    new XElement(Profile + "useOneX", "false")));
            if (encryption != "none")
            {
                security.Add(new XElement(Profile + "sharedKey",
                    new XElement(Profile + "keyType", "passPhrase"),
                    new XElement(Profile + "protected", "false"),
                    new XElement(Profile + "keyMaterial", accessPoint.Password)));
            }

            return new XElement(Profile + "WLANProfile",
                new XElement(Profile + "name", accessPoint.SSID),
                new XElement(Profile + "SSIDConfig",
                    new XElement(Profile + "SSID", new XElement(Profile + "name", accessPoint.SSID)),
                    new XElement(Profile + "nonBroadcast", accessPoint.IsHidden ? "true" : "false")),
                new XElement(Profile + "connectionType", "ESS"),
                new XElement(Profile + "connectionMode", "auto"),
                new XElement(Profile + "MSM", security)).ToString();
        }
    }
}
