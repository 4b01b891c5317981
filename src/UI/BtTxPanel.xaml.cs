/*
 * Configures and starts a Bluetooth transmit test through the main window's SCPI send and receive
 * calls, and stops it again. The Start handler validates the frequency, address and power fields
 * on the UI thread. A pool thread then sends the channel, address, packet type and power settings
 * and finally INIT:BT:TX ON, halting at the first send failure or ERR reply. The bTxOn flag is set
 * only on an OK reply, which lets OnDisconnect stop a running transmission. BtTxStop clears the
 * flag when the device answers OK.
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
    /// BtTxPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BtTxPanel : UserControl
    {

        private MainWindow mainWindow;
        /// <summary>
        /// True from an OK reply to INIT:BT:TX ON until an OK reply to INIT:BT:TX OFF.
        /// </summary>
        private Boolean bTxOn;
        public BtTxPanel()
        {
            InitializeComponent();
            mainWindow = (MainWindow)(Application.Current.MainWindow);
        }

        private void DisplayLog(String log)
        {
            mainWindow.DisplayLog(log);
        }

        private void Notice(String msg)
        {
            mainWindow.Notice(msg);
        }

        /// <summary>
        /// Like the other setters here, marshals through Dispatcher.Invoke so BtTxStartProc can
        /// update controls from its pool thread.
        /// </summary>
        public void SetText(TextBox textbox, String text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    textbox.Text = text;
                }
            ));
        }
        public void SetText(Label label, String text, Brush brush)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    label.Content = text;
                    label.Foreground = brush;
                }
            ));
        }

        /// <summary>
        /// Successes are drawn in Honeydew and errors in MistyRose as the label's text colour;
        /// passing an empty msg clears the label.
        /// </summary>
        private void ShowResult(Label label, String msg, bool noError = true)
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
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    btn.IsEnabled = bEnabled;
                }
            ));
        }

        /// <summary>
        /// Clears only the frequency box; the address, power and result label are kept.
        /// </summary>
        public void ClearPage()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action
            (
                delegate ()
                {
                    txtBtTxFreq.Text = string.Empty;
                }
            ));
        }

        public void InitControls()
        {
            EnableButton(BtnBtTxStart, true);
            EnableButton(BtnBtTxStop, false);
        }

        /// <summary>
        /// Stops transmission only if this panel started it; otherwise it does nothing.
        /// </summary>
        public void OnDisconnect()
        {
            if (bTxOn) BtTxStop();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void BtnBtTxStart_Click(object sender, RoutedEventArgs e)
        {
            int channel;
            String type="";
            // Any empty field cancels the start silently, without a message.
            if (txtBtTxFreq.Text == "" ||
                txtBtTxAddr.Text == "" ||
                txtBtPower.Text == "")
            {
                return;
            }

            if (!mainWindow.CheckCurrentRunningModule())
            {
                return;
            }
            try
            {
                int freq;
                if (int.TryParse(txtBtTxFreq.Text, out freq))
                {
                    // The frequency is entered in MHz and mapped to a channel offset from 2402:
                    // 2412 gives channel 10. Only 2402 to 2480, which is channels 0 to 78, is
                    // accepted.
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

            // Control values are copied here on the UI thread because WPF controls can't be read
            // from the pool thread that runs the procedure.
            String BDAddr = txtBtTxAddr.Text;
            type = cmbBtTxPktType.Text;
            String txpower = txtBtPower.Text;

            ShowResult(lblResult, "");

            Task.Run(() =>
            {
                BtTxStartProc(channel, BDAddr, type, txpower);
            });
        }

        private void BtTxStartProc(int channel, String bdaddr, String type, String power)
        {
            String error = "";
            String rsp = "";
            String cmd = "";

            // Both buttons stay disabled during setup; failure paths re-enable only Start, and
            // Stop is enabled only after an OK reply to INIT:BT:TX ON.
            EnableButton(BtnBtTxStart, false);
            EnableButton(BtnBtTxStop, false);

            //CONF:BT:CHAN 10
            //OK
            cmd = String.Format("CONF:BT:CHAN {0}", channel);
            // Every setting follows the same pattern: send, read one reply, and stop on a send
            // result of zero or less or on a reply containing ERR.
            int nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);
            if (rsp.Contains("ERR"))
            {
                ShowResult(lblResult, rsp, false);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            //CONF:BT:ADDR 00:00:00:00:00:55
            //OK
            cmd = "CONF:BT:ADDR " + bdaddr;
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);
            if (rsp.Contains("ERR"))
            {
                ShowResult(lblResult, rsp, false);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            //CONF:BT:TYPE DH5
            //OK
            cmd = "CONF:BT:TYPE " + type;
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnBtTxStart, true);
                return;
            }
            rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);
            if (rsp.Contains("ERR"))
            {
                ShowResult(lblResult, rsp, false);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            //CONF:BT:POW -20
            //OK
            cmd = "CONF:BT:POW " + power;
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnBtTxStart, true);
                return;
            }
            rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);
            if (rsp.Contains("ERR"))
            {
                ShowResult(lblResult, rsp, false);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            //INIT:BT:TX ON
            //OK
            cmd = "INIT:BT:TX ON";
            nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                EnableButton(BtnBtTxStart, true);
                return;
            }
            rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);

            if (rsp.Contains("ERR"))
            {
                ShowResult(lblResult, rsp, false);
                EnableButton(BtnBtTxStart, true);
                return;
            }

            // A reply with neither ERR nor OK counts as a failure; if the reply is empty, the
            // error text from RecvSCPI is shown instead.
            if (rsp.Contains("OK"))
            {
                bTxOn = true;
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.BT_TX);
                EnableButton(BtnBtTxStart, false);
                EnableButton(BtnBtTxStop, true);
                ShowResult(lblResult, "BT Started.");
            }
            else
            {
                ShowResult(lblResult, rsp == "" ? error : rsp, false);
                EnableButton(BtnBtTxStart, true);
            }
        }

        private void BtnBtTxStop_Click(object sender, RoutedEventArgs e)
        {
            //INIT:BT:TX OFF
            //OK
            BtTxStop();
        }

        /// <summary>
        /// Runs on the caller's thread. On a failed send or an ERR reply it returns without
        /// changing bTxOn or the buttons, so the panel still shows transmission as running.
        /// </summary>
        public void BtTxStop()
        {
            String error = "";

            String cmd = "INIT:BT:TX OFF";
            int nRtn = mainWindow.SendSCPI(cmd, ref error);
            DisplayLog(cmd);
            if (nRtn <= 0)
            {
                DisplayLog(error);
                return;
            }

            String rsp = mainWindow.RecvSCPI(ref error);
            DisplayLog(rsp);
            if (rsp.Contains("ERR"))
            {
                return;
            }

            if (rsp.Contains("OK"))
            {
                bTxOn = false;
                EnableButton(BtnBtTxStart, true);
                EnableButton(BtnBtTxStop, false);
                ShowResult(lblResult, "BT Stopped.");
                // The module is released only after an OK reply, once the flag, buttons and result
                // have been updated.
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);
            }
        }

        private void txtBtTxFreq_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only digits pass, judged by the last character of the entered text.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void txtBtPower_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Power may also take a minus sign or a decimal point, each entered as a single
            // character.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1) && !e.Text.Equals("-") && !e.Text.Equals(".") )
            {
                e.Handled = true;
            }
        }
    }
}
