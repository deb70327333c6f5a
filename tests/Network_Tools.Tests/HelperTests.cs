/*
 * Checks the address helpers and the time format against fixed values.
 */
using System.Net;
using FRAKONET_WPF_Tools;
using SWTOOLS;
using Xunit;

namespace Network_Tools.Tests
{
    public class HelperTests
    {
        [Fact]
        public void NetworkAndBroadcastAddressOfACardsAddressAndMask()
        {
            // A /22 mask: in the third octet 5 & 252 = 4 gives the network address and 5 | 3 = 7
            // gives the broadcast address.
            IPAddress IPAddr = IPAddress.Parse("10.1.5.9"), SubNetMask = IPAddress.Parse("255.255.252.0");
            Assert.Equal(IPAddress.Parse("10.1.4.0"), NetworkTools.GetNetworkAddress(IPAddr, SubNetMask));
            Assert.Equal(IPAddress.Parse("10.1.7.255"), NetworkTools.GetBroadcastAddress(IPAddr, SubNetMask));
        }

        [Fact]
        public void GetUIntValueKeepsTheWrittenOrderAcrossAnOctet()
        {
            // The comparison below holds only because the first octet is placed in the highest
            // byte.
            Assert.Equal(0x0A0000FFu, IPAddress.Parse("10.0.0.255").GetUIntValue());
            Assert.True(IPAddress.Parse("10.0.0.255").GetUIntValue() < IPAddress.Parse("10.0.1.0").GetUIntValue());
        }

        [Fact]
        public void SekToMinSek()
        {
            Assert.Equal("10:40", swtools.SekToMinSek(640));
            Assert.Equal("1:05", swtools.SekToMinSek(65));
        }
    }
}
