/*
 * Runs continuous-wave transmit from two text boxes: Start checks that the frequency is a whole
 * number and that the power holds only digits, '-' and '.', then sends three SCPI commands in
 * order on a worker thread through the main window's send and receive pair. The sequence stops at
 * the first failed send or at any reply containing "ERR". Only when the last reply contains "OK"
 * is CW marked on, registered as the main window's running module and the Start and Stop buttons
 * swapped. Stop sends the transmit-off command, and OnDisconnect does the same only while CW is
 * marked on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuameRo.UI
{
    /// <summary>
    /// Continuous-wave transmit: a frequency and a power, started and stopped on the tester.
    /// </summary>
    public partial class CwPannel : UserControl
    {
        MainWindow mainWindow;

        /// <summary>
        /// Set only after a start whose final reply contains "OK", and cleared only after a stop
        /// whose reply contains "OK"; OnDisconnect reads it to decide whether the off command is
        /// needed.
        /// </summary>
        private bool bCwTxOn;

        public CwPannel()
        {
            InitializeComponent();

            // The cast throws InvalidCastException if the application's main window is not a
            // MainWindow.
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        private void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }

        public void SetText(System.Windows.Controls.Label label, string text, System.Windows.Media.Brush brush)
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so this can be
            // called from CwTxStartProc on a thread-pool thread.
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

        public void InitControls()
        {
            ShowResult(lblResult, "");
            EnableButton(BtnCwTxStart, true);
        }

        private void BtnCwTxStart_Click(object sender, RoutedEventArgs e)
        {
            int freq;
            // TryParse rejects empty text and fractions; the value is sent in whole megahertz, so
            // 2412 becomes "CONF:CW:FREQ 2412MHz".
            if (!int.TryParse(txtCwFreq.Text, out freq))
            {
                ShowResult(lblResult, "Invalid Frequency!", false);
                return;
            }

            string txpower = txtCwPower.Text;
            // Only the characters are checked, not where they stand; the text is sent unchanged
            // after "CONF:CW:POW ".
            if (txpower == "" || !txpower.All(c => Char.IsDigit(c) || c == '-' || c == '.'))
            {
                ShowResult(lblResult, "Invalid Power!", false);
                return;
            }

            // Nothing is sent when the main window's check returns false.
            if (!mainWindow.CheckCurrentRunningModule()) return;

            ShowResult(lblResult, "");
            // The exchange runs off the UI thread so the window stays responsive while each reply
            // is awaited.
            Task.Run(() => CwTxStartProc(freq, txpower));
        }

        /// <summary>
        /// Returns false only when the send reports 0 or fewer bytes; if no reply comes it still
        /// returns true with whatever RecvSCPI gave, and the caller's "ERR" and "OK" tests decide.
        /// </summary>
        private bool Query(string cmd, out string resMsg)
        {
            string msg = "";
            resMsg = "";
            int nSendLen = mainWindow.SendSCPI(cmd, ref msg);
            DisplayLog(cmd);
            if (nSendLen <= 0)
            {
                DisplayLog(msg);
                return false;
            }
            resMsg = mainWindow.RecvSCPI(ref msg, 10);
            DisplayLog(resMsg);
            return true;
        }

        private void CwTxStartProc(int freq, string power)
        {
            // Frequency and power are configured before the transmitter is switched on.
            string[] cmds = { string.Format("CONF:CW:FREQ {0}MHz", freq), "CONF:CW:POW " + power, "INIT:CW:TX ON" };
            string resMsg = "";
            foreach (string cmd in cmds)
            {
                if (!Query(cmd, out resMsg))
                {
                    return;
                }
                // Contains matches "ERR" anywhere in the reply; the reply itself is shown on a
                // MistyRose background.
                if (resMsg.Contains("ERR"))
                {
                    ShowResult(lblResult, resMsg, false);
                    return;
                }
            }

            // Only the reply to "INIT:CW:TX ON" is tested; if it holds neither "ERR" nor "OK", the
            // buttons stay as they are and the result label stays empty.
            if (resMsg.Contains("OK"))
            {
                bCwTxOn = true;
                mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.CW);
                EnableButton(BtnCwTxStart, false);
                EnableButton(BtnCwTxStop, true);
                ShowResult(lblResult, "CW Started.");
            }
        }

        private void BtnCwTxStop_Click(object sender, RoutedEventArgs e)
        {
            CwTxStop();
        }

        public void CwTxStop()
        {
            string resMsg;
            // The reply is tested only when the send succeeded, because the && short-circuits.
            if (Query("INIT:CW:TX OFF", out resMsg) && resMsg.Contains("OK"))
            {
                bCwTxOn = false;
                EnableButton(BtnCwTxStart, true);
                EnableButton(BtnCwTxStop, false);
                ShowResult(lblResult, "CW Stopped.");
            }
            // Cleared even when the off command failed, so the main window no longer counts CW as
            // running.
            mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);
        }

        public void OnDisconnect()
        {
            if (bCwTxOn)
            {
                CwTxStop();
            }
        }

        private void txtCwFreq_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the typed text is tested; setting Handled drops the
            // input, so non-digits never reach the box.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void txtCwPower_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts a digit, or text that is exactly "-" or "."; anything else is dropped.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1) &&
                !Object.Equals(e.Text, "-") && !Object.Equals(e.Text, "."))
            {
                e.Handled = true;
            }
        }
    }
}
