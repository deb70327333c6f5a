using System;
using System.Windows;
using Network_Tools;

namespace Network_Scan_Example
{
    // Opens the scan dialog as a host program would and shows what it hands back.
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application App = new Application();
            Network_Scan_Window Dialog = new Network_Scan_Window();
            Dialog.Setup(false, true, true, false);
            // ShowDialog returns a nullable bool; only true means the dialog was confirmed, so
            // cancelling or closing shows nothing.
            if (Dialog.ShowDialog() == true)
                MessageBox.Show(String.Format("Gewähltes Gerät: {0}\nGefundene Geräte: {1}", Dialog.SelectedDevice, Dialog.FoundDevices.Count), "Network Scan");
        }
    }
}
