using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using LookUpTables;
using Modbus;
using FRAKOCOM;

namespace Network_Tools
{
    public delegate bool Progress_EventHandler(ScanInfo Scaninfo, uint CountReady, uint CountAll);
    public delegate void ScanCompleted_EventHandler(List<ScanInfo> Scaninfos);
    public delegate void DeviceFound_EventHandler(ScanInfo Scaninfo);
}
