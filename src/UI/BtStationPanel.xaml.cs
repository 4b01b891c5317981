/*
 * Drives a Bluetooth scan-and-connect panel by sending text commands through the main window's
 * SendSCPI/RecvSCPI pair and echoing every command and reply to the main window's log. Button
 * handlers read their inputs on the UI thread and check CheckCurrentRunningModule, then hand the
 * command exchange to a pool thread. BtScanProc and BtConnectProc update the device list and
 * connection labels through Dispatcher-marshalled helpers. A DispatcherTimer sweeps the main
 * window's progress bar while a sequence runs, and every exit stops it and sets the bar to full.
 * The address stored on a successful connect is the one Disconnect later sends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuameRo.UI
{
    /// <summary>
    /// BtStationPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BtStationPanel : UserControl
    {

        /// <summary>
        /// Holds whatever Application.Current.MainWindow was when the panel was constructed; every
        /// command, log line and progress update goes through it.
        /// </summary>
        private MainWindow mainWindow;

        /// <summary>
        /// Created along with the control, so its ticks are raised on the dispatcher of the thread
        /// that built the panel; it only animates progress and carries no scan state.
        /// </summary>
        DispatcherTimer blink_timer = new DispatcherTimer();
        /// <summary>
        /// Address of the device last connected by BtConnectProc; Disconnect sends it, and
        /// disconnecting does not clear it.
        /// </summary>
        String connectedBTDevice;

        /// <summary>
        /// Progress position advanced by timer_Tick in steps of 10 toward blink_end (1000),
        /// wrapping back to 0.
        /// </summary>
        int blink_count;
        int blink_end = 1000;

        public BtStationPanel()
        {
            InitializeComponent();
            mainWindow = (MainWindow)(Application.Current.MainWindow);
        }

        private void DisplayLog(String log)
        {
            mainWindow.DisplayLog(log);
        }

        /// <summary>
        /// This and the other setters run their body through Dispatcher.Invoke, which waits for the
        /// UI thread, so the pool-thread procedures below can update controls; called from the UI
        /// thread, the body runs directly.
        /// </summary>
        public void SetText(Label label, String text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    label.Content = text;
                }
            ));
        }

        public void SetBackground(Button btn, Brush brush)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    btn.Background = brush;
                }
            ));
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    btn.IsEnabled = bEnabled;
                }
            ));
        }

        /// <summary>
        /// Returns the 1-based Num of the list entry whose address equals bdAddr, or -1 if there is
        /// none; if several entries match, the last one wins. The caller blocks until the search
        /// has run on the UI thread.
        /// </summary>
        private int FindBtDeviceListItem(String bdAddr)
        {
            int ret = -1;

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    foreach (BTDev dev in BtDevListView.Items)
                    {
                        if (dev.BDAddr == bdAddr) ret = dev.Num;
                    }
                }
            ));

            return ret;
        }

        private void AddBtDeviceListItem(BTDev item)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    // Entries are keyed by address, so a device that turns up again in a later
                    // scan reply is not added twice.
                    if (FindBtDeviceListItem(item.BDAddr) < 0)
                    {
                        // Numbers follow list order starting at 1: with two entries already shown,
                        // the new one gets 3.
                        item.Num = (BtDevListView.Items.Count) + 1;
                        BtDevListView.Items.Add(item);
                    }
                }
            ));
        }

        /// <summary>
        /// Re-enables scanning and empties the list and connection labels; the Connect and
        /// Disconnect buttons are left as they are.
        /// </summary>
        public void ClearPage()
        {
            EnableButton(btnBTScan, true);
            ClearBtDeviceListItem();
        }

        public void ClearBtDeviceListItem()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    BtDevListView.Items.Clear();
                    lblBtConnectedAddr.Content = String.Empty;
                    lblBtConnectedName.Content = String.Empty;
                    lblBtConnectedRssi.Content = String.Empty;
                }
            ));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            blink_count = 0;
            blink_timer.Interval = TimeSpan.FromMilliseconds(500);
            // Removing before adding keeps a single Tick handler even when Loaded fires more than
            // once.
            blink_timer.Tick -= new System.EventHandler(timer_Tick);
            blink_timer.Tick += new System.EventHandler(timer_Tick);

            if (mainWindow != null)
            {
                mainWindow.SetProgress(0, blink_end, false);
            }
        }

        /// <summary>
        /// With a 500 ms interval and steps of 10 toward 1000, one sweep of the bar takes 100
        /// ticks, about 50 seconds, then restarts from 0.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            mainWindow.SetProgress(blink_count, blink_end, false);
            blink_count += 10;
            if (blink_count >= blink_end)
            {
                blink_count = 0;
            }
        }

        private void btnBTScan_Click(object sender, RoutedEventArgs e)
        {
            String rssiFilter = txtBtRssiThreshold.Text;
            String duration = txtBtScanDuration.Text;

            int scanDuration;
            // Only a duration that parses is range-checked; text that doesn't parse skips the
            // check and is still sent as typed.
            if (int.TryParse(duration, out scanDuration))
            {
                if (scanDuration > 20)
                {
                    BkMessageBox.ShowDialog("The maximum value of 'Scan duration' is 20.");
                    return;
                }
            }

            if (!mainWindow.CheckCurrentRunningModule())
            {
                return;
            }

            // The inputs were read above on the UI thread; the command exchange runs on a pool
            // thread so the window stays responsive while it waits for replies.
            Task.Run(() =>
            {
                BtScanProc(rssiFilter, duration);
            });
        }

        private void BtScanProc(String rssiFilter, String duration)
        {
            String error = "";
            blink_count = 0;
            blink_timer.Start();

            // Each command is one send followed by one read of its reply; a send result of zero or
            // less stops the sequence, logs the error and sets the bar to full.
            String cmd = "CONF:BT:SCANFILT " + rssiFilter;
            int nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                return;
            }

            String recv = mainWindow.RecvSCPI(ref error);
            DisplayLog(recv);

            cmd = "CONF:BT:SCANDURA " + duration;
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                return;
            }

            recv = mainWindow.RecvSCPI(ref error);
            DisplayLog(recv);

            // The list is emptied only after both settings have been sent, just before the scan
            // itself starts.
            ClearBtDeviceListItem();

            cmd = "INIT:BT:SCAN ON";
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                return;
            }

            recv = mainWindow.RecvSCPI(ref error);
            // Records may be separated by this control character; turning it into newlines makes
            // the logged reply readable, and the stray newlines are stripped from fields below.
            char DELIMITER = (char)0x1A;
            recv = recv.Replace(DELIMITER, '\n');
            DisplayLog(recv);

            if (recv.Contains("OK"))
            {
                // Drops the first three characters of the reply, then splits the rest into
                // semicolon-separated device records. Each non-empty record must carry at least
                // five comma-separated fields: address, name, type, RSSI and TX power.
                String[] tokens = recv.Substring(3).Split(';');
                foreach (String line in tokens)
                {
                    if (line == "" || line == "\n") continue;

                    String[] attr = line.Split(',');
                    BTDev item = new BTDev();
                    item.BDAddr = attr[0];
                    item.Name = attr[1].Replace("\n", "");
                    item.Type = attr[2].Replace("\n", "").TrimStart().TrimEnd();
                    item.Rssi = attr[3];
                    item.TxPower = attr[4].Replace("\n", "");

                    AddBtDeviceListItem(item);
                }
            }

            blink_timer.Stop();
            mainWindow.SetProgress(blink_end, blink_end, false);
            SetBackground(btnBTScan, Brushes.LightGray);
        }

        private void btnBTConnect_Click(object sender, RoutedEventArgs e)
        {
            // Items holds the BTDev objects added by AddBtDeviceListItem, so the cast below
            // matches what the list contains.
            int index = BtDevListView.SelectedIndex;
            if (index < 0) return;

            BTDev dev = (BTDev)BtDevListView.Items[index];
            String bdAddr = dev.BDAddr;
            if (bdAddr == "")
            {
                return;
            }

            int timeout = 0;
            if (!int.TryParse(txtBtConnTimeout.Text, out timeout))
            {
                return;
            }

            if (!mainWindow.CheckCurrentRunningModule())
            {
                return;
            }

            // The selected BTDev is captured, so the pool thread reads its fields without touching
            // the ListView.
            Task.Run(() =>
            {
                BtConnectProc(timeout, bdAddr, dev.Name, dev.Rssi, dev.Type);
            });
        }

        private void BtConnectProc(int timeout, String bdaddr, String name, String rssi, String type)
        {
            String error = "";
            String rsp;

            // Connect is disabled and the SCPI tab is locked for the whole exchange. Every return
            // path below re-enables the tab, and Connect is re-enabled unless the link came up.
            EnableButton(btnBTConnect, false);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    mainWindow.tabScpi.IsEnabled = false;
                }
            ));

            blink_count = 0;
            blink_timer.Start();

            String cmd = "SET:DEV:ATT 0";
            int nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(btnBTConnect, true);
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate () { mainWindow.tabScpi.IsEnabled = true; }));
                return;
            }

            rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);

            cmd = "INIT:BT:CONN " + bdaddr;
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(btnBTConnect, true);
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate () { mainWindow.tabScpi.IsEnabled = true; }));
                return;
            }

            rsp = mainWindow.RecvSCPI(ref error);
            if (rsp == "")
            {
                // If there is no rsp, wait for a while and get response again.
                System.Threading.Thread.Sleep(500);
                rsp = mainWindow.RecvSCPI(ref error);
            }
            DisplayLog(rsp);

            // On an OK reply, this panel's module is recorded as the running one and the address
            // is kept for Disconnect.
            if (rsp.Contains("OK"))
            {
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.BT_STA);

                connectedBTDevice = bdaddr;
                SetText(lblBtConnectedAddr, bdaddr);
                SetText(lblBtConnectedName, name);

                // RSSI is queried only when the scanned type doesn't contain "LE"; otherwise the
                // RSSI label is left unchanged.
                if (!type.Contains("LE"))
                {
                    cmd = "READ:BT:RSSI " + bdaddr;
                    nRtn = mainWindow.SendSCPI(cmd, ref error);
                    DisplayLog(cmd);
                    if (nRtn <= 0)
                    {
                        DisplayLog(error);
                        // The link is already up at this point, so a failed RSSI query still
                        // enables Disconnect rather than Connect.
                        EnableButton(btnBTDisconnect, true);
                        blink_timer.Stop();
                        mainWindow.SetProgress(blink_end, blink_end, false);
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate () { mainWindow.tabScpi.IsEnabled = true; }));
                        return;
                    }

                    rsp = mainWindow.RecvSCPI(ref error);
                    DisplayLog(rsp);

                    // Any reply without ERR is shown as the RSSI value exactly as received.
                    if (!rsp.Contains("ERR"))
                    {
                        rssi = rsp;
                        SetText(lblBtConnectedRssi, rssi);
                    }
                }

                EnableButton(btnBTDisconnect, true);
            }
            else
            {
                EnableButton(btnBTConnect, true);
            }

            blink_timer.Stop();
            mainWindow.SetProgress(blink_end, blink_end, false);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    mainWindow.tabScpi.IsEnabled = true;
                }
            ));
        }

        private void btnBTDisconnect_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// Runs on the caller's thread, which is the UI thread when the button is clicked, so the
        /// send and read block the window until they return. The module is reset to None only when
        /// the command could be sent; the reply is logged but not inspected.
        /// </summary>
        public void Disconnect()
        {
            String error = "";

            String cmd = "INIT:BT:DISC " + connectedBTDevice;
            int nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                return;
            }

            String rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);

            mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    lblBtConnectedAddr.Content = String.Empty;
                    lblBtConnectedName.Content = String.Empty;
                    lblBtConnectedRssi.Content = String.Empty;
                }
            ));

            EnableButton(btnBTConnect, true);
            EnableButton(btnBTDisconnect, false);  
        }
        
        private void btnBTClear_Click(object sender, RoutedEventArgs e)
        {
            ClearBtDeviceListItem();
        }

        /// <summary>
        /// Only the last character of the entered text is checked, and only digits pass.
        /// </summary>
        private void txtBtScanDuration_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Also allows a lone minus sign so that negative thresholds can be typed.
        /// </summary>
        private void txtBtRssiThreshold_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1) && !e.Text.Equals("-"))
            {
                e.Handled = true;
            }
        }

        private void txtBtConnTimeout_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }
    }
}
