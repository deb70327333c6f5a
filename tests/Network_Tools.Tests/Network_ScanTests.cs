using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using FRAKONET_WPF_Tools;
using Xunit;

namespace Network_Tools.Tests
{
    // Scans the test hosts that stubs/testhosts brings up on the bridge 198.51.100.1/24.
    public class Network_ScanTests
    {
        private readonly Network_Scan NS = new Network_Scan();
        /// <summary>
        /// Thread-safe bags so handlers can add from any thread; each tuple holds the address text,
        /// the ready count and the total count.
        /// </summary>
        private readonly ConcurrentBag<Tuple<string, uint, uint>> Reported = new ConcurrentBag<Tuple<string, uint, uint>>();
        private readonly ConcurrentBag<ScanInfo> Found = new ConcurrentBag<ScanInfo>();

        private List<ScanInfo> Scan(bool DeepSearch, bool Abbruch = false)
        {
            List<NetworkInfo> NetworkInfos;
            NetworkTools.GetNetworkInfo(out NetworkInfos);
            // without the bridge these addresses would leave this machine: scan only when it is up
            Assert.Contains(NetworkInfos, NIF => NIF.IPAddress.Equals(IPAddress.Parse("198.51.100.1")));

            List<ScanInfo> Completed = null;
            ManualResetEventSlim Done = new ManualResetEventSlim();
            // Every progress call returns Abbruch, and the stop test passes true and expects an
            // empty result.
            NS.Progress += (SI, CountReady, CountAll) => { Reported.Add(Tuple.Create(SI.IPAddr.ToString(), CountReady, CountAll)); return Abbruch; };
            NS.DeviceFound += SI => Found.Add(SI);
            // Done is set only here, so the wait below fails the test if ScanCompleted does not
            // fire within 30 seconds.
            NS.ScanCompleted += Scaninfos => { Completed = Scaninfos; Done.Set(); };
            NS.StartScan(IPAddress.Parse("198.51.100.1"), IPAddress.Parse("198.51.100.20"), !DeepSearch, !DeepSearch, false, DeepSearch);
            Assert.True(Done.Wait(TimeSpan.FromSeconds(30)));
            // The completed list must be the very object NS.Scaninfos holds, and it must match the
            // DeviceFound devices once both are put in address order, since the bag keeps no
            // order.
            Assert.Same(NS.Scaninfos, Completed);
            Assert.Equal(Completed.OrderBy(SI => SI.IPAddr_int), Found.OrderBy(SI => SI.IPAddr_int));
            return Completed;
        }

        [Fact]
        public void WithTheDefaultFiltersOnlyTheFRAKO_EMMC2200IsFound()
        {
            List<ScanInfo> Result = Scan(false);

            Assert.Equal("198.51.100.10\t00-50-C2-AB-00-10\tEMMC2200", Assert.Single(Result).ToString());
            // Sorted first because the bag keeps no order: each address .1 to .20 must appear
            // once, the ready counts must be exactly 1 to 20, and every total must be 20.
            Assert.Equal(Enumerable.Range(1, 20).Select(n => "198.51.100." + n), Reported.Select(R => R.Item1).OrderBy(IP => IPAddress.Parse(IP).GetUIntValue()));
            Assert.Equal(Enumerable.Range(1, 20).Select(n => (uint)n), Reported.Select(R => R.Item2).OrderBy(n => n));
            Assert.All(Reported, R => Assert.Equal(20u, R.Item3));
        }

        [Fact]
        public void DeepSearchFindsEveryHostThatTellsItsProductCode()
        {
            List<ScanInfo> Result = Scan(true);

            // With deep search, three hosts from different MAC ranges are expected, each with its
            // product code as type, compared in address order.
            Assert.Equal(new[] { "198.51.100.10\t00-50-C2-AB-00-10\tEMMC2200", "198.51.100.11\t70-B3-D5-01-40-11\tPQM1588", "198.51.100.12\t02-00-00-00-00-12\tEMPQ2300" },
                         Result.OrderBy(SI => SI.IPAddr_int).Select(SI => SI.ToString()));
        }

        [Fact]
        public void AProgressHandlerThatAnswersTrueStopsTheScan()
        {
            Assert.Empty(Scan(false, true));
        }
    }
}
