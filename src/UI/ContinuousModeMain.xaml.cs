/*
 * Hosts the continuous-mode test panels and passes calls on to them. InitUI resets the controls of
 * the WLAN TX/RX, BT TX/RX and CW panels. OnDisconnect notifies the CW, WLAN TX, BT TX and BLE TX
 * panels. StopModule stops the transmit panel that matches an ELTENIA100A_MODULE value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuameRo.UI
{
    /// <summary>
    /// Interaction logic for ContinuousModeMain.xaml
    /// </summary>
    public partial class ContinuousModeMain : UserControl
    {
        MainWindow mainWindow;

        public ContinuousModeMain()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        /// <summary>
        /// Forwards to MainWindow.DisplayLog without its optional second argument.
        /// </summary>
        void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log);
        }

        /// <summary>
        /// Dispatches synchronously to the UI thread, so callers on any thread can update a label.
        /// </summary>
        public void SetText(Label label, string text, Brush brush)   
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()   
            {
                label.Content = text;
                label.Foreground = brush;
            }));
        }

        /// <summary>
        /// No Invoke here, because SetText already does the dispatching; Honeydew marks success and
        /// MistyRose an error.
        /// </summary>
        void ShowResult(Label label, string msg, bool noError = true)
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

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        public void InitUI()
        {
            wlanTxPanel.InitControls();
            wlanRxPanel.InitControls();
            btTxPanel.InitControls();
            btRxPanel.InitControls();
            cwPanel.InitControls();
        }

        public void OnDisconnect()
        {
            cwPanel.OnDisconnect();
            wlanTxPanel.OnDisconnect();
            btTxPanel.OnDisconnect();
            bleTxPanel.OnDisconnect();
        }

        /// <summary>
        /// Only the four transmit modules have a stop action. WLAN_RX and BT_RX fall through to
        /// default and, like any other value, do nothing.
        /// </summary>
        public void StopModule(ELTENIA100A_MODULE module)
        {
            switch (module)
            {
                case ELTENIA100A_MODULE.BLE_TX:
                    bleTxPanel.BleTxStop();
                    break;
                case ELTENIA100A_MODULE.BT_TX:
                    btTxPanel.BtTxStop();
                    break;
                case ELTENIA100A_MODULE.WLAN_TX:
                    wlanTxPanel.WlanTxStop();
                    break;
                case ELTENIA100A_MODULE.CW:
                    cwPanel.CwTxStop();
                    break;
                case ELTENIA100A_MODULE.WLAN_RX:
                case ELTENIA100A_MODULE.BT_RX:

                default:
                    break;
            }
        }
    }
}
