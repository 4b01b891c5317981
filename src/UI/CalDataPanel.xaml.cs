/*
 * Lets the user send calibration files to a connected instrument and fetch stored calibration data
 * back, using the SCPI send, receive and log methods of the application's MainWindow. Upload reads
 * each checked file, joins its lines with '$' and sends each file as one command, in a fixed
 * order, stopping at the first failure. The result label then lists the sets that succeeded.
 * Download sends a query chosen by cmbModule and turns the '$'-separated reply back into lines. It
 * keeps that text together with the module index, so btnSaveCalData_Click can write it out under a
 * matching default file name.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;

namespace QuameRo.UI
{
    /// <summary>
    /// Interaction logic for CalDataPanel.xaml
    /// </summary>
    public partial class CalDataPanel : UserControl
    {
        /// <summary>
        /// Taken from Application.Current.MainWindow in the constructor; every SCPI exchange and
        /// every log line of this panel goes through it.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Last successfully downloaded data, with lines separated by CRLF; an empty string means
        /// there is nothing to save.
        /// </summary>
        string recvedCalData;
        /// <summary>
        /// The cmbModule index at the time recvedCalData was filled, so changing the combo box
        /// afterwards does not change the save file name.
        /// </summary>
        int recvedModule;

        public CalDataPanel()
        {
            InitializeComponent();
            // The cast throws if the application's main window is of another type, so this panel
            // must be hosted under MainWindow.
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        public void SetText(Label label, string text, Brush brush)
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so this can be
            // called from any thread and returns only after the label has changed.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                label.Content = text;
                label.Foreground = brush;
            }));
        }

        void ShowResult(Label label, string msg, bool noError = true)
        {
            // Honeydew text marks success and MistyRose marks an error. SetText dispatches again,
            // and an Invoke made from the dispatcher's own thread runs directly.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (noError)
                {
                    SetText(label, msg, Brushes.Honeydew);
                }
                else
                {
                    SetText(label, msg, Brushes.MistyRose);
                }
            }));
        }

        public void ClearControls()
        {
            ShowResult(lblResult, "", true);
            // The text box is cleared through the dispatcher as well, so ClearControls can be
            // called from a background thread.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                txtCalData.Text = string.Empty;
            }));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Fields start as null. Setting string.Empty here lets the equality check in
            // btnSaveCalData_Click treat the panel as empty before the first download.
            recvedCalData = string.Empty;
            txtCalData.Text = string.Empty;
        }

        /// <summary>
        /// Uploads up to seven calibration sets in a fixed order: 2.4G BW20, 5G BW20, BW40, BW80,
        /// BT BR, BT EDR, then BLE. A set is sent only when its box is checked and a path is filled
        /// in. A failure to read, send or get "OK" ends the whole handler, so later sets are not
        /// attempted while earlier ones stay uploaded.
        /// </summary>
        private void btnUploadCal_Click(object sender, RoutedEventArgs e)
        {
            string sendData = string.Empty;
            string module = string.Empty;
            string send;
            string error = "";
            string msg;
            int len;
            string uploaded = "";


            // Clears the previous result before anything is sent.
            ShowResult(lblResult, string.Empty, true);

            if (chkUpBBandBW20.IsChecked == true && txtUpBBandBw20.Text != "")
            {
                string s = txtUpBBandBw20.Text;
                sendData = "BBAND$BW20$";

                try
                {
                    // Only IOException is caught here; its message goes to the result label
                    // together with the set's name.
                    msg = File.ReadAllText(s);
                }
                catch (IOException ex)
                {
                    ShowResult(lblResult, "2.4G BW20M: " + ex.Message, false);
                    return;
                }
                // Each CRLF becomes '$' so the whole file travels as one command line. For a file
                // "2412,1\r\n2442,2\r\n" the command becomes "UP:WLAN:CAL
                // BBAND$BW20$2412,1$2442,2$". Bare LF line endings are left as they are.
                msg = msg.Replace("\r\n", "$");

                send = "UP:WLAN:CAL " + sendData + msg;

                // A return of zero or less ends the upload after logging the error text; lblResult
                // is not changed on this path.
                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                // The reply counts as success if it contains "OK" anywhere. Otherwise it is shown
                // in red and the upload stops.
                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    // Each success appends a name and a trailing comma; the last separator is
                    // trimmed after all sets are done.
                    uploaded += "2.4G BW20M: OK,  ";
                }
                else
                {
                    ShowResult(lblResult, recvMsg, false);
                    return;
                }

            }

            if (chkUpABandBW20.IsChecked == true && txtUpABandBw20.Text != "")
            {
                string s = txtUpABandBw20.Text;

                sendData = "ABAND$BW20$";

                try
                {
                    msg = File.ReadAllText(s);
                }
                catch (IOException ex)
                {
                    // From the second set on, error messages are prefixed with the sets already
                    // uploaded, so the user sees what got through before the failure.
                    ShowResult(lblResult, uploaded + "\n 5G BW20M: " + ex.Message, false);
                    return;
                }
                msg = msg.Replace("\r\n", "$");

                send = "UP:WLAN:CAL " + sendData + msg;

                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    uploaded += "5G BW20M: OK,  ";
                }
                else
                {
                    ShowResult(lblResult, uploaded + "\n 5G BW20M: " + recvMsg, false);
                    return;
                }

            }

            if (chkUpABandBW40.IsChecked == true && txtUpABandBw40.Text != "")
            {
                string s = txtUpABandBw40.Text;

                sendData = "ABAND$BW40$";

                try
                {
                    msg = File.ReadAllText(s);
                }
                catch (IOException ex)
                {
                    ShowResult(lblResult, uploaded + "\n 5G BW40M: " + ex.Message, false);
                    return;
                }
                msg = msg.Replace("\r\n", "$");

                send = "UP:WLAN:CAL " + sendData + msg;

                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    uploaded += "5G BW40M: OK,  ";
                }
                else
                {
                    ShowResult(lblResult, uploaded + "\n 5G BW40M: " + recvMsg, false);
                    return;
                }

            }

            if (chkUpABandBW80.IsChecked == true && txtUpABandBw80.Text != "")
            {
                string s = txtUpABandBw80.Text;

                sendData = "ABAND$BW80$";

                try
                {
                    msg = File.ReadAllText(s);
                }
                catch (IOException ex)
                {
                    ShowResult(lblResult, uploaded + "\n 5G BW80M: " + ex.Message, false);
                    return;
                }
                msg = msg.Replace("\r\n", "$");

                send = "UP:WLAN:CAL " + sendData + msg;

                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    uploaded += "5G BW80M: OK,  ";
                }
                else
                {
                    ShowResult(lblResult, uploaded + "\n 5G BW80M: " + recvMsg, false);
                    return;
                }

            }

            if (chkUpBtBR.IsChecked == true && txtUpBtBR.Text != "")
            {
                string s = txtUpBtBR.Text;

                // Bluetooth sets use UP:BT:CAL with only the BR or EDR tag, without a band or
                // bandwidth part.
                sendData = "BR$";

                try
                {
                    msg = File.ReadAllText(s);
                }
                catch (IOException ex)
                {
                    ShowResult(lblResult, uploaded + "\n BT BR " + ex.Message, false);
                    return;
                }
                msg = msg.Replace("\r\n", "$");

                send = "UP:BT:CAL " + sendData + msg;

                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    uploaded += " BT BR: OK,  ";
                }
                else
                {
                    ShowResult(lblResult, uploaded + "\n BT BR " + recvMsg, false);
                    return;
                }

            }

            if (chkUpBtEDR.IsChecked == true && txtUpBtEDR.Text != "")
            {
                string s = txtUpBtEDR.Text;

                sendData = "EDR$";

                try
                {
                    msg = File.ReadAllText(s);
                }
                catch (IOException ex)
                {
                    ShowResult(lblResult, uploaded + "\n BT EDR " + ex.Message, false);
                    return;
                }
                msg = msg.Replace("\r\n", "$");

                send = "UP:BT:CAL " + sendData + msg;

                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    uploaded += "BT EDR: OK,  ";
                }
                else
                {
                    ShowResult(lblResult, uploaded + "\n BT EDR " + recvMsg, false);
                    return;
                }

            }

            if (chkUpBLE.IsChecked == true && txtUpBLE.Text != "")
            {

                try
                {
                    msg = File.ReadAllText(txtUpBLE.Text);
                }
                catch (IOException ex)
                {
                    ShowResult(lblResult, uploaded + "\n BLE " + ex.Message, false);
                    return;
                }
                msg = msg.Replace("\r\n", "$");

                // BLE takes its path straight from the text box and puts no tag between the
                // command and the data.
                send = "UP:BLE:CAL " + msg;

                len = mainWindow.SendSCPI(send, ref error);
                mainWindow.DisplayLog(send);
                if (len <= 0)
                {
                    mainWindow.DisplayLog(error);
                    return;
                }

                string recvMsg = mainWindow.RecvSCPI(ref error, 10);
                mainWindow.DisplayLog(recvMsg);
                if (recvMsg.Contains("OK"))
                {
                    // Unlike the other sets, this text ends without a comma.
                    uploaded += "BLE OK";
                }
                else
                {
                    ShowResult(lblResult, uploaded + "\n BLE " + recvMsg, false);
                    return;
                }

            }

            // Removes the separator left by the last successful set. For example, "2.4G BW20M: OK,
            // 5G BW20M: OK,  " becomes "2.4G BW20M: OK,  5G BW20M: OK". With nothing checked, the
            // label is only cleared.
            uploaded = uploaded.TrimEnd(new[] { ',', ' ' });
            ShowResult(lblResult,uploaded, true);

        }

        /// <summary>
        /// Queries the calibration set picked in cmbModule. Indices 0 to 6 follow the same order as
        /// the upload sets and the save file names.
        /// </summary>
        private void btnDownloadCalData_Click(object sender, RoutedEventArgs e)
        {
            string sendData = string.Empty;
            string error = string.Empty;

            // Cleared first, so a failed download leaves nothing for btnSaveCalData_Click to save.
            recvedCalData = string.Empty;
            txtCalData.Text = string.Empty;

            switch (cmbModule.SelectedIndex)
            {
                case 0:
                    sendData = "DOWN:WLAN:CAL BBAND$BW20?";
                    break;
                case 1:
                    sendData = "DOWN:WLAN:CAL ABAND$BW20?";
                    break;
                case 2:
                    sendData = "DOWN:WLAN:CAL ABAND$BW40?";
                    break;
                case 3:
                    sendData = "DOWN:WLAN:CAL ABAND$BW80?";
                    break;
                case 4:
                    sendData = "DOWN:BT:CAL BR?";
                    break;
                case 5:
                    sendData = "DOWN:BT:CAL EDR?";
                    break;
                case 6:
                    sendData = "DOWN:BLE:CAL?";
                    break;
            }

            int len = mainWindow.SendSCPI(sendData, ref error);
            mainWindow.DisplayLog(sendData, true);
            if (len <= 0)
            {
                mainWindow.DisplayLog(error, true);
                return;
            }

            string calData = mainWindow.RecvSCPI(ref error, 10);
            mainWindow.DisplayLog(calData, true);
            // Success is again any reply containing "OK". Anything else is shown raw in the text
            // box and is not stored.
            if (calData.Contains("OK"))
            {
                string newData = calData.Substring(3);//remove "OK" and separator
                // Trace for "OK$2412,1$2442,2$\n": Substring(3) gives "2412,1$2442,2$\n", this
                // trim gives "2412,1$2442,2$", the '$' trim gives "2412,1$2442,2", and the replace
                // yields two CRLF-separated lines. The newline must go first, because TrimEnd('$')
                // stops at a trailing '\n'.
                newData = newData.TrimEnd(new[] { '\n' });
                newData = newData.TrimEnd(new[] { '$' });
                newData = newData.Replace("$", "\r\n");
                txtCalData.Text = newData;
                recvedCalData = newData;
                recvedModule = cmbModule.SelectedIndex;
            }
            else
            {
                txtCalData.Text = calData;
            }

        }

        /// <summary>
        /// The two expanders are mutually exclusive: opening one collapses the other.
        /// </summary>
        private void expanderUpload_Expanded(object sender, RoutedEventArgs e)
        {
            expanderDownload.IsExpanded = false;
        }

        private void expanderDownload_Expanded(object sender, RoutedEventArgs e)
        {
            expanderUpload.IsExpanded = false;
        }

        /// <summary>
        /// Each WLAN picker reads the chosen file once to check that it contains the listed
        /// substrings, and only then stores the path. The upload reads the file again from that
        /// path.
        /// </summary>
        private void btnUpBBandBw20_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                string data = File.ReadAllText(fileDlg.FileName);
                if (data.Contains("2412,") && data.Contains("2442,"))
                {
                    txtUpBBandBw20.Text = fileDlg.FileName;
                }
                else
                {
                    BkMessageBox.ShowDialog("Please select the correct cal data file!");
                }
            }
        }

        private void btnUpABandBw20_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                string data = File.ReadAllText(fileDlg.FileName);
                if (data.Contains("5180,") && data.Contains("5500,"))
                {
                    txtUpABandBw20.Text = fileDlg.FileName;
                }
                else
                {
                    BkMessageBox.ShowDialog("Please select the correct cal data file!");
                }
            }
        }

        private void btnUpABandBw40_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                string data = File.ReadAllText(fileDlg.FileName);
                // This picker tests a single substring, while the other WLAN pickers test two.
                if (data.Contains("5190,"))
                {
                    txtUpABandBw40.Text = fileDlg.FileName;
                }
                else
                {
                    BkMessageBox.ShowDialog("Please select the correct cal data file!");
                }
            }
        }

        private void btnUpABandBw80_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                string data = File.ReadAllText(fileDlg.FileName);
                if (data.Contains("5210,") && data.Contains("5775,"))
                {
                    txtUpABandBw80.Text = fileDlg.FileName;
                }
                else
                {
                    BkMessageBox.ShowDialog("Please select the correct cal data file!");
                }
            }
        }

        /// <summary>
        /// The Bluetooth and BLE pickers store any chosen path without looking at the file's
        /// content.
        /// </summary>
        private void btnUpBtBR_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                txtUpBtBR.Text = fileDlg.FileName;
            }
        }

        private void btnUpBtEDR_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                txtUpBtEDR.Text = fileDlg.FileName;
            }
        }

        private void btnUpBLE_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();

            if (fileDlg.ShowDialog() == true)
            {
                txtUpBLE.Text = fileDlg.FileName;
            }
        }

        /// <summary>
        /// Does nothing until a download has succeeded. The default file name follows recvedModule
        /// rather than the current combo box, and an index outside 0 to 6 leaves the name empty.
        /// </summary>
        private void btnSaveCalData_Click(object sender, RoutedEventArgs e)
        {
            string fn = string.Empty;
            if (recvedCalData == string.Empty)
                return;


            switch (recvedModule)
            {
                    case 0:
                    fn = "BBAND_BW20.csv";
                    break;
                    case 1:
                    fn = "ABAND_BW20.csv";
                    break;
                    case 2:
                    fn = "ABAND_BW40.csv";
                    break;
                    case 3:
                    fn = "ABAND_BW80.csv";
                    break;
                    case 4:
                    fn = "BT_BR.csv";
                    break;
                    case 5:
                    fn = "BT_EDR.csv";
                    break;
                    case 6:
                    fn = "BLE.csv";
                    break;
                default:
                    break;
            }

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.FileName = fn; 

            if (saveFileDialog.ShowDialog() == true)
            {
                // Writes the CRLF-separated text exactly as it was shown after the download,
                // replacing the content of an existing file.
                File.WriteAllText(saveFileDialog.FileName, recvedCalData);
            }
        }
    }
}
