/*
 * Runs a WLAN receive test from a WPF panel. The user picks band, bandwidth and frequency, and the
 * click handler turns those choices into a bandwidth value and a channel number, then starts
 * WlanRxProc on a thread-pool task. WlanRxProc sends SCPI commands through the main window in a
 * fixed order: bandwidth, channel, receiver on, a wait, then receiver off. It reads a reply after
 * each command and stops on a send failure or an "ERR" reply. Updates to the UI from that task go
 * through the Dispatcher helpers, and the measure button stays disabled for the run and is
 * re-enabled on each return path of WlanRxProc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Annotations;
using System.Threading;
using System.Media;

namespace QuameRo.UI
{
    /// <summary>
    /// WlanRxPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WlanRxPanel : UserControl
    {
        /// <summary>
        /// Taken from Application.Current.MainWindow in the constructor; all logging, connection
        /// checks and SCPI traffic go through it.
        /// </summary>
        MainWindow mainWindow;

        /// <summary>
        /// Display strings in the form "MHz (channel)"; the click handler keeps only the text
        /// before "(", so the channel in parentheses is not used and the channel is looked up again
        /// from the frequency.
        /// </summary>
        string[] freq2g_20M = new string[] {"2412 (1)", "2417 (2)", "2422 (3)", "2427 (4)", "2432 (5)", "2437 (6)", "2442 (7)", "2447 (8)", "2452 (9)", "2457 (10)", "2462 (11)", "2467 (12)", "2472 (13)"};
        string[] freq5g_20M = new string[] { "5180 (36)", "5200 (40)", "5220 (44)", "5240 (48)", "5260 (52)", "5280 (56)", "5300 (60)", "5320 (64)", "5500 (100)", "5520 (104)", "5540 (108)", "5560 (112)", "5580 (116)", "5600 (120)", "5620 (124)", "5640 (128)", "5660 (132)", "5680 (136)", "5700 (140)", "5745 (149)", "5765 (153)", "5785 (157)", "5805 (161)", "5825 (165)"};
        string[] freq5g_40M = new string[] { "5190 (38)", "5230 (46)", "5270 (54)", "5310 (62)", "5510 (102)", "5550 (110)", "5590 (118)", "5630 (126)", "5670 (134)", "5755 (151)", "5795 (159)" };
        string[] freq5g_80M = new string[] { "5210 (42)", "5290 (58)", "5530 (106)", "5610 (122)", "5775 (155)"};
        /// <summary>
        /// Keyed by the frequency text without the channel part and filled in UserControl_Loaded,
        /// so GetChannel needs Loaded to have run first. The 5G map also holds 40M and 80M center
        /// frequencies such as 5190 and 5210.
        /// </summary>
        Dictionary<string, int> FrequencyChannel_5G;
        Dictionary<string, int> FrequencyChannel_24G;
        public WlanRxPanel()
        {
            InitializeComponent();

            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        private void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }

        public void SetText(TextBox textbox, string text)
        {
            // Invoke blocks the caller until the UI thread has run the action, which lets these
            // helpers be called from the WlanRxProc task.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                textbox.Text = text;
            }));
        }

        public void SetText(Label label, string text, Brush brush)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                label.Content = text;
                label.Foreground = brush;
            }));
        }

        /// <summary>
        /// Colors the label text Honeydew on success and MistyRose on error.
        /// </summary>
        private void ShowResult(Label label, string msg, bool noError = true)
        {
            if (noError)
            {
                SetText(label, msg, Brushes.Honeydew);
            }
            else
            {
                SetText(label, msg, Brushes.MistyRose);
            }
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                btn.IsEnabled = bEnabled;
            }));
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FrequencyChannel_5G = new Dictionary<string, int>
            {
                 { "5180", 36 }, { "5200", 40 }, { "5220", 44 }, { "5240", 48 }, { "5260", 52 }, { "5280", 56 }, { "5300", 60 }, { "5320", 64}, { "5500", 100 }, { "5520", 104 }, { "5540", 108 }, { "5560", 112 }, { "5580", 116 }, { "5600", 120 }, { "5620", 124 }, { "5640", 128}, { "5660", 132 }, { "5680", 136 }, { "5700", 140 }, { "5720", 144 }, { "5745", 149 }, { "5765", 153 }, { "5785", 157}, { "5805", 161 }, { "5825", 165 }, { "5190", 38 }, { "5230", 46 }, { "5270", 54 }, { "5310", 62 }, { "5510", 102 }, { "5550", 110 }, { "5590", 118 }, { "5630", 126 }, { "5670", 134 }, { "5710", 142 }, { "5755", 151 }, { "5795", 159 }, { "5210", 42}, { "5290", 58 }, { "5530", 106 }, { "5610", 122 }, { "5690", 138 }, { "5775", 155 }, { "5855", 171 }

            };

            FrequencyChannel_24G = new Dictionary<string, int>
            {
                { "2412", 1 }, { "2417", 2 }, { "2422", 3 }, { "2427", 4 }, { "2432", 5 }, { "2437", 6 }, { "2442", 7 }, { "2447", 8 }, { "2452", 9 }, { "2457", 10 }, { "2462", 11 }, { "2467", 12 }, { "2472", 13 }
            };
        }


        public void InitControls()
        {
            SetText(lblResult, "", Brushes.Honeydew);
            EnableButton(BtnWlanRxMeasure, true);
        }

        /// <summary>
        /// Index 0 is 2.4 GHz with only 20M; index 1 is 5 GHz with 20M, 40M and 80M.
        /// </summary>
        private void cmbRxBand_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire while InitializeComponent is still building the controls;
            // this guard skips them until the frequency combo exists.
            if (cmbRxFrequency == null)
                return;
            if (cmbRxBand.SelectedIndex == 0)
            {
                cmbRxBandwidth.Items.Clear();
                cmbRxBandwidth.Items.Add("20M");
            }
            else if (cmbRxBand.SelectedIndex == 1)
            {
                cmbRxBandwidth.Items.Clear();
                cmbRxBandwidth.Items.Add("20M");
                cmbRxBandwidth.Items.Add("40M");
                cmbRxBandwidth.Items.Add("80M");
            }

            // Selecting index 0 raises cmbRxBandwidth_SelectionChanged, which refills the
            // frequency list for the new band.
            cmbRxBandwidth.SelectedIndex = 0;
        }

        private void cmbRxBandwidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbRxFrequency == null)
                return;
            // The list is refilled with nothing selected, so the user must pick a frequency again
            // before the measure button does anything.
            cmbRxFrequency.Items.Clear();
            if (cmbRxBand.SelectedIndex == 0)
            {
                foreach (string f in freq2g_20M)
                {
                    cmbRxFrequency.Items.Add(f);
                }
            }
            else if (cmbRxBand.SelectedIndex == 1)
            {
                if (cmbRxBandwidth.SelectedIndex == 0)
                {
                    foreach (string f in freq5g_20M)
                    {
                        cmbRxFrequency.Items.Add(f);
                    }
                }
                else if (cmbRxBandwidth.SelectedIndex == 1)
                {
                    foreach (string f in freq5g_40M)
                    {
                        cmbRxFrequency.Items.Add(f);
                    }
                }
                else if(cmbRxBandwidth.SelectedIndex == 2)
                {
                    foreach (string f in freq5g_80M)
                    {
                        cmbRxFrequency.Items.Add(f);
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 when the band is neither "a" nor "b" or the frequency is not in the map. For
        /// 40M the listed center channel is lowered by 2 and for 80M by 6: "5190" gives 38 - 2 =
        /// 36, and "5210" gives 42 - 6 = 36.
        /// </summary>
        private int GetChannel(string freq, string band, string bw)
        {
            int ch = 0;
            if(band.ToLower() == "b")
            {
                FrequencyChannel_24G.TryGetValue(freq, out ch);
            }
            else if(band.ToLower() == "a")
            {
                if(FrequencyChannel_5G.TryGetValue(freq, out ch))
                {
                    if(bw == "40M")
                    {
                        ch = ch - 2;
                    }
                    else if(bw == "80M")
                    {
                        ch = ch - 6;
                    }
                }
            }

            return ch;
        }
        private void BtnWlanRxMeasure_Click(object sender, RoutedEventArgs e)
        {
            string band;
            string bandwidth, frequency;
            int channel;
            int duration;
            // Missing selections or an empty duration end the click silently, with no log.
            if (cmbRxBand.SelectedIndex < 0 || cmbRxBandwidth.SelectedIndex < 0 || cmbRxFrequency.SelectedIndex < 0
                || txtWifiRxDuration.Text == "")
                return;

            if (!mainWindow.IsConnected())
            {
                DisplayLog("not connected.");
                return;
            }

            if (!mainWindow.CheckCurrentRunningModule())
                return;

            // Clears the previous packet count before a new run.
            lblRxPacketCnt.Content = string.Empty;

            if (cmbRxBand.SelectedIndex == 0)
                band = "b";
            else
                band = "a";

            // "40M" becomes "40", the value sent with CONF:WLAN:BW.
            bandwidth = cmbRxBandwidth.Text.Replace("M", "");

            // "5190 (38)" becomes "5190", the dictionary key.
            frequency = cmbRxFrequency.Text.Split('(')[0].Trim();
            // Passes the full "40M" text because GetChannel compares against that form.
            channel = GetChannel(frequency, band, cmbRxBandwidth.Text);
            // A 0 from GetChannel means no match, so nothing is sent.
            if(channel <= 0)
            {
                DisplayLog("Failed to get channel!");
                return;
            }
            try
            {
                // Typing is limited to digits, but a value too large for int still makes Parse
                // throw, which is caught and logged.
                duration = Int32.Parse(txtWifiRxDuration.Text);
            }
            catch (Exception)
            {
                DisplayLog("Invalid duration!");
                return;
            }

            ShowResult(lblResult, "", true);
            // Disabled here on the UI thread before the task starts, so a second click cannot
            // start another run.
            BtnWlanRxMeasure.IsEnabled = false;
            // Runs off the UI thread because WlanRxProc blocks on replies and sleeps for the whole
            // duration.
            Task.Run(() =>
            {
                WlanRxProc(band, bandwidth, channel, duration);
            });
        }

        /// <summary>
        /// Each step sends one command, logs it, then reads a reply. A send result of zero or less
        /// ends the run with only a log entry, while a reply containing "ERR" ends it with the
        /// reply shown in lblResult.
        /// </summary>
        private void WlanRxProc(string band, string bandwidth, int channel, int duration)
        {
            string rlt;
            string emsg = "";
            string cmd = "";
            int ret;

            EnableButton(BtnWlanRxMeasure, false);

            //CONF:WLAN:BW 20
            cmd = "CONF:WLAN:BW " + bandwidth; 
            ret = mainWindow.SendSCPI(cmd, ref emsg);
			DisplayLog(cmd);

            if (ret <= 0)
            {
                DisplayLog(emsg);
                EnableButton(BtnWlanRxMeasure, true);
                return; 
            }

            rlt = mainWindow.RecvSCPI(ref emsg, 10);
            DisplayLog(rlt);

            if (rlt.Contains("ERR"))
            {
                ShowResult(lblResult, rlt, false);
                EnableButton(BtnWlanRxMeasure, true);
                return;
            }

            //CONF:WLAN:CHAN 36
            cmd = string.Format("CONF:WLAN:CHAN {0}", channel);

            ret = mainWindow.SendSCPI(cmd, ref emsg);
			DisplayLog(cmd);

            if (ret <= 0)
            {
                DisplayLog(emsg);
                EnableButton(BtnWlanRxMeasure, true);
                return;
            }

            rlt = mainWindow.RecvSCPI(ref emsg, 10);
            DisplayLog(rlt);

            if (rlt.Contains("ERR"))
            {
                ShowResult(lblResult, rlt, false);
                EnableButton(BtnWlanRxMeasure, true);
                return;
            }

            //INIT:WLAN:RX ON 
            cmd = "INIT:WLAN:RX ON";

            ret = mainWindow.SendSCPI(cmd, ref emsg);
			DisplayLog(cmd);

            if (ret <= 0)
            {
                DisplayLog(emsg);
                EnableButton(BtnWlanRxMeasure, true);
                return;
            }

            rlt = mainWindow.RecvSCPI(ref emsg, 10);
            DisplayLog(rlt);

            if (rlt.Contains("ERR"))
            {
                ShowResult(lblResult, rlt, false);
                EnableButton(BtnWlanRxMeasure, true);
                return;
            }

            //duration wait 
            Thread.Sleep(duration * 1000);

            //INIT:WLAN:RX OFF 
            cmd = "INIT:WLAN:RX OFF";
            // Unlike the earlier steps, a failed send here is only logged: the reply is still read
            // and the button still re-enabled.
            ret = mainWindow.SendSCPI(cmd, ref emsg);
			DisplayLog(cmd);

            if (ret <= 0)
            {
                DisplayLog(emsg);
            }

            rlt = mainWindow.RecvSCPI(ref emsg, 10);
            DisplayLog(rlt);

            //OK,161.000000  
            if (rlt.Contains("OK"))
            {
                // For "OK,161.000000" the text after the first comma, "161.000000", is shown as
                // the packet count; with no comma, IndexOf gives -1 and the whole reply is shown.
                int idx = rlt.IndexOf(",");
                string countstr = rlt.Substring(idx + 1);
                ShowResult(lblRxPacketCnt, countstr, true);
            }


            EnableButton(BtnWlanRxMeasure, true);
        }

        /// <summary>
        /// Rejects typed input whose last character is not a digit, so only digits reach the
        /// duration box through typing.
        /// </summary>
        private void txtWifiRxDuration_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!char.IsDigit(e.Text, e.Text.Length - 1))
                e.Handled = true;
        }
    }
}
