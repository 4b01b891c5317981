/*
 * Runs a timed BLE receive test on the instrument reached through MainWindow and shows the packet
 * count it reports. The click handler checks the frequency and duration text on the UI thread. It
 * then passes a channel index and a duration in seconds to BleRxProc on a pool thread. BleRxProc
 * sends SCPI commands in a fixed order (set channel, start receiving, wait, stop receiving) and
 * reads one reply after each. Because it runs off the UI thread, every control change goes through
 * the Dispatcher-based SetText and EnableButton helpers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace QuameRo.UI
{
    /// <summary>
    /// Interaction logic for BleRxPanel.xaml
    /// </summary>
    public partial class BleRxPanel : UserControl
    {
        /// <summary>
        /// Set from the application's main window in the constructor, so the cast throws if that
        /// window is not a MainWindow; all logging, SCPI traffic and module checks go through it.
        /// </summary>
        MainWindow mainWindow;

        public BleRxPanel()
        {
            InitializeComponent();

            mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
        }

        private void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }

        public void SetText(System.Windows.Controls.Label label, string text, System.Windows.Media.Brush brush)
        {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
            // finishes, so BleRxProc can call this from its pool thread.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    label.Content = text;
                    label.Foreground = brush;
                }));
        }

        public void SetText(System.Windows.Controls.TextBox textbox, string text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    textbox.Text = text;
                }));
        }

        /// <summary>
        /// Success text uses a Honeydew foreground and error text uses MistyRose; an empty message
        /// with the default flag clears the label before a run.
        /// </summary>
        private void ShowResult(System.Windows.Controls.Label label, string msg, bool noError = true)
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
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    btn.IsEnabled = bEnabled;
                }));
        }

        private void Notice(string msg)
        {
            mainWindow.Notice(msg);
        }

        public void ClearPage()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    txtBleRxFreq.Text = string.Empty;
                    txtBleRxDuration.Text = string.Empty;
                    lblBlePacketCnt.Content = string.Empty;
                }));
        }

        private void BtnBleRxMeasure_Click(object sender, RoutedEventArgs e)
        {
            if (txtBleRxFreq.Text == "" || txtBleRxDuration.Text == "")
                return;

            // Stops here when MainWindow's running-module check returns false, before any input is
            // parsed or any command is sent.
            if (!mainWindow.CheckCurrentRunningModule()) return;

            lblBlePacketCnt.Content = string.Empty;

            int channel;
            try
            {
                int freq;
                // Only even values are accepted, and they map in 2-unit steps from 2402: 2402
                // gives 0, 2440 gives 19 and 2480 gives 39. An odd value such as 2441 is rejected
                // here, and values outside 2402 to 2480 fail the range check below.
                if ((int.TryParse(txtBleRxFreq.Text, out freq)) && (freq % 2 == 0))
                {
                    channel = (freq - 2402) / 2;
                }
                else
                {
                    ShowResult(lblResult, "Invalid Frequency!", false);
                    return;
                }
                if (channel < 0 || channel > 39)
                {
                    ShowResult(lblResult, "Invalid Frequency!", false);
                    return;
                }
            }
            catch(Exception)
            {
                return;
            }

            int duration;
            try
            {
                // A duration that does not parse is reported only in the main log, not in the
                // result label.
                duration = int.Parse(txtBleRxDuration.Text);
            }
            catch(Exception)
            {
                DisplayLog("Invalid duration!");
                return;
            }

            ShowResult(lblResult, "");
            // Runs on a pool thread so the sleep in BleRxProc does not freeze the window.
            Task.Run(() => BleRxProc(channel, duration));
        }

        /// <summary>
        /// Each step sends one command, logs it and reads one reply. A send length of zero or less
        /// means the send failed, and msg then holds the reason. A reply containing ERR ends the
        /// sequence.
        /// </summary>
        private void BleRxProc(int channel, int duration)
        {
            string resMsg;
            string msg = "";
            string cmd = "";

            cmd = string.Format("CONF:BLE:CHAN {0}", channel);
            int nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                return;
            }
            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            if (resMsg.Contains("ERR"))
            {
                ShowResult(lblResult, resMsg, false);
                return;
            }


            // The button is disabled only after the channel is accepted, so every exit below
            // re-enables it.
            EnableButton(BtnBleRxMeasure, false);

            cmd = "INIT:BLE:RX ON";
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBleRxMeasure, true);
                return;
            }

            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            if (resMsg.Contains("ERR"))
            {
                ShowResult(lblResult, resMsg, false);
                EnableButton(BtnBleRxMeasure, true);
                return;
            }

            // Blocks this pool thread for the requested seconds while the instrument receives; a
            // duration of 0 stops receiving at once.
            System.Threading.Thread.Sleep(duration*1000);


            cmd = "INIT:BLE:RX OFF";
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBleRxMeasure, true);
                return;
            }

            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            if (resMsg.Contains("ERR"))
            {
                ShowResult(lblResult, resMsg, false);
                EnableButton(BtnBleRxMeasure, true);
                return;
            }
            else if (resMsg.Contains("OK"))
            {
                // The count is the text after the first comma, so a reply of OK,123 shows 123.
                // With no comma, IndexOf gives -1 and the whole reply is shown.
                int idx = resMsg.IndexOf(",");
                string packetCnt = resMsg.Substring(idx + 1);
                ShowResult(lblBlePacketCnt, packetCnt, true);
                ShowResult(lblResult, resMsg, true);
            }

            EnableButton(BtnBleRxMeasure, true);
        }

        private void txtBleRxFreq_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed input is checked; a non-digit there is
            // blocked before it reaches the box.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void txtBleRxDuration_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }
    }
}
