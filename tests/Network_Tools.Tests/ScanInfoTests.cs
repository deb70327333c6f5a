/*
 * Checks that a ScanInfo written as a tab-separated line of address, dash-separated MAC and device
 * type reads back to the same values, that malformed lines throw, and where the two MAC blocks of
 * MAC_LookUpTable begin and end.
 */
using System;
using System.Net;
using LookUpTables;
using Xunit;

namespace Network_Tools.Tests
{
    public class ScanInfoTests
    {
        [Fact]
        public void ALineReadBackGivesTheSameAddressMacAndType()
        {
            // The MAC prints as six dash-separated hex bytes, highest first: 0x0050C2AB0010 ->
            // 00-50-C2-AB-00-10.
            ScanInfo SI = new ScanInfo(IPAddress.Parse("192.0.2.7")) { MacAddr = 0x0050C2AB0010, DeviceType = "EMPQ2300" };
            Assert.Equal("192.0.2.7\t00-50-C2-AB-00-10\tEMPQ2300", SI.ToString());
            ScanInfo Gelesen = new ScanInfo(SI.ToString());
            Assert.Equal(SI.IPAddr, Gelesen.IPAddr);
            Assert.Equal(SI.MacAddr, Gelesen.MacAddr);
            Assert.Equal(SI.DeviceType, Gelesen.DeviceType);
        }

        /// <summary>
        /// An empty line, a missing type, a host name instead of an address, a five-byte MAC and
        /// colon separators must each throw; any exception type passes.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("192.0.2.7\t00-50-C2-AB-00-10")]
        [InlineData("kein.Host\t00-50-C2-AB-00-10\tEMMC2200")]
        [InlineData("192.0.2.7\t00-50-C2-AB-00\tEMMC2200")]
        [InlineData("192.0.2.7\t00:50:C2:AB:00:10\tEMMC2200")]
        public void AMalformedLineThrows(string Line)
        {
            Assert.ThrowsAny<Exception>(() => new ScanInfo(Line));
        }

        /// <summary>
        /// Each block is tested at its first and last address (start and start + 0xFFF) and at the
        /// address just outside each end.
        /// </summary>
        [Theory]
        [InlineData(0x0050C2AB0000, true)]
        [InlineData(0x0050C2AB0FFF, true)]
        [InlineData(0x0050C2AAFFFF, false)]
        [InlineData(0x0050C2AB1000, false)]
        [InlineData(0x70B3D5014000, true)]
        [InlineData(0x70B3D5014FFF, true)]
        [InlineData(0x70B3D5013FFF, false)]
        [InlineData(0x70B3D5015000, false)]
        public void FRAKO_MAC_AtABlocksEdges(ulong MacAddr, bool IsFRAKO)
        {
            Assert.Equal(IsFRAKO, MAC_LookUpTable.IsFRAKO_MAC(MacAddr));
        }
    }
}
