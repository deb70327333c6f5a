/*
 * Scans an inclusive IPv4 range for devices and reports what it finds. StartScan starts one
 * background thread, which walks the range in blocks of 512 addresses and starts one thread per
 * address in each block. Each address thread sends an ARP request and builds the MAC. Unless deep
 * search is on, it keeps only addresses that pass the MAC lookup table, then reads a product code
 * over Modbus TCP and applies the product filter before it records the device and raises
 * DeviceFound. All threads share the Abbruch flag and the CountReady counter, and ScanCompleted
 * fires once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using LookUpTables;
using Modbus;
using FRAKONET_WPF_Tools;

namespace Network_Tools
{
    public delegate bool Progress_EventHandler(ScanInfo Scaninfo, uint CountReady, uint CountAll);
    public delegate void ScanCompleted_EventHandler(List<ScanInfo> Scaninfos);
    public delegate void DeviceFound_EventHandler(ScanInfo Scaninfo);

    /// <summary>
    /// One probed address. MacAddr stays 0 until an ARP reply arrives, and DeviceType stays empty
    /// until a product code is accepted.
    /// </summary>
    public class ScanInfo
    {
        public IPAddress IPAddr;
        public UInt64 MacAddr;
        public string DeviceType = "";

        /// <summary>
        /// Numeric form of the address, so a list can be sorted by value instead of by text.
        /// </summary>
        public uint IPAddr_int
        {
            get { return IPAddr.GetUIntValue(); }
        }

        public ScanInfo(IPAddress IPAddr)
        {
            this.IPAddr = IPAddr;
        }

        // Liest eine Zeile von ToString() zurueck: IP <TAB> MAC (00-50-C2-AB-00-10) <TAB> Geraetetyp
        public ScanInfo(string Line)
        {
            string[] Teile = Line.Split('\t');
            // Rejects a line unless it has exactly three tab-separated fields, a parsable IP and a
            // MAC of six uppercase hex pairs joined by hyphens; IPAddr is filled directly by
            // TryParse.
            if ((Teile.Length != 3) || !IPAddress.TryParse(Teile[0], out IPAddr) || !Regex.IsMatch(Teile[1], "^([0-9A-F]{2}-){5}[0-9A-F]{2}$"))
                throw new FormatException("Keine ScanInfo-Zeile: " + Line);
            // With the hyphens removed, twelve hex digits remain and are parsed in base 16, e.g.
            // "00-50-C2-AB-00-10" gives 0x0050C2AB0010.
            MacAddr = Convert.ToUInt64(Teile[1].Replace("-", ""), 16);
            DeviceType = Teile[2];
        }

        public override string ToString()
        {
            // X12 pads the MAC to twelve uppercase hex digits, and the regex adds a hyphen after
            // every pair except the last, giving exactly the form the string constructor accepts,
            // so a saved line reads back unchanged.
            return IPAddr + "\t" + Regex.Replace(MacAddr.ToString("X12"), "..(?!$)", "$0-") + "\t" + DeviceType;
        }
    }

    public class Network_Scan
    {
        private const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// Number of addresses probed at the same time; also used by the window to estimate scan
        /// duration.
        /// </summary>
        public const uint BlockGroesse = 512;

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern uint SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        public List<ScanInfo> Scaninfos = new List<ScanInfo>();
        public event Progress_EventHandler Progress;
        public event ScanCompleted_EventHandler ScanCompleted;
        public event DeviceFound_EventHandler DeviceFound;
        /// <summary>
        /// Written by the address threads and read by the block loop, hence volatile.
        /// </summary>
        private volatile bool Abbruch;
        /// <summary>
        /// Raised from many address threads at once, so it is only changed through Interlocked.
        /// </summary>
        private int CountReady;

        /// <summary>
        /// Clears the previous results, builds the list of accepted product codes and returns at
        /// once; every event is raised from worker threads, not from the caller's thread.
        /// </summary>
        public void StartScan(IPAddress MinIPAddr, IPAddress MaxIPAddr, bool FilterEMMC2200, bool FilterEMPQ2300, bool FilterPQM1588, bool DeepSearch)
        {
            Scaninfos.Clear();
            List<string> Filter = new List<string>();
            if (FilterEMMC2200) Filter.Add("EMMC2200");
            if (FilterEMPQ2300) Filter.Add("EMPQ2300");
            if (FilterPQM1588) Filter.Add("PQM1588");
            Thread ScanThread = new Thread(() => Scan(MinIPAddr.GetUIntValue(), MaxIPAddr.GetUIntValue(), Filter, DeepSearch));
            ScanThread.IsBackground = true;
            ScanThread.Start();
        }

        // Min..Max inklusive, in Bloecken zu 512 Adressen, die parallel abgefragt werden (UInt64: kein Ueberlauf bei 255.255.255.255)
        private void Scan(UInt64 MinIP, UInt64 MaxIP, List<string> Filter, bool DeepSearch)
        {
            Abbruch = false;
            CountReady = 0;
            uint CountAll = (uint)(MaxIP - MinIP + 1);
            // All threads of a block are joined before the next block starts, so at most 512 run
            // at once; an abort is only seen here between blocks.
            for (UInt64 BlockStart = MinIP; (BlockStart <= MaxIP) && !Abbruch; BlockStart += BlockGroesse)
            {
                List<Thread> Threads = new List<Thread>();
                for (UInt64 IP = BlockStart; (IP <= MaxIP) && (IP < BlockStart + BlockGroesse); IP++)
                {
                    // Network-order bytes of the numeric address, e.g. 0xC0A80101 becomes
                    // 192.168.1.1.
                    ScanInfo SI = new ScanInfo(new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)IP))));
                    // SI is declared inside the loop, so each lambda captures its own instance.
                    Thread T = new Thread(() => ScanIP(SI, CountAll, Filter, DeepSearch));
                    T.IsBackground = true;
                    T.Start();
                    Threads.Add(T);
                }
                foreach (Thread T in Threads)
                    T.Join();
            }
            // Raised on the scan thread, also after an abort, with whatever was collected until
            // then.
            if (ScanCompleted != null) ScanCompleted(Scaninfos);
        }

        private void ScanIP(ScanInfo SI, uint CountAll, List<string> Filter, bool DeepSearch)
        {
            // Progress runs before any probing; a true return sets Abbruch, after which the
            // remaining threads return without sending ARP.
            if (Abbruch || ((Progress != null) && Progress(SI, (uint)Interlocked.Increment(ref CountReady), CountAll)))
            {
                Abbruch = true;
                return;
            }
            byte[] Mac = new byte[6];
            uint MacLen = (uint)Mac.Length;
            // SendARP takes the IPv4 address as a uint built from the network-order bytes, with
            // source 0; a failure means no reply, and the address is not recorded.
            if (SendARP(BitConverter.ToUInt32(SI.IPAddr.GetAddressBytes(), 0), 0, Mac, ref MacLen) != ERROR_SUCCESS)
                return;
            // SendARP sets MacLen to the real length; bytes are shifted in most significant first,
            // so 00-50-C2-... becomes 0x0050C2....
            for (int i = 0; i < MacLen; i++)
                SI.MacAddr = (SI.MacAddr << 8) | Mac[i];
            // Ohne DeepSearch werden nur Geraete mit FRAKO-MAC-Adresse gefragt
            if (!DeepSearch && !MAC_LookUpTable.IsFRAKO_MAC(SI.MacAddr))
                return;
            // A null result means no product code could be read, and the address is skipped.
            string ProductCode = ModbusTCP.GetProductCode(SI.IPAddr);
            // The product filter only applies without deep search; with it, any product code is
            // accepted.
            if ((ProductCode == null) || (!DeepSearch && !Filter.Contains(ProductCode)))
                return;
            SI.DeviceType = ProductCode;
            // Many address threads add at the same time, so the list is locked.
            lock (Scaninfos)
                Scaninfos.Add(SI);
            if (DeviceFound != null) DeviceFound(SI);
        }
    }
}
