/*
 * Collects the IPv4 address and mask of each active, non-loopback network card, and offers
 * byte-wise helpers that derive a subnet's network and broadcast addresses and turn an address
 * into a sortable number. GetNetworkInfo builds a new list on every call. The other methods keep
 * no state, so a caller can take a card's address and mask from that list and compute the range it
 * covers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FRAKONET_WPF_Tools
{
    /// <summary>
    /// One IPv4 address of one card, so a card with several addresses yields several instances
    /// sharing the same Name.
    /// </summary>
    public class NetworkInfo
    {
        public string Name;
        public IPAddress IPAddress;
        public IPAddress SubNetMask;

        public override string ToString()
        {
            return Name + ": " + IPAddress + " / " + SubNetMask;
        }
    }

    public static class NetworkTools
    {
        // Eine NetworkInfo je IPv4-Adresse jeder aktiven Netzwerkkarte, ohne Loopback
        public static void GetNetworkInfo(out List<NetworkInfo> NetworkInfos)
        {
            // The list is created before the loop, so a machine with no qualifying card gives an
            // empty list, never null.
            NetworkInfos = new List<NetworkInfo>();
            foreach (NetworkInterface NIF in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((NIF.OperationalStatus != OperationalStatus.Up) || (NIF.NetworkInterfaceType == NetworkInterfaceType.Loopback))
                    continue;
                foreach (UnicastIPAddressInformation UAI in NIF.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 entries are skipped and only IPv4 entries carry the IPv4Mask stored as
                    // SubNetMask.
                    if (UAI.Address.AddressFamily == AddressFamily.InterNetwork)
                        NetworkInfos.Add(new NetworkInfo() { Name = NIF.Name, IPAddress = UAI.Address, SubNetMask = UAI.IPv4Mask });
                }
            }
        }

        public static IPAddress GetNetworkAddress(IPAddress IPAddr, IPAddress SubNetMask)
        {
            return new IPAddress(IPAddr.GetAddressBytes().Zip(SubNetMask.GetAddressBytes(), (A, M) => (byte)(A & M)).ToArray());
        }

        public static IPAddress GetBroadcastAddress(IPAddress IPAddr, IPAddress SubNetMask)
        {
            return new IPAddress(IPAddr.GetAddressBytes().Zip(SubNetMask.GetAddressBytes(), (A, M) => (byte)(A | ~M)).ToArray());
        }

        // Die Adresse als Zahl in ihrer geschriebenen Reihenfolge (10.0.0.255 < 10.0.1.0)
        public static uint GetUIntValue(this IPAddress IPAddr)
        {
            uint Value = 0;
            foreach (byte B in IPAddr.GetAddressBytes())
                Value = (Value << 8) | B;
            return Value;
        }
    }
}
