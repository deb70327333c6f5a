/*
 * WPF dialog that drives Network_Scan and lets the user pick a found device. The selected network
 * card prefills the range with its network and broadcast addresses. The start button validates the
 * range and confirms long or large deep scans before calling StartScan. Scanner events arrive on
 * worker threads and are passed to the UI thread through the dispatcher, where found devices go
 * into an ObservableCollection shown sorted by IPAddr_int. Results are loaded from MAC_Scan.txt in
 * the shared documents folder when the window is built and saved there when it closes. Accept
 * returns the selection and the full list with DialogResult true; Cancel sets Abbruch, which
 * NS_Progress hands back to the scanner to stop it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using LookUpTables;
using System.Net;
using System.Reflection;
using FRAKONET_WPF_Tools;
using System.IO;
using SWTOOLS;
using System.Net.NetworkInformation;

namespace Network_Tools
{
    public partial class Network_Scan_Window : Window
    {
        /// <summary>
        /// Commands whose CanExecute and Executed handlers are the cbCancel and cbAccept methods
        /// below.
        /// </summary>
        public static RoutedCommand Cancel = new RoutedCommand();
        public static RoutedCommand Accept = new RoutedCommand();
        private bool ScanInProgress = false;
        /// <summary>
        /// Filled by DoAccept just before the window closes.
        /// </summary>
        public ScanInfo SelectedDevice;
        public List<ScanInfo> FoundDevices;
        /// <summary>
        /// Bound list shown in lbOutput; changed only on the UI thread.
        /// </summary>
        private ObservableCollection<ScanInfo> ScanInfos;
        private Network_Scan NS;
        private List<NetworkInfo> NetworkInfos;
        private NetworkInfo AktNetworkInfo;
        /// <summary>
        /// Returned by NS_Progress, so setting it to true stops a running scan.
        /// </summary>
        private bool Abbruch = false;

        /// <summary>
        /// ScanInfos and NS must exist before LoadScan runs, because it fills both lists.
        /// </summary>
        public Network_Scan_Window()
        {
            InitializeComponent();
            this.ScanInfos = new ObservableCollection<ScanInfo>();
            NS = new Network_Scan();
            NS.Progress += NS_Progress;
            NS.ScanCompleted += NS_ScanCompleted;
            NS.DeviceFound += NS_DeviceFound;
            NetworkTools.GetNetworkInfo(out NetworkInfos);
            foreach (NetworkInfo NIF in NetworkInfos)
                cbNetworkCards.Items.Add(NIF);
            cbNetworkCards.SelectedIndex = 0;
            // The range fields start with the network and broadcast addresses of the first card.
            AktNetworkInfo = cbNetworkCards.SelectedItem as NetworkInfo;
            cbFilterEMMC2200.IsChecked = true;
            cbFilterEMPQ2300.IsChecked = true;
            tbMinIPAddr.Text = NetworkTools.GetNetworkAddress(AktNetworkInfo.IPAddress, AktNetworkInfo.SubNetMask).ToString();
            tbMaxIPAddr.Text = NetworkTools.GetBroadcastAddress(AktNetworkInfo.IPAddress, AktNetworkInfo.SubNetMask).ToString();
            lbOutput.Items.Clear();
            lbOutput.Items.SortDescriptions.Add(new SortDescription("IPAddr_int", ListSortDirection.Ascending));
            lbOutput.ItemsSource = ScanInfos;
            LoadScan();
            // Shows or hides the product filters to match the deep search state loaded from the
            // window.
            SetFilterCBs((cbDeepSearch.IsChecked == true));

            System.Reflection.AssemblyName AN = swtools.GetMainAssemblyName();
            // The Title resource is a format string that receives the version as {0}.
            if (AN != null) this.Title = String.Format(Network_Tools.Properties.Resources.Title, AN.Version.ToString());
        }

        /// <summary>
        /// Presets the search options before the dialog is shown.
        /// </summary>
        public void Setup(bool DeepSearch_checked, bool FilterEMMC2200_Checked, bool FilterEMPQ2300_Checked, bool FilterPQM1588_Checked)
        {
            cbDeepSearch.IsChecked = DeepSearch_checked;
            cbFilterEMMC2200.IsChecked = FilterEMMC2200_Checked;
            cbFilterEMPQ2300.IsChecked = FilterEMPQ2300_Checked;
            cbFilterPQM1588.IsChecked = FilterPQM1588_Checked;
        }

        /// <summary>
        /// Runs on the scan thread; BeginInvoke queues the UI reset and returns without waiting.
        /// </summary>
        void NS_ScanCompleted(List<ScanInfo> Scaninfos)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                       (Action)(() =>
                                                       {
                                                           DoScanQuitActions();
                                                       }
                                                       ));
        }

        /// <summary>
        /// Runs on an address thread once per address; the status update is queued, and the return
        /// value is Abbruch, so true after Cancel stops the scan.
        /// </summary>
        bool NS_Progress(ScanInfo Scaninfo, uint CountReady, uint CountAll)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                       (Action)(() =>
                                                       {
                                                           tbStatus_Bottom.Text = String.Format(Network_Tools.Properties.Resources.Ermittle_MACAdresse_von_IPAdresse_0_1_von_2,
                                                                                     Scaninfo.IPAddr, CountReady, CountAll);
                                                       }
                                                       ));
            return Abbruch;
        }

        /// <summary>
        /// The bound collection may only change on the UI thread, so the add is queued there.
        /// </summary>
        void NS_DeviceFound(ScanInfo Scaninfo)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                       (Action)(() =>
                                                       {
                                                           ScanInfos.Add(Scaninfo);
                                                       }
                                                       ));
        }

        private void bStartScan_Click(object sender, RoutedEventArgs e)
        {
            // Commas are allowed as typed separators and become dots, and spaces are removed
            // before parsing.
            tbMinIPAddr.Text = tbMinIPAddr.Text.Replace(',', '.').Replace(" ", "");
            tbMaxIPAddr.Text = tbMaxIPAddr.Text.Replace(',', '.').Replace(" ", "");

            IPAddress TestMinIpAddr, TestMaxIpAddr;
            if (!(IPAddress.TryParse(tbMinIPAddr.Text, out TestMinIpAddr)))
            {
                MessageBox.Show(Network_Tools.Properties.Resources.Ungültige_min_IPAdresse, Network_Tools.Properties.Resources.FEHLER, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (!(IPAddress.TryParse(tbMaxIPAddr.Text, out TestMaxIpAddr)))
            {
                MessageBox.Show(Network_Tools.Properties.Resources.Ungültige_max_IPAdresse, Network_Tools.Properties.Resources.FEHLER, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Swaps the bounds so that min is never above max, and writes the ordered values
                // back.
                if (TestMinIpAddr.GetUIntValue() > TestMaxIpAddr.GetUIntValue())
                {
                    IPAddress temp = TestMaxIpAddr;
                    TestMaxIpAddr = TestMinIpAddr;
                    TestMinIpAddr = temp;
                    tbMinIPAddr.Text = TestMinIpAddr.ToString();
                    tbMaxIPAddr.Text = TestMaxIpAddr.ToString();
                }
                UInt32 addressCount = TestMaxIpAddr.GetUIntValue() - TestMinIpAddr.GetUIntValue();
                // Above 65536 the scan is not started, only the message is shown.
                if (addressCount > 65536)
                {
                    MessageBox.Show(Network_Tools.Properties.Resources.Der_Adressbereich_ist_zu_groß_Bitte_reduzieren_Sie_den_Adressbereich,
                                    Network_Tools.Properties.Resources.FEHLER, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                }
                else
                {
                    // Above 0x2000 (8192) the estimate is 5 seconds per 512-address block with
                    // integer division, e.g. 10240 gives 10240 / 512 * 5 = 100 seconds; Cancel
                    // stops here.
                    if (addressCount > 0x2000)
                    {
                        var Sekunden = addressCount / Network_Scan.BlockGroesse * 5;
                        if (MessageBox.Show(String.Format(Network_Tools.Properties.Resources.Die_Scandauer_wird_voraussichtlich_0_Minuten_betragen,
                                                           swtools.SekToMinSek(Sekunden)),
                                            Network_Tools.Properties.Resources.WARNUNG, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
                                            == MessageBoxResult.Cancel)
                            return;
                    }

                    // Deep search over more than 256 addresses needs confirmation, and No stops
                    // here.
                    if ((cbDeepSearch.IsChecked == true) && (addressCount > 256))
                    {
                        if (MessageBox.Show(Network_Tools.Properties.Resources.Adressbereich_für_DeepSearch_zu_groß, Network_Tools.Properties.Resources.WARNUNG, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Cancel)
                            == MessageBoxResult.No)
                            return;
                    }

                    // Setup is locked while the scan runs; DoScanQuitActions unlocks it again.
                    dpScanSetup.IsEnabled = false;
                    dpNetworkCard.IsEnabled = false;
                    bStartScan.Visibility = System.Windows.Visibility.Collapsed;
                    ScanInProgress = true;
                    ScanInfos.Clear();
                    // Returns at once; results arrive through NS_DeviceFound and the end through
                    // NS_ScanCompleted.
                    NS.StartScan(TestMinIpAddr, TestMaxIpAddr,
                                  cbFilterEMMC2200.IsChecked.Value, cbFilterEMPQ2300.IsChecked.Value, cbFilterPQM1588.IsChecked.Value,
                                  cbDeepSearch.IsChecked.Value);
                    tbStatus_Bottom.Text = Network_Tools.Properties.Resources.Scan_gestartet;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, queued by NS_ScanCompleted; the count comes from the scanner's
        /// own list.
        /// </summary>
        private void DoScanQuitActions()
        {
            ScanInProgress = false;
            tbStatus_Bottom.Text = String.Format(Network_Tools.Properties.Resources.Scan_abgeschlossen_0_Geräte_gefunden, NS.Scaninfos.Count);
            bStartScan.Visibility = System.Windows.Visibility.Visible;
            dpScanSetup.IsEnabled = true;
            dpNetworkCard.IsEnabled = true;
        }

        /// <summary>
        /// Writes one ToString line per entry that has a MAC, sorted; an empty list leaves the file
        /// alone and returns true, and any exception returns false.
        /// </summary>
        private bool SaveScan()
        {
            List<string> SL = new List<string>();
            if (NS.Scaninfos.Count > 0)
            {
                try
                {
                    string FilePath = swtools.GetCommonDocumentsDirForThisApplication() + "MAC_Scan.txt";
                    // Creates the folder on first save so WriteAllLines can create the file.
                    if (!Directory.Exists(System.IO.Path.GetDirectoryName(FilePath)))
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));

                    foreach (ScanInfo SI in NS.Scaninfos)
                    {
                        if (SI.MacAddr != 0)
                            SL.Add(SI.ToString());
                    }
                    // Plain text order, not numeric address order.
                    SL.Sort();
                    File.WriteAllLines(FilePath, SL.ToArray());
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
                return true;
        }
        
        /// <summary>
        /// The file is read before anything is cleared, so a missing or unreadable file returns
        /// false and leaves both lists as they were.
        /// </summary>
        private bool LoadScan()
        {
            string FilePath = swtools.GetCommonDocumentsDirForThisApplication() + "MAC_Scan.txt";
            try
            {
                List<string> SL = File.ReadAllLines(FilePath).ToList();
                NS.Scaninfos.Clear();
                foreach (string Line in SL)
                {
                    // Each line is parsed on its own, so a malformed line is skipped without
                    // losing the others.
                    try
                    {
                        ScanInfo SI = new ScanInfo(Line);
                        NS.Scaninfos.Add(SI);
                        ScanInfos.Add(SI);
                    }
                    catch (Exception) { }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Results belong to the previous range, so editing the range discards them.
        /// </summary>
        private void tbMinIPAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            NS.Scaninfos.Clear();
            ScanInfos.Clear();
        }

        private void tbMaxIPAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            NS.Scaninfos.Clear();
            ScanInfos.Clear();
        }

        /// <summary>
        /// Saves on every close, whether through Accept, Cancel or the window frame.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveScan();
        }

        private void cbAccept_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DoAccept();
        }

        /// <summary>
        /// FoundDevices is the scanner's list itself, not a copy.
        /// </summary>
        private void DoAccept()
        {
            SelectedDevice = lbOutput.SelectedItem as ScanInfo;
            FoundDevices = NS.Scaninfos;
            this.DialogResult = true;
            Close();
        }

        /// <summary>
        /// Accept is only enabled while a device is selected.
        /// </summary>
        private void cbAccept_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (lbOutput.SelectedItem != null);
        }

        private void cbCancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Stops a running scan at its next progress callback before the dialog closes.
            Abbruch = true;
            this.DialogResult = false;
            Close();
        }

        private void cbCancel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void lbOutput_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking an empty spot leaves no selection and does nothing.
            if (lbOutput.SelectedItem != null)
                DoAccept();
        }

        private void cbNetworkCards_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AktNetworkInfo = cbNetworkCards.SelectedItem as NetworkInfo;
            tbMinIPAddr.Text = NetworkTools.GetNetworkAddress(AktNetworkInfo.IPAddress, AktNetworkInfo.SubNetMask).ToString();
            tbMaxIPAddr.Text = NetworkTools.GetBroadcastAddress(AktNetworkInfo.IPAddress, AktNetworkInfo.SubNetMask).ToString();
        }

        private void tbMinMaxIPAddr_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typed text that is not a digit, dot or comma.
            if ("0123456789.,".IndexOf(e.Text) < 0)
                e.Handled = true;
        }

        /// <summary>
        /// Deep search unchecks and hides the product filters, with Hidden keeping their layout
        /// space; without it they are shown again but stay unchecked.
        /// </summary>
        private void SetFilterCBs(bool Checked)
        {
            if (Checked)
            {
                cbFilterEMMC2200.IsChecked = false;
                cbFilterEMMC2200.Visibility = System.Windows.Visibility.Hidden;
                cbFilterEMPQ2300.IsChecked = false;
                cbFilterEMPQ2300.Visibility = System.Windows.Visibility.Hidden;
                cbFilterPQM1588.IsChecked = false;
                cbFilterPQM1588.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                cbFilterEMMC2200.Visibility = System.Windows.Visibility.Visible;
                cbFilterEMPQ2300.Visibility = System.Windows.Visibility.Visible;
                cbFilterPQM1588.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void cbDeepSearch_Checked(object sender, RoutedEventArgs e)
        {
            SetFilterCBs((cbDeepSearch.IsChecked == true));
        }

        private void cbFilter_Checked(object sender, RoutedEventArgs e)
        {
            // wenn ein Filter gesetzt ist, muss Deepsearch ausgeschaltet sein, da DS nur auf Geräten aus is-Versionsdatenbank zurückgreift.
            if ((sender as CheckBox).IsChecked == true)
            {
                cbDeepSearch.IsChecked = false;
            }
        }
    }
}
