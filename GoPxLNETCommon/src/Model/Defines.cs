using System.Configuration;
using System.Linq;
using System.Net;

namespace GoPxLNETCommon.Model
{
    /// <summary>
    /// Shared ports, addresses and names. The port values are fixed by the protocol and by existing
    /// installs, so change them with care.
    /// </summary>
    public class Defines
    {
        /// <summary>
        /// Defines default floor web port for GoPxL instances.
        /// </summary>
        public const int DefaultWebPort = 8100;

        /// <summary>
        /// Defines the base port for GoPxL instances. 3600 is used for the first instance, all other instances use
        /// a control port of this value plus the current control index (either incremented or decremented).
        /// </summary>
        public const int BasePort = 3600;

        /// <summary>
        /// Defines default value to be used for agent virtual port.
        /// </summary>
        public const int DefaultVirtualPort = 2020;

        /// <summary>
        /// Defines default value to be used for control port.
        /// </summary>
        public const int DefaultControlPort = 3600;

        /// <summary>
        /// Gdp port offset.
        /// </summary>
        
        public const int GdpOffset = 1;

        /// <summary>
        /// Defines an offset to calculate unique ports from a starting point (BasePort). For standard port assignment,
        /// the ports which will be used for control, web, and gdp will be PortOffset apart for each hosted instance.
        /// Additionally GdpOffset is applied to the GDP connection.
        /// </summary>
        public const int PortOffset = 20;

        /// <summary>
        /// Web port for emulator instances.
        /// </summary>
        public const int DefaultEmulationWebPort = 8900;

        /// <summary>
        /// Base port for emulator instances.
        /// </summary>
        public const int EmulationBasePort = 4400;

        /// <summary>
        /// Where discovery messages are broadcast: the DiscoveryBroadcastAddress app setting, else
        /// the limited broadcast address.
        /// </summary>
        public static IPAddress DiscoveryBroadcastAddress =>
            IPAddress.Parse(ConfigurationManager.AppSettings["DiscoveryBroadcastAddress"] ?? IPAddress.Broadcast.ToString());

        #region Text

        /// <summary>
        /// Address values paired with the display names below. Keep each pair in step.
        /// </summary>
        public const string AnyHostAddress = "0.0.0.0";
        public const string LocalHostAddress = "127.0.0.1";
        public const string AnyHostDisplayName = "Any IP (0.0.0.0)";
        public const string LocalHostDisplayName = "Localhost (127.0.0.1)";
        public const string DefaultInstanceTitlePrefix = "GoPxL";
        #endregion

        #region Zip file strings

        public const string AppTypeFirmware = "Gocator Sensor Firmware";
        public const string AppTypeGoMax = "GoMax Firmware";
        public const string AppTypeGoPxLService = "GoPxL Service";
        public const string AppTypeDaemon = "GoPxL Daemon";
        public const string SupportFileExtension = ".gpsup";

        #endregion

        #region Application names
        public const string DiscoverApplicationName = "GoPxLDiscovery";
        public const string HmiApplicationName = "GoHMIDesigner";
        public const string EmulatorDllName = "GoPxLEmulator";
        #endregion
    }
}
