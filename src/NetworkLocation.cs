namespace EvriVan
{
    public enum NetworkLocation
    {
        /// <summary>
        /// Zero is the enum's default, so a field of this type that was never assigned reads as
        /// still deciding.
        /// </summary>
        NetworkLocationDeciding = 0,    // The launcher is deciding what location the network is in(LAN or WAN)
        NetworkLocationLAN = 1,         // The network is within the LAN 
        NetworkLocationOutside = 2,     // The network is not connected to the LAN
        NetworkLocationNone = 3,        // There is no network.
        NetworkLocationVPN = 4,         // You are on VPN
        NetworkLocationHotspot = 5      // The network is a hotspot
    }
}
