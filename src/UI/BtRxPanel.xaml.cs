/*
 * Configures and runs a BT receive test on the instrument through MainWindow and shows the packet
 * count from its reply. The click handler checks the address, frequency and duration, and turns
 * the two combo-box choices into a packet-type name. BtRxProc then runs on a pool thread and sends
 * channel, address, packet type and receive duration, followed by the start command whose reply
 * carries the count. The duration is handed to the instrument rather than waited out locally. The
 * measure button stays disabled from the first command until the sequence ends.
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
    /// Interaction logic for BtRxPanel.xaml
    /// </summary>
    public partial class BtRxPanel : UserControl
    {
        /// <summary>
        /// Set from the application's main window in the constructor; the cast throws if that
        /// window is not a MainWindow.
        /// </summary>
        MainWindow mainWindow;

        public BtRxPanel()
        {
            InitializeComponent();

            mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
        }

        private void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }

        public void SetText(System.Windows.Controls.TextBox textbox, string text)
        {
            // Dispatcher.Invoke runs the assignment on the UI thread and blocks the caller until
            // it finishes, so pool-thread code can use it.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    textbox.Text = text;
                }));
        }

        public void SetText(System.Windows.Controls.Label label, string text, System.Windows.Media.Brush brush)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    label.Content = text;
                    label.Foreground = brush;
                }));
        }

        /// <summary>
        /// Honeydew marks a success and MistyRose an error; an empty message with the default flag
        /// clears the label.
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

        public void ClearPage()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    txtBtRxFreq.Text = string.Empty;
                    lblBtRxPktCnt.Content = string.Empty;
                }));
        }

        /// <summary>
        /// Re-enables the measure button whatever its current state, through the Dispatcher so any
        /// thread may call it.
        /// </summary>
        public void InitControls()
        {
            EnableButton(BtnBtRxMeasure, true);
        }

        private void BtnBtRxMeasure_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently while frequency or duration is blank or no packet type is chosen.
            if (txtBtRxFreq.Text == "" || txtBtRxDuration.Text ==""
                || cmbBtRxPktType.SelectedIndex<0)
                return;

            if (!mainWindow.CheckCurrentRunningModule()) return;


            lblBtRxPktCnt.Content = string.Empty;

            // Only the count of colon-separated parts (six or more) and the character set are
            // checked. For example, 00:1A:2B:3C:4D:5E passes, while 001A2B3C4D5E fails because it
            // is a single part.
            if (txtBtRxAddr.Text.Split(':').Length < 6
                || !txtBtRxAddr.Text.All(c => Uri.IsHexDigit(c) || c == ':'))
            {
                DisplayLog("Invalid Address");
                return;
            }

            int channel;
            try
            {
                int freq;
                // Any integer is accepted and mapped one to one, without the even-value rule of
                // the BLE panels: 2402 gives channel 0, 2441 gives 39 and 2480 gives 78.
                if ((int.TryParse(txtBtRxFreq.Text, out freq)))
                {
                    channel = freq - 2402;
                }
                else
                {
                    ShowResult(lblResult, "Invalid Frequency!", false);
                    return;
                }
                if (channel < 0 || channel > 78)
                {
                    ShowResult(lblResult, "Invalid Frequency!", false);
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            string BDAddr = txtBtRxAddr.Text;
            int duration;
            if (!int.TryParse(txtBtRxDuration.Text, out duration))
            {
                DisplayLog("Invalid duration!");
                return;
            }
            string type = "";

            // The packet type picks the DH1, DH3 or DH5 family, and the packet length picks the
            // plain, 2- or 3- prefix; for example, type 1 with length 2 gives 3-DH3. A length
            // index outside 0 to 2 leaves type empty, and the command is sent with no argument.
            if(cmbBtRxPktType.SelectedIndex==0)
            {
                if (cmbBtRxPktLen.SelectedIndex == 0)
                    type = "DH1";
                else if (cmbBtRxPktLen.SelectedIndex == 1)
                    type = "2-DH1";
                else if (cmbBtRxPktLen.SelectedIndex == 2)
                    type = "3-DH1";
            }
            else if (cmbBtRxPktType.SelectedIndex == 1)
            {
                if (cmbBtRxPktLen.SelectedIndex == 0)
                    type = "DH3";
                else if (cmbBtRxPktLen.SelectedIndex == 1)
                    type = "2-DH3";
                else if (cmbBtRxPktLen.SelectedIndex == 2)
                    type = "3-DH3";
            }
            else if (cmbBtRxPktType.SelectedIndex == 2)
            {
                if (cmbBtRxPktLen.SelectedIndex == 0)
                    type = "DH5";
                else if (cmbBtRxPktLen.SelectedIndex == 1)
                    type = "2-DH5";
                else if (cmbBtRxPktLen.SelectedIndex == 2)
                    type = "3-DH5";
            }

            ShowResult(lblResult, "");
            // The address text is passed exactly as typed, and the exchange runs on a pool thread.
            Task.Run(() => BtRxProc(channel, BDAddr, type, duration));


        }
        
        private void BtRxProc(int channel, string bdaddr, string type, int duration)
        {
            string resMsg;
            string msg = "";

            // Disabled before the first command, so every return below re-enables it.
            EnableButton(BtnBtRxMeasure, false);

            string cmd = "CONF:BT:CHAN "+channel.ToString();
            int nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBtRxMeasure, true);
                return;
            }

            // Replies to the four configuration commands are only logged. An ERR reply does not
            // stop the sequence; only a failed send does.
            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);


            cmd = "CONF:BT:ADDR "+bdaddr;
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBtRxMeasure, true);
                return;
            }

            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);

            cmd = "CONF:BT:TYPE "+type;
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBtRxMeasure, true);
                return;
            }

            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);


            // The receive time goes to the instrument with this command, and this method has no
            // sleep of its own, unlike the BLE receive panel.
            cmd = "CONF:BT:RXDURA "+duration.ToString();
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBtRxMeasure, true);
                return;
            }

            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);


            cmd = "INIT:BT:RX ON";
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                EnableButton(BtnBtRxMeasure, true);
                return;
            }

            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            if (resMsg.Contains("ERR"))
            {
                // An ERR reply shows an empty message in the error colour, so the details appear
                // only in the log.
                ShowResult(lblResult, "", false);
            }
            else if (resMsg.Contains("OK"))
            {
                // The count is the field between the first and second commas; for example, a reply
                // of OK,150,0 gives 150.
                int idx = resMsg.IndexOf(",");
                int idx2 = resMsg.IndexOf(",", idx + 1);
                string cnt = resMsg.Substring(idx+1, idx2 - idx-1);

                ShowResult(lblBtRxPktCnt, cnt, true);
            }

            EnableButton(BtnBtRxMeasure, true);
        }

        private void txtBtRxFreq_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed input is tested; a non-digit there is
            // blocked.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void txtBtRxDuration_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Uses the same digit-only filter as the frequency box.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }
    }
}
