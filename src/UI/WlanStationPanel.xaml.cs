/*
 * Drives a WLAN station panel by sending SCPI text commands through the main window to scan for
 * access points, join one, set transmit power, ping and disconnect, and shows the replies in a
 * list, in labels and in the main window's log. Scan and connect run on a worker thread via
 * Task.Run, so every control change they make goes through the Dispatcher-wrapped helpers
 * (SetText, EnableButton, AddApListItem and the clear methods). A scan fills ApListView from
 * parsed reply lines, and Connect reads the selected row and the password on the UI thread before
 * starting its worker. While connecting, a DispatcherTimer moves the main window's progress bar,
 * and the buttons stay disabled until the exchange ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using QuameRo;


namespace QuameRo.UI
{
    public partial class WlanStationPanel : UserControl
    {
        /// <summary>
        /// Taken from the application's main window in the constructor; every SCPI send and
        /// receive, log line and progress update goes through it.
        /// </summary>
        private MainWindow mainWindow;

        /// <summary>
        /// Drives the progress animation during a connect; its Tick handler is attached in
        /// UserControl_Loaded.
        /// </summary>
        DispatcherTimer blink_timer = new DispatcherTimer();
        /// <summary>
        /// Current progress value shown by timer_Tick, stepped by 10 and wrapped to 0 on reaching
        /// blink_end.
        /// </summary>
        private int blink_count;
        /// <summary>
        /// Progress maximum; SetProgress(blink_end, blink_end) is used to show completion.
        /// </summary>
        private int blink_end = 1000;

        public WlanStationPanel()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }
        private void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }

        private void Notice(string msg)
        {
            mainWindow.Notice(msg);
        }
        public void SetText(TextBox textbox, string text)
        {
            // Dispatcher.Invoke is synchronous, so a worker thread waits here until the UI thread
            // has applied the text; this is what lets ScanProc and ConnectToApProc call it.
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    textbox.Text = text;
                }
                ));
        }

        public void SetText(Label label, string text)
        {
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        label.Content = text;
                    }
                    ));
        }
        public void EnableButton(Button btn, bool bEnabled)
        {
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        btn.IsEnabled = bEnabled;
                    }
                    ));
        }

        /// <summary>
        /// Returns the Num of the last list item whose SSID equals id, or -1 if none does; e.g.
        /// with items A (Num 1) and B (Num 2), "B" gives 2 and "C" gives -1.
        /// </summary>
        private int FindApListItem(string id)
        {
            int nSelectItem = -1;
            this.Dispatcher.Invoke(
                          System.Windows.Threading.DispatcherPriority.Normal, new Action(
                              delegate ()
                              {
                                  foreach (APItem item in ApListView.Items)
                                  {
                                      if (item.SSID == id)
                                      {
                                          nSelectItem = item.Num;
                                      }
                                  }
                              }
                              ));
            return nSelectItem;
        }
        private void AddApListItem(APItem item)
        {
            // Rows are keyed by SSID: if a row with the same SSID exists, the new item is dropped
            // even when its address differs. Num is the count plus one, so rows are numbered 1, 2,
            // 3… in the order they are added; with two rows present the next gets 3.
            this.Dispatcher.Invoke(
                          System.Windows.Threading.DispatcherPriority.Normal, new Action(
                              delegate ()
                              {
                                  if (FindApListItem(item.SSID) < 0)
                                  {
                                      item.Num = ApListView.Items.Count + 1;
                                      ApListView.Items.Add(item);
                                  }
                              }
                              ));
        }

        private int GetListItemCount()
        {
            int cnt = 0;
            // The count is read on the UI thread and copied into the captured local before
            // returning.
            this.Dispatcher.Invoke(
                          System.Windows.Threading.DispatcherPriority.Normal, new Action(
                              delegate ()
                              {
                                  cnt = ApListView.Items.Count;
                              }
                              ));
            return cnt;

        }
        public void ClearApListItem()
        {
            this.Dispatcher.Invoke(
                         System.Windows.Threading.DispatcherPriority.Normal, new Action(
                             delegate ()
                             {
                                 ApListView.Items.Clear();
                             }
                             ));
        }

        public void ClearPage()
        {
            // Resets the panel to its unconnected state: the password, ping and link fields are
            // blanked, the AP list is emptied, Connect, Scan and Tx power are enabled, and
            // Disconnect is disabled.
            this.Dispatcher.Invoke(
                                 System.Windows.Threading.DispatcherPriority.Normal, new Action(
                                     delegate ()
                                     {
                                         // Station Information
                                         txtStaPasswd.Text = string.Empty;

                                         // Ping Test
                                         txtStaPingAddr.Text = string.Empty;
                                         txtStaPingResult.Text = string.Empty;

                                         // Link Information
                                         lblStaAPRssi.Content = string.Empty;
                                         lblStaAPTxRate.Content = string.Empty;
                                         lblStaAPRxRate.Content = string.Empty;
                                         lblStaAPChan.Content = string.Empty;
                                         
                                     }
                                     ));
            SetText(lblStationStatus, string.Empty);
            
            ClearApListItem();

            EnableButton(BtnConnectToAP, true);
            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(BtnScan, true);
            EnableButton(btnSetTxPower, true);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            blink_count = 0;
            blink_timer.Interval = TimeSpan.FromMilliseconds(500);
            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // more than once, for example when the panel is shown again.
            blink_timer.Tick -= new EventHandler(timer_Tick);
            blink_timer.Tick += new EventHandler(timer_Tick);

            // The progress bar starts empty at 0 of blink_end.
            if (mainWindow != null)
                mainWindow.SetProgress(0, blink_end, false);
        }

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // The main window decides whether a scan may start now; if it returns false, nothing
            // is sent and the list is kept.
            if (mainWindow.CheckCurrentRunningModule() == false)
                return;
            // The list is cleared on the UI thread before the worker starts, so old rows never mix
            // with new results.
            ClearApListItem();
            Task.Run(() =>
            {
                ScanProc();
            });

        }

        /// <summary>
        /// Runs on a worker thread. It disables all five buttons, sends INIT:WLAN:SCAN ON, parses
        /// the reply and adds one row per matched line. If the send returns 0 or less, it logs the
        /// error and re-enables every button except Disconnect.
        /// </summary>
        private void ScanProc()
        {
            EnableButton(BtnScan, false);
            EnableButton(BtnConnectToAP, false);
            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(btnSetTxPower, false);
            EnableButton(btnStaPingTest, false);

            string error = "";

            string msg = "INIT:WLAN:SCAN ON";
            int nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnScan, true);
                EnableButton(BtnConnectToAP, true);
                EnableButton(btnSetTxPower, true);
                EnableButton(btnStaPingTest, true);
                return;
            }
            string buf = mainWindow.RecvSCPI(ref error, 10);
            // Character code 26 in the reply is turned into a line break so ParseWifiScan can
            // split it into rows.
            buf = buf.Replace((char)26, '\n');
            DisplayLog(buf);

            var results = ParseWifiScan(buf);
            foreach (var item in results)
            {
                APItem ap = new APItem();
                // The parsed array order is address, ssid, mode, channel, rate, signal, bars,
                // security; mode, signal and security are not put in the row.
                ap.Addr = item[0];
                ap.SSID = item[1];
                ap.Channel = item[3];
                ap.Rate = item[4];
                ap.Bars = item[6];
                AddApListItem(ap);
            }

            EnableButton(BtnScan, true);
            EnableButton(BtnConnectToAP, true);
            EnableButton(btnSetTxPower, true);
            EnableButton(btnStaPingTest, true);
        }

        // WiFi 스캔 결과를 파싱하는 함수
        private List<string[]> ParseWifiScan(string input)
        {
            var results = new List<string[]>();

            // Splitting on both \n and \r with empty entries removed means CRLF endings produce no
            // blank lines.
            var lines = input.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            // 첫 번째 줄은 무시하고 그 아래 줄부터 처리
            for (int i = 1; i < lines.Length; i++)
            {
                // The first line is skipped as a header. Lines that do not match the pattern below
                // are dropped silently.
                var line = lines[i].Trim();

                // 정규식을 사용해 필요한 정보 추출
                string pattern = @"^\*?\s*([0-9A-F:]{17})\s+(.+?)\s{2,}(\w+)\s+(\d+)\s+(\d+\s+Mbit/s)\s+(\d+)\s+(\S+)\s+(\S+)";
                // The pattern allows an optional leading '*', then a 17-character hex-and-colon
                // address and an SSID that runs up to the first gap of two or more spaces,
                // followed by mode, channel, "N Mbit/s" rate, signal, bars and security tokens.
                // For example, "AA:BB:CC:DD:EE:01  Lab AP  Infra  11  130 Mbit/s  82  ****  WPA2"
                // gives ssid "Lab AP", channel "11" and rate "130 Mbit/s". An SSID containing two
                // spaces in a row is cut at that point.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                var match = regex.Match(line);
                if (match.Success)
                {
                    string address = match.Groups[1].Value.Trim();
                    string ssid = match.Groups[2].Value.Trim();
                    string mode = match.Groups[3].Value.Trim();
                    string channel = match.Groups[4].Value.Trim();
                    string rate = match.Groups[5].Value.Trim();
                    string signal = match.Groups[6].Value.Trim();
                    string bars = match.Groups[7].Value.Trim();
                    string security = match.Groups[8].Value.Trim();

                    results.Add(new[] { address, ssid, mode, channel, rate, signal, bars, security });
                }
            }

            return results;
        }

        private void BtnConnectToAP_Click(object sender, RoutedEventArgs e)
        {
            // Restarts the progress animation from zero; ConnectToApProc resets it again when it
            // starts.
            blink_count = 0;
            ConnectToAp();
        }
        /// <summary>
        /// Fires every 500 ms while connecting and steps the bar 0, 10, …, 990, then wraps to 0, so
        /// one full sweep takes 100 ticks, or 50 seconds.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            mainWindow.SetProgress(blink_count, blink_end, false);
            blink_count += 10;
            if (blink_count >= blink_end)
                blink_count = 0;
        }
        private void menuConnectAP_Click(object sender, RoutedEventArgs e)
        {
            ConnectToAp();
        }

        /// <summary>
        /// Runs on the UI thread. An empty field sends nothing. Otherwise the typed digits are sent
        /// as CONF:WLAN:POW and the reply is logged.
        /// </summary>
        private void btnSetTxPower_Click(object sender, RoutedEventArgs e)
        {
            string error = "";
            string msg;
            string recv;

            if (txtStaTxPower.Text == "")
                return;

            msg = "CONF:WLAN:POW " + txtStaTxPower.Text;
            int nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                return;
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);
        }

        private void ConnectToAp()
        {
            // Selection, SSID, password and power are read here on the UI thread, because the
            // worker started below cannot read controls directly.
            int sel = ApListView.SelectedIndex;
            if (sel < 0)
                return;
            APItem item = (APItem)ApListView.Items.GetItemAt(sel);
            string ssid = item.SSID;            
            string pw = txtStaPasswd.Text;
            string txpower = txtStaTxPower.Text;

            // The channel is taken from the scanned row, not from the device's link reply.
            SetText(lblStaAPChan, item.Channel);
            
            Task.Run(() =>
            {
                ConnectToApProc(ssid, pw, txpower);
            });
        }

        /// <summary>
        /// Runs on a worker. The command order is attenuation reset (SET:DEV:ATT 0), then the
        /// password only when one was typed, then SSID, then INIT:WLAN:CONN. Only a failed first
        /// send aborts; later send failures are logged and the sequence carries on.
        /// </summary>
        private void ConnectToApProc(string ssid, string pw, string txpower)
        {
            EnableButton(BtnConnectToAP, false);
            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(btnSetTxPower, false);
            EnableButton(btnStaPingTest, false);
            EnableButton(BtnScan, false);

            blink_count = 0;
            blink_timer.Start();

            string msg = "";
            string recv = "";
            string error = "";

            msg = "SET:DEV:ATT 0";
            int nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnConnectToAP, true);
                EnableButton(btnSetTxPower, true);
                EnableButton(btnStaPingTest, true);
                EnableButton(BtnScan, true);
                blink_timer.Stop();
                mainWindow.SetProgress(blink_end, blink_end, false);
                return;
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            if (pw != "")
            {
                msg = "CONF:WLAN:PW " + pw;
                mainWindow.SendSCPI(msg, ref error);
                // The log shows asterisks in place of the password that was actually sent.
                DisplayLog("CONF:WLAN:PW ********");
                recv = mainWindow.RecvSCPI(ref error, 10);
                DisplayLog(recv);
            }
            msg = "CONF:WLAN:SSID " + ssid;
            mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            msg = "INIT:WLAN:CONN " + ssid;
            nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
            }

            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            // Success is judged only by "OK" appearing in the reply to the connect command; on
            // success the main window is told the station module is now running.
            if (recv.IndexOf("OK") >= 0)
            {
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.STA_ON);
                int pos = -1;
                string my_ip = recv.IndexOf("ip") >= 0 ? recv.Substring(recv.IndexOf("ip")).Replace("\n", "") : "";
                // Polls the status up to 5 times, 500 ms apart, and stops at the first reply that
                // contains "OK".
                for (int i = 0; i < 5; i++)
                {
                    error = "";
                    msg = "READ:WLAN:STAT?";
                    nSendLen = mainWindow.SendSCPI(msg, ref error);
                    DisplayLog(msg);
                    if (nSendLen <= 0)
                    {
                        DisplayLog(error);
                    }

                    recv = mainWindow.RecvSCPI(ref error, 10);
                    DisplayLog(recv);
                    if ((pos = recv.IndexOf("OK")) >= 0)
                        break;
                    Thread.Sleep(500);
                }
                if (pos > 0)
                {
                    var tmp = recv.Substring(pos + 3).Split(' ');
                    string status = tmp[2];
                }
                msg = "READ:WLAN:LINK?";
                mainWindow.SendSCPI(msg, ref error);
                DisplayLog(msg);
                recv = mainWindow.RecvSCPI(ref error, 10);
                recv = recv.Replace((char)26, '\n');
                DisplayLog(recv);
                // Each line of the link reply is checked for three labels; the text after a label
                // is shown as is, with 7 and 11 being the lengths of "signal:" and "tx
                // bitrate:"/"rx bitrate:". For example, "\tsignal: -45 dBm" shows " -45 dBm".
                var lines = recv.Split('\n');

                foreach (var line in lines)
                {
                    if ((pos = line.IndexOf("signal:")) >= 0)
                    {
                        SetText(lblStaAPRssi, line.Substring(pos + 7));
                    }
                    if ((pos = line.IndexOf("tx bitrate:")) >= 0)
                    {
                        SetText(lblStaAPTxRate, line.Substring(pos + 11));
                    }
                    if ((pos = line.IndexOf("rx bitrate:")) >= 0)
                    {
                        SetText(lblStaAPRxRate, line.Substring(pos + 11));
                    }
                }

                SetText(lblStationStatus, (ssid + " Connection successful.  ( my " + my_ip + " )"));

                // After a successful join only Disconnect is offered; on failure Connect stays
                // available instead.
                EnableButton(BtnConnectToAP, false);
                EnableButton(BtnDisconnectFromAP, true);                
            }
            else
            {
                EnableButton(BtnConnectToAP, true);
                EnableButton(BtnDisconnectFromAP, false);                
            }
            EnableButton(btnSetTxPower, true);
            EnableButton(btnStaPingTest, true);
            EnableButton(BtnScan, true);

            // In both outcomes the animation stops and the bar is shown full.
            blink_timer.Stop();
            mainWindow.SetProgress(blink_end, blink_end, false);
        }

        private void BtnDisconnectFromAP_Click(object sender, RoutedEventArgs e)
        {
            DisconnectFromAP();
        }

        /// <summary>
        /// Public, and runs on whichever thread calls it; it sends INIT:WLAN:DISC, and even if the
        /// send fails it still reads a reply, marks no module as running and blanks the link
        /// display.
        /// </summary>
        public void DisconnectFromAP()
        {
            String msg = "";
            String recv = "";
            String error = "";
            msg = "INIT:WLAN:DISC";
            int nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);
            ClearStationLinkInfo();

            EnableButton(BtnConnectToAP, true);
            EnableButton(BtnDisconnectFromAP, false);
        }

        /// <summary>
        /// Runs on the UI thread. An empty address returns before anything is sent. Count, timeout
        /// and TTL are sent in that order as they are typed, each as its own command with its reply
        /// read, and any failed send stops the sequence before the ping.
        /// </summary>
        private void BtnStaPingTest_Click(object sender, RoutedEventArgs e)
        {
            string error = "";
            string msg;
            string recv;
            string ip_addr = txtStaPingAddr.Text;
            string count = txtStaPingCount.Text;
            string timeout = txtStaPingTimeout.Text;
            string ttl = txtStaPingTTL.Text;

            if (txtStaPingAddr.Text == "")
                return;

            txtStaPingResult.Text = string.Empty;

            msg = "CONF:WLAN:PCNT " + count;
            int nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                return;
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            msg = "CONF:WLAN:PWAIT " + timeout;
            nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                return;
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            msg = "CONF:WLAN:PTTL " + ttl;
            nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                return;
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            DisplayLog(recv);

            msg = "INIT:WLAN:PING " + ip_addr;
            nSendLen = mainWindow.SendSCPI(msg, ref error);
            DisplayLog(msg);
            if (nSendLen <= 0)
            {
                DisplayLog(error);
                return;
            }
            recv = mainWindow.RecvSCPI(ref error, 10);
            recv = recv.Replace((char)26, '\n');
            DisplayLog(recv);

            int pos = -1;
            // The result box gets the text that starts 3 characters after "OK", which skips "OK"
            // and one separator character; a reply without "OK" leaves the box empty.
            if ((pos = recv.IndexOf("OK")) >= 0)
            {
                txtStaPingResult.Text = recv.Substring(pos + 3);
            }
        }

        /// <summary>
        /// Sets control properties directly, so it must be called on the UI thread, unlike
        /// ClearStationLinkInfo, which it calls.
        /// </summary>
        private void ClearStationTab()
        {
            txtStaTxPower.Text = string.Empty;
            txtStaPasswd.Text = string.Empty;
            txtStaPingResult.Text = string.Empty;

            ClearStationLinkInfo();
        }

        private void ClearStationLinkInfo()
        {
            // Wrapped in Dispatcher.Invoke so DisconnectFromAP can call it from any thread; it
            // also clears the ping fields and the status label.
            this.Dispatcher.Invoke(
                                     System.Windows.Threading.DispatcherPriority.Normal, new Action(
                                         delegate ()
                                         {
                                             lblStaAPIP.Content = string.Empty;
                                             lblStaAPRxRate.Content = string.Empty;
                                             lblStaAPTxRate.Content = string.Empty;
                                             lblStaAPRssi.Content = string.Empty;
                                             lblStaAPProtocol.Content = string.Empty;
                                             lblStaAPChan.Content = string.Empty;
                                             txtStaPingAddr.Text = string.Empty;
                                             txtStaPingResult.Text = string.Empty;

                                             lblStationStatus.Content = string.Empty;
                                         }
                                         ));
        }

        private void txtStaTxPower_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed text is checked; if it is not a digit, the
            // input is marked handled and does not reach the box.
            if (!char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }
    }
}
