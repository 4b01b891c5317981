/*
 * Drives an instrument's WLAN access-point mode by sending text commands through the main window's
 * SendSCPI/RecvSCPI pair and shows the replies in this panel. Every exchange is a send followed by
 * a receive, with both echoed to the main window's log, and most sequences stop at the first
 * failed send or at a reply containing "ERR". The AP start, status query and throughput test run
 * on Task.Run workers, which touch controls only through the Dispatcher-marshalled setters.
 * Frequency tables map MHz strings to channel numbers for the frequency combo box, and a
 * DispatcherTimer sweeps the main window's progress bar while a throughput test waits. State
 * shared between handlers is the main window's running-module value, the throughput-client flag
 * and the enabled state of the run, stop, ping and throughput buttons.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using BkLogger;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace QuameRo.UI
{
    /// <summary>
    /// APPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class APPanel : UserControl
    {
        /// <summary>
        /// Frequency-to-channel tables keyed by the MHz text exactly as it appears in
        /// cmbApFrequency, so the combo text can be looked up without parsing; no key appears in
        /// more than one table.
        /// </summary>
        Dictionary<string, int> FrequencyChannel_5G_20;
        Dictionary<string, int> FrequencyChannel_5G_40;
        Dictionary<string, int> FrequencyChannel_5G_80;
        Dictionary<string, int> FrequencyChannel_24G;

        MainWindow mainWindow;
        /// <summary>
        /// Set true by StartThroughputTest once its command is sent, and set false by
        /// StopThroughputClient after a reply without "ERR"; rbServer_Changed reads it to decide
        /// whether a client run must be stopped first.
        /// </summary>
        bool bOnThroughputClient = false;
        /// <summary>
        /// Created with the control on the UI thread, so its Tick handler runs there and can call
        /// mainWindow directly.
        /// </summary>
        DispatcherTimer blink_timer = new DispatcherTimer();
        /// <summary>
        /// Progress maximum for the sweep; blink_count is the current position within 0..blink_end.
        /// </summary>
        int blink_end = 1000;
        int blink_count = 0;
        public APPanel()
        {
            InitializeComponent();
            // All command traffic, logging and progress updates in this panel go through this
            // reference, which is taken once at construction.
            mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;

            FrequencyChannel_5G_20 = new Dictionary<string, int>
            {
                { "5180", 36 }, { "5200", 40 }, { "5220", 44 }, { "5240", 48 }, { "5260", 52 },
                { "5280", 56 }, { "5300", 60 }, { "5320", 64 }, { "5500", 100 }, { "5520", 104 },
                { "5540", 108 }, { "5560", 112 }, { "5580", 116 }, { "5660", 132 }, { "5680", 136},
                { "5700", 140 }, { "5745", 149 }, { "5765", 153 }, { "5785", 157 }, { "5805", 161}, { "5825", 165 }
            };
            // 5GHz band at 40 MHz bandwidth
            FrequencyChannel_5G_40 = new Dictionary<string, int>
            {
                { "5190", 38 }, { "5230", 46 }, { "5270", 54 }, { "5310", 62 }, { "5510", 102 },
                { "5550", 110 }, { "5590", 118 }, { "5630", 126 }, { "5670", 134 }, { "5755", 151 }, { "5795", 159}
            };
            // 5GHz band at 80 MHz bandwidth
            FrequencyChannel_5G_80 = new Dictionary<string, int>()
            {
                { "5210", 42 }, { "5290", 58 }, { "5530", 106 }, { "5610", 122 }, { "5775", 155 }
            };
            FrequencyChannel_24G = new Dictionary<string, int>()
            {
                { "2412", 1 }, { "2417", 2 }, { "2422", 3 }, { "2427", 4 }, { "2432", 5 }, { "2437", 6 }, { "2442", 7 },
                { "2447", 8 }, { "2452", 9 }, { "2457", 10 }, { "2462", 11 },{ "2467", 12 }, { "2472", 13 }
            };
        }
        /// <summary>
        /// Prepares the progress sweep and resets the main window's bar to empty, but does not
        /// start the timer; StartThroughputTest does that.
        /// </summary>
        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            blink_count = 0;
            blink_timer.Interval = TimeSpan.FromMilliseconds(500);
            // Removing the handler before adding it keeps exactly one subscription when Loaded
            // fires more than once; otherwise each reload would add another Tick call and the bar
            // would advance several steps per tick.
            blink_timer.Tick -= new EventHandler(timer_Tick);
            blink_timer.Tick += new EventHandler(timer_Tick);
            if (mainWindow != null)
            {
                mainWindow.SetProgress(0, blink_end, false);
            }
        }
        /// <summary>
        /// Moves the bar as a busy indicator rather than real progress: at 500 ms per tick and 10
        /// per step it reaches 1000 after 100 ticks, 50 seconds, then restarts at 0.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            mainWindow.SetProgress(blink_count, blink_end, false);
            blink_count += 10;
            if (blink_count >= blink_end)
            {
                blink_count = 0;
            }
        }
        void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }
        /// <summary>
        /// These setters wrap the change in Dispatcher.Invoke, which blocks the calling worker
        /// until the UI thread has applied it, so updates from a worker appear in the order they
        /// were made.
        /// </summary>
        public void SetText(TextBox textbox, string text)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    textbox.Text = text;
                    // Keeps the end of long command output visible after replacing the text.
                    textbox.ScrollToEnd();
                }
                ));
        }
        public void SetText(Label label, string text)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    label.Content = text;
                }
                ));
        }
        public void SetText(RadioButton radioButton, string text, Brush brush)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    radioButton.Content = text;
                    radioButton.Foreground = brush;
                }
                ));
        }
        public void EnableButton(Button btn, bool bEnabled)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    btn.IsEnabled = bEnabled;
                }
                ));
        }
        /// <summary>
        /// Returns the Num of the row whose MAC equals id, or -1 when none does; if several rows
        /// matched, the last one's Num would win. Invoke is synchronous, so ret is assigned before
        /// it is returned.
        /// </summary>
        int FindAssocListItem(string id)
        {
            int ret = -1;
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    foreach (AssocItem item in AssocListView.Items)
                    {
                        if (item.MAC == id)
                        {
                            ret = item.Num;
                        }
                    }
                }
                ));
            return ret;
        }
        void AddAssocListItem(AssocItem item)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    // Rows are unique by MAC; a new row is numbered from the current count, so
                    // with two rows present the next one gets Num 3.
                    if (FindAssocListItem(item.MAC) < 0)
                    {
                        item.Num = AssocListView.Items.Count + 1;
                        AssocListView.Items.Add(item);
                    }
                }
                ));
        }
        void ClearAssocListItem()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    AssocListView.Items.Clear();
                }
                ));
        }
        /// <summary>
        /// Empties the ping target, ping result and iperf server label, then the station list;
        /// ApStop calls this as its last step.
        /// </summary>
        public void ClearPage()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate ()
                {
                    txtAPPingTest.Text = string.Empty;
                    txtAPPingResult.Text = string.Empty;
                    lblIperfServerStatus.Content = string.Empty;
                }
                ));
            this.ClearAssocListItem();
        }
        /// <summary>
        /// Searches the 2.4 GHz table, then 5 GHz at 20, 40 and 80 MHz, and returns 0 when no table
        /// has the key, because a failed TryGetValue leaves ret at 0; for example "5210" is found
        /// only in the 80 MHz table and gives 42.
        /// </summary>
        int GetChannel(string freq)
        {
            int ret = 0;
            if (FrequencyChannel_24G.TryGetValue(freq, out ret))
            {
                return ret;
            }
            else if (FrequencyChannel_5G_20.TryGetValue(freq, out ret))
            {
                return ret;
            }
            else if (FrequencyChannel_5G_40.TryGetValue(freq, out ret))
            {
                return ret;
            }
            else if (FrequencyChannel_5G_80.TryGetValue(freq, out ret))
            {
                return ret;
            }
            else
                return ret;

        }

        /// <summary>
        /// Refills the frequency list whenever either band button changes; the 5 GHz choice lists
        /// only the 20 MHz keys, so 40 and 80 MHz frequencies are never offered here.
        /// </summary>
        private void rbApBand_CheckChanged(object sender, RoutedEventArgs e)
        {
            cmbApFrequency.Items.Clear();
            if (rbApBand24G.IsChecked == true)
            {
                foreach (string freq in FrequencyChannel_24G.Keys)
                {
                    cmbApFrequency.Items.Add(freq);
                }

            }
            else if (rbApBand5G.IsChecked == true)
            {
                foreach (string freq in FrequencyChannel_5G_20.Keys)
                {
                    cmbApFrequency.Items.Add(freq);
                }
            }
        }

        private void cmbApFrequency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void BtnGetApStatus_Click(object sender, RoutedEventArgs e)
        {
            // The status query does several blocking receives, so it runs off the UI thread and
            // reports back through the marshalled setters.
            Task.Run(new Action(() => { GetApStatusProc(); }));
        }

        /// <summary>
        /// Rebuilds the station list from the status reply, querying signal strength for each
        /// reachable station, then logs the general WLAN info reply.
        /// </summary>
        void GetApStatusProc()
        {

            string scpi = "";
            string res = "";
            string errmsg = "";
            ClearAssocListItem();
            scpi = "READ:WLAN:STAT?";
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            // A failed status send is logged, but the method still goes on to receive and parse.
            if (ret <= 0)
            {
                DisplayLog(errmsg);
            }
            const char delimiter = (char)0x1a;

            res = mainWindow.RecvSCPI(ref errmsg, 10);
            // The reply separates its lines with this control character; turning them into
            // newlines lets the table be split below.
            res = res.Replace(delimiter, '\n');
            DisplayLog(res);
            int sp = -1;
            // parse
            sp = res.IndexOf("OK");
            if (sp >= 0)
            {
                // sp + 3 skips "OK" and the one separator after it, so words holds one station per
                // line in the form IP,MAC,state,RX rate,TX rate.
                string[] words = res.Substring(sp + 3).Split('\n');
                foreach (string word in words)
                {
                    // Parsing ends at the first empty line, such as the one a trailing separator
                    // leaves after the last station.
                    if (word == "")
                    {
                        break;
                    }
                    string[] stationInfo = word.Split(',');
                    if (stationInfo[2] == "REACHABLE")
                    {
                        string macaddress = stationInfo[1];
                        scpi = "READ:WLAN:RSSI " + macaddress;
                        mainWindow.SendSCPI(scpi, ref errmsg);
                        DisplayLog(scpi);
                        // Reusing res here is harmless because the station lines were already
                        // split into words.
                        res = mainWindow.RecvSCPI(ref errmsg, 10);
                        DisplayLog(res);
                        AssocItem item = new AssocItem();
                        item.MAC = macaddress;
                        item.RSSI = res.Replace("\n", "");
                        item.IPAddr = stationInfo[0];
                        // Index 4 goes to TXRate and index 3 to RXRate; both fields may start with
                        // a tab, which is trimmed.
                        item.TXRate = stationInfo[4].TrimStart('\t');
                        item.RXRate = stationInfo[3].TrimStart('\t');
                        AddAssocListItem(item);
                    }
                }
            }
            // The info reply is only written to the log and is not parsed.
            scpi = "READ:WLAN:INFO?";
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
        }

        private void BtnApRun_Click(object sender, RoutedEventArgs e)
        {
            int channel;
            // With neither band selected the click does nothing and shows no message.
            if (rbApBand24G.IsChecked == false && rbApBand5G.IsChecked == false)
            {
                return;
            }
            if (cmbApFrequency.Text == "" || txtApSsid.Text == "" || txtApPassword.Text == "" || txtApIP.Text == "" 
                || txtDhcpRange1.Text == "" || txtDhcpRange2.Text == "")
            {
                BkMessageBox.ShowDialog("Please enter all items.");
                return;
            }

            // Stops here when the main window's running-module check returns false.
            if (!mainWindow.CheckCurrentRunningModule()) return;

            string ip = txtApIP.Text;
            // The 5 GHz band is sent as letter "a" with protocol "AC", and 2.4 GHz as "b" with
            // protocol "N".
            string band = (rbApBand5G.IsChecked == true ? "a" : "b");
            string freq   = cmbApFrequency.Text;
            string ssid = txtApSsid.Text;
            string password = txtApPassword.Text;
            string dhcpRange1 = txtDhcpRange1.Text;
            string dhcpRange2 = txtDhcpRange2.Text;
            string proto = "";
            switch (band)
            {
                case "a":
                    proto = "AC";
                    break;
                case "b":
                    proto = "N";
                    break;
            }
            // Checked after the empty-field test, so an empty password gets the generic message
            // and a 1 to 7 character one gets this one.
            if (password.Length < 8)
            {
                BkMessageBox.ShowDialog("Password must be at least 8 characters long.");
                return;
            }
            // bw is 20 on every path, including a frequency found in neither table; channel is
            // filled by TryGetValue but only bw is passed on.
            int bw = 20;

            if (FrequencyChannel_24G.TryGetValue(freq, out channel))
            {
                bw = 20;
            }
            else if (FrequencyChannel_5G_20.TryGetValue(freq, out channel))
            {
                bw = 20;
            }

            // Control values are copied into locals on the UI thread first, because the worker
            // does not read controls.
            Task.Run(new Action(() => { StartAP(ssid, ip, password, band, freq, dhcpRange1, dhcpRange2, proto, bw); }));
        }
        /// <summary>
        /// Configures and starts the AP in a fixed order: attenuation 0, frequency, protocol, SSID,
        /// password, address, DHCP range start and end, then AP ON. A failed send logs errmsg and
        /// stops, and a reply containing "ERR" stops without further logging, leaving the buttons
        /// as they were.
        /// </summary>
        void StartAP(string ssid, string ip, string pw, string band, string freq, string range1, string range2, string protocol, int bw)
        {
            string errmsg = "";
            // The reply to the attenuation reset is logged but not checked for "ERR".
            string scpi = "SET:DEV:ATT 0";
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            string res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            // The frequency is sent with a unit suffix, so a selection of 5180 becomes
            // "CONF:WLAN:FREQ 5180MHz".
            scpi = "CONF:WLAN:FREQ " + freq + "MHz";
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }

            scpi = "CONF:WLAN:PROT " + protocol;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }


            scpi = "CONF:WLAN:SSID " + ssid;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }

            scpi = "CONF:WLAN:PW " + pw;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            // The real password is sent, but the log shows only a masked copy.
            DisplayLog("CONF:WLAN:PW ********");
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }
            scpi = "CONF:WLAN:ADDR " + ip;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }
            scpi = "CONF:WLAN:RNGS " + range1;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            
            if (res.Contains("ERR"))
            {
                return;
            }
            scpi = "CONF:WLAN:RNGE " + range2;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            
            if (res.Contains("ERR"))
            {
                return;
            }
            scpi = "INIT:WLAN:AP ON";
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            // Polls for the AP ON reply up to 20 times, sleeping 500 ms after each empty or failed
            // receive, which adds up to 9.5 s of sleep on top of the receive timeouts; the loop
            // ends early on a non-empty reply with no error message.
            for (int i = 0; i < 20; i++)
            {
                res = mainWindow.RecvSCPI(ref errmsg, 10);
                if (res != "" && errmsg == "")
                    break;
                Thread.Sleep(500);
            }
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }
            // A final reply with neither "ERR" nor "OK" changes no state or buttons.
            if (res.Contains("OK"))
            {
                // Marks the AP as running, clears the main window's AP list and enables ping,
                // throughput and stop while disabling run; ApStop reverses these.
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.AP_ON);
                mainWindow.ClearApList();
                EnableButton(btnAPPingTest, true);
                EnableButton(btnThroughputStart, true);
                EnableButton(BtnApRun, false);
                EnableButton(BtnApStop, true);
            }
        }
        /// <summary>
        /// Runs on the UI thread, so the panel waits for each of the four exchanges; count, wait
        /// and TTL are sent before the ping that uses them.
        /// </summary>
        private void btnAPPingTest_Click(object sender, RoutedEventArgs e)
        {
            string errmsg = "";
            string scpi, res;
            string host = txtAPPingTest.Text;
            string count = txtAPPingCount.Text;
            string timeout = txtAPPingTimeout.Text;
            string ttl = txtAPPingTTL.Text;
            // An empty target returns before anything is cleared or sent.
            if (txtAPPingTest.Text == "")
            {
                return;
            }
            txtAPPingResult.Text = string.Empty;
            // Only failed sends stop the ping sequence; the replies to the three settings are
            // logged but not checked.
            scpi = "CONF:WLAN:PCNT " + count;
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);

            scpi = "CONF:WLAN:PWAIT " + timeout;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);

            scpi = "CONF:WLAN:PTTL " + ttl;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            scpi = "INIT:WLAN:PING " + host;
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            const char delimiter = (char)0x1a;

            res = res.Replace(delimiter, '\n');
            int sp = -1;
            // The result box shows the reply after "OK" and its separator; without "OK" it stays
            // empty, as cleared above.
            if ((sp = res.IndexOf("OK")) >= 0)
            {
                txtAPPingResult.Text = res.Substring(sp + 3);
            }
        }

        private void BtnApStop_Click(object sender, RoutedEventArgs e)
        {
            ApStop();
        }
        /// <summary>
        /// Turns the AP off, stops any throughput client, resets attenuation to 0 and then restores
        /// the idle button and module state; any early return leaves buttons and module state
        /// unchanged.
        /// </summary>
        public void ApStop()
        {
            string errmsg = "";
            string scpi = "INIT:WLAN:AP OFF";
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            string res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }
            // The throughput client is stopped only after the AP OFF reply is free of "ERR".
            StopThroughputClient();

            scpi = "SET:DEV:ATT 0";
            ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            EnableButton(BtnApRun, true);
            EnableButton(BtnApStop, false);
            EnableButton(btnAPPingTest, false);
            EnableButton(btnThroughputStart, false);
            mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);
            ClearPage();
        }

        /// <summary>
        /// Selecting a station copies its IP address into the ping target box.
        /// </summary>
        private void AssocListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AssocListView.SelectedIndex >= 0)
            {
                AssocItem item = (AssocItem)AssocListView.Items.GetItemAt(AssocListView.SelectedIndex);
                txtAPPingTest.Text = item.IPAddr;
            }
        }

        /// <summary>
        /// Enter in the AP address box fills the DHCP range; txtApIP_KeyDown does the same for Tab.
        /// </summary>
        private void txtApIP_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SetRangeAuto();
            }
        }

        private void txtApIP_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                SetRangeAuto();
            }
        }

        private void SetRangeAuto()
        {
            string[] splittedIP = txtApIP.Text.Split('.');
            if (splittedIP.Length == 4)
            {
                bool bSuccess = true;
                int[] addr = new int[splittedIP.Length];
                for (int i = 0; i < splittedIP.Length; i++)
                {
                    bSuccess &= int.TryParse(splittedIP[i], out addr[i]);
                }
                if (bSuccess)
                {
                    txtDhcpRange1.Text = string.Format("{0}.{1}.{2}.{3}", addr[0], addr[1], addr[2], addr[3] + 1);
                    txtDhcpRange2.Text = string.Format("{0}.{1}.{2}.{3}", addr[0], addr[1], addr[2], 254);
                }
            }
        }

        /// <summary>
        /// Rejects input whose last typed character is not a digit.
        /// </summary>
        private void txtApChannel_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Allows one character at a time that is a digit or a dot, and rejects a second dot.
        /// </summary>
        private void txtTPutAtten_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 숫자 포맷에 맞지 않는 문자 입력을 방지합니다.
            if (!Regex.IsMatch(e.Text, @"^[0-9.]$"))
            {
                e.Handled = true;
                return;
            }

            TextBox textBox = sender as TextBox;
            if (e.Text == "." && textBox.Text.Contains("."))
            {
                e.Handled = true;
                return;
            }
        }
        /// <summary>
        /// Caps parsed values at 60: typing "75" turns the text into "60" and moves the caret to
        /// the end. Setting Text raises this handler again, but "60" is not above 60, so it stops
        /// there. Text that does not parse is cleared, except a lone "." kept so a value like ".5"
        /// can still be typed.
        /// </summary>
        private void txtTPutAtten_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            if (double.TryParse(textBox.Text, out double value))
            {
                // 값이 60보다 큰지 확인합니다.
                if (value > 60)
                {
                    textBox.Text = "60"; // 최대값을 60으로 제한합니다.
                    textBox.CaretIndex = textBox.Text.Length;
                }
            }
            else if (!string.IsNullOrEmpty(textBox.Text) && textBox.Text != ".")
            {
                textBox.Text = ""; // 무효한 입력 시 비워줍니다.
            }
        }
        /// <summary>
        /// An empty iperf command is ignored; otherwise the test runs on a worker because its reply
        /// takes a while.
        /// </summary>
        private void btnThroughputStart_Click(object sender, RoutedEventArgs e)
        {
            string command = txtIPerfCommand.Text;
            if (command == string.Empty)
            {
                return;
            }
            Task.Run(new Action(() => { StartThroughputTest(command); }));
        }
        /// <summary>
        /// Runs one iperf client test: starts the progress sweep, sends the command line, waits up
        /// to 30 on the receive, strips the "OK," or "ERR," prefix and shows the remaining output,
        /// then fills the bar to its maximum.
        /// </summary>
        void StartThroughputTest(string iperfCommand)
        {
            string errmsg = "";
            string res = "";
            string output = "";

            blink_count = 0;
            blink_timer.Start();
            SetText(txtIPerfResult, string.Empty);
            // For "-c host -t 10 -i 1" the substring taken is " 10", which Int32.Parse reads as
            // 10; when "-t " is last and has no following space, endIndex is -1, Substring throws
            // and the exception is only logged at debug level.
            int dashIndex = iperfCommand.IndexOf("-t ");
            if (dashIndex > 0)
            {
                try
                {
                    int endIndex = iperfCommand.IndexOf(" ", dashIndex + 3);
                    int toutSec = Int32.Parse(iperfCommand.Substring(dashIndex + 2, endIndex - dashIndex-2));
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(ex.Message);
                }
            }
            string scpi = "INIT:WLAN:THRU ON," + iperfCommand;
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                // On a failed send the sweep is stopped and the bar filled, so it does not keep
                // running.
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 30);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                output = res.Replace("ERR,", "");
            }
            // With neither prefix present output stays empty, so the result box ends up blank.
            if (res.Contains("OK"))
            {
                output = res.Replace("OK,", "");
                SetText(lblIperfServerStatus, string.Empty);
            }
            const char delimiter = (char)0x1a;
            output = output.Replace(delimiter, '\n');
            SetText(txtIPerfResult, output);
            // Set after any successful send, whatever the reply said.
            bOnThroughputClient = true;
            blink_timer.Stop();
            mainWindow.SetProgress(blink_end, blink_end, false);
        }

        private void btnThroughputStop_Click(object sender, RoutedEventArgs e)
        {
            StopThroughputClient();
        }
        /// <summary>
        /// Ends the iperf client run; after an "OK" reply the label reports the server as running.
        /// The flag is cleared and the start button enabled only when the send succeeded and the
        /// reply has no "ERR".
        /// </summary>
        public void StopThroughputClient()
        {
            string errmsg = "";
            SetText(lblIperfServerStatus, string.Empty); ;
            string scpi = "INIT:WLAN:THRU OFF";
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            string res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }
            if (res.Contains("OK"))
            {
                SetText(lblIperfServerStatus, " iperf3 server is running.");
            }
            bOnThroughputClient = false;
            EnableButton(btnThroughputStart, true);
        }

        /// <summary>
        /// Sends the attenuation text as typed; the range 0..60 is enforced only by the
        /// txtTPutAtten input handlers.
        /// </summary>
        private void btnTPutSetAtten_Click(object sender, RoutedEventArgs e)
        {
            string errmsg = "";
            string scpi, res;
            string atten = txtTPutAtten.Text;
            scpi = "SET:DEV:ATT " + atten;
            int ret = mainWindow.SendSCPI(scpi, ref errmsg);
            DisplayLog(scpi);
            if (ret <= 0)
            {
                DisplayLog(errmsg);
                return;
            }
            res = mainWindow.RecvSCPI(ref errmsg, 10);
            DisplayLog(res);
            if (res.Contains("ERR"))
            {
                return;
            }
            if (res.Contains("OK"))
            {
                DisplayLog("The attenuation value is set to " +atten+".");
            }
        }

        /// <summary>
        /// Keeps the client button opposite to the server button. Choosing server stops an active
        /// client run, which sets the status label on success, or sets the label directly, then
        /// shows the server grid and highlights the selected button in white.
        /// </summary>
        private void rbServer_Changed(object sender, RoutedEventArgs e)
        {
            rbClient.IsChecked = !rbServer.IsChecked;
            if (rbServer.IsChecked == true)
            {
                if (bOnThroughputClient)
                {
                    StopThroughputClient();
                }
                else
                {
                    SetText(lblIperfServerStatus, " iperf3 server is running.");
                }
                gridIperfServer.Visibility = Visibility.Visible;
                gridIperfClient.Visibility = Visibility.Collapsed;
                rbClient.Foreground = Brushes.Black;
                rbServer.Foreground = Brushes.White;
            }
            else
            {
                gridIperfClient.Visibility = Visibility.Visible;
                gridIperfServer.Visibility = Visibility.Collapsed;

                rbClient.Foreground = Brushes.White;
                rbServer.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Mirrors rbServer_Changed for the client button, but choosing client does not send any
        /// command.
        /// </summary>
        private void rbClient_Changed(object sender, RoutedEventArgs e)
        {
            rbServer.IsChecked = !rbClient.IsChecked;
            if (rbClient.IsChecked == true)
            {
                gridIperfClient.Visibility = Visibility.Visible;
                gridIperfServer.Visibility = Visibility.Collapsed;
                rbClient.Foreground = Brushes.White;
                rbServer.Foreground = Brushes.Black;
            }
            else
            {
                gridIperfServer.Visibility = Visibility.Visible;
                gridIperfClient.Visibility = Visibility.Collapsed;
                rbClient.Foreground = Brushes.Black;
                rbServer.Foreground = Brushes.White;
            }

        }
    }
    /// <summary>
    /// One row of the associated-station list; Num is its 1-based position when added and MAC is
    /// the key used to avoid duplicate rows.
    /// </summary>
    public class AssocItem
    {
        public int Num { get; set; }
        public string MAC { get; set; }
        public string IPAddr { get; set; }
        public string TXRate { get; set; }
        public string RXRate { get; set; }
        public string RSSI { get; set; }
    }
}
