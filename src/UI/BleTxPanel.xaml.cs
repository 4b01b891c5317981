/*
 * Starts and stops a continuous BLE transmission on the instrument through MainWindow's SCPI calls
 * and tracks whether it is on. The start handler checks frequency and power, then BleTxStartProc
 * sends channel, power and the start command on a pool thread. Only an OK reply to the start
 * command sets bBleTxOn, records BLE_TX as MainWindow's running module and swaps which of the
 * start and stop buttons is enabled. BleTxStop reverses all of this on an OK reply. OnDisconnect
 * sends the stop command only while bBleTxOn is set.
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
    /// Interaction logic for BleTxPanel.xaml
    /// </summary>
    public partial class BleTxPanel : UserControl
    {
        MainWindow mainWindow;

        /// <summary>
        /// True from an OK reply to INIT:BLE:TX ON until an OK reply to INIT:BLE:TX OFF;
        /// OnDisconnect reads it to decide whether a stop command is needed.
        /// </summary>
        private bool bBleTxOn;

        public BleTxPanel()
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

        public void SetText(System.Windows.Controls.Label label, string text, System.Windows.Media.Brush brush)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    label.Content = text;
                    label.Foreground = brush;
                }));
        }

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
                    txtBleTxFreq.Text = string.Empty;
                }));
        }

        private void BtnBleTxStart_Click(object sender, RoutedEventArgs e)
        {
            if (txtBleTxFreq.Text == "")
                return;

            // Returns before parsing when MainWindow's running-module check returns false.
            if (!mainWindow.CheckCurrentRunningModule()) return;

            int channel;
            try
            {
                int freq;
                // Even values from 2402 to 2480 map to indexes 0 to 39 in 2-unit steps; for
                // example, 2426 gives 12. Odd values and values outside that span show an error
                // and stop.
                if ((int.TryParse(txtBleTxFreq.Text, out freq) ) && (freq%2==0))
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
            catch (Exception)
            {
                return;
            }

            ShowResult(lblResult, "");
            string txpower = txtBlePower.Text;
            // Power is passed on as text, so only its characters are checked: digits, minus and
            // point. For example, -4.5 passes, and an empty box also passes because All is true
            // when there are no characters.
            if (!txpower.All(c => Char.IsDigit(c) || c == '-' || c == '.'))
            {
                ShowResult(lblResult, "Invalid Power!", false);
                return;
            }
            // The SCPI exchange runs on a pool thread, which is why BleTxStartProc updates
            // controls only through the Dispatcher helpers.
            Task.Run(() => BleTxStartProc(channel, txpower));
        }

        private void BleTxStartProc(int channel, string power)
        {
            string resMsg;
            string msg = "";
            string cmd = "";

            // Commands go out in this order: channel, power, then start. Any failed send or ERR
            // reply ends the sequence before transmission starts, leaving bBleTxOn and the buttons
            // unchanged.
            cmd= string.Format("CONF:BLE:CHAN {0}", channel);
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

            cmd = "CONF:BLE:POW " + power;
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                return;
            }


            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            // An ERR reply to the power command is only logged; the result label keeps its
            // previous text.
            if (resMsg.Contains("ERR"))
            {
                return;
            }


            cmd = "INIT:BLE:TX ON";
            nSendLen = mainWindow.SendSCPI(cmd, ref msg);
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
            else if (resMsg.Contains("OK"))
            {
                bBleTxOn = true;
                // Records BLE_TX as MainWindow's running module; BleTxStop sets it back to None
                // after an OK reply.
                mainWindow.SetCurrentRunningModule (ELTENIA100A_MODULE.BLE_TX);
                EnableButton(BtnBleTxStart, false);
                EnableButton(BtnBleTxStop, true);
                ShowResult(lblResult, "BLE Started.");
            }
        }

        private void BtnBleTxStop_Click(object sender, RoutedEventArgs e)
        {
            BleTxStop();
        }

        /// <summary>
        /// Also callable from outside this panel. A failed send or an ERR reply leaves bBleTxOn,
        /// both buttons and the running module as they were.
        /// </summary>
        public void BleTxStop()
        {
            string msg = "";
            string cmd = "INIT:BLE:TX OFF";
            int nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                return;
            }

            string resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            if (resMsg.Contains("ERR"))
            {
                return;
            }
            else if (resMsg.Contains("OK"))
            {
                bBleTxOn = false;
                EnableButton(BtnBleTxStart, true);
                EnableButton(BtnBleTxStop, false);
                ShowResult(lblResult, "BLE Stopped.");
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);
            }
        }

        /// <summary>
        /// Sends the stop command only if bBleTxOn is set. On an OK reply it clears just the flag,
        /// leaving the buttons and the running module untouched.
        /// </summary>
        public void OnDisconnect()
        {
            string msg = string.Empty;
            string cmd = "INIT:BLE:TX OFF";

            if (bBleTxOn == true)
            {
                int nSendLen = mainWindow.SendSCPI(cmd, ref msg);
                DisplayLog(cmd);
                if (nSendLen <= 0)
                {
                    DisplayLog(msg);
                    return;
                }

                string resMsg = mainWindow.RecvSCPI(ref msg, 10);
                DisplayLog(resMsg);
                if (resMsg.Contains("OK"))
                {
                    bBleTxOn = false;
                }
            }
        }

        private void txtBleTxFreq_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void txtBlePower_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts a final digit, or an input of exactly - or ., so negative and fractional
            // power values can be typed. The whole text is checked again when start is clicked.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1) &&
                !Object.Equals(e.Text, "-") && !Object.Equals(e.Text, "."))
            {
                e.Handled = true;
            }
        }
    }
}
