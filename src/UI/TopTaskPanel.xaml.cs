/*
 * Holds Connect and Disconnect buttons that forward to the main window's connect and disconnect
 * methods. SetUiStatus enables Connect only in Idle and Disconnect only in Connected, so any other
 * status disables both. It also shows the status name in the label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuameRo.UI
{
    /// <summary>
    /// Connect and Disconnect buttons for the link to the tester, with a label naming its state.
    /// </summary>
    public partial class TopTaskPanel : UserControl
    {
        MainWindow mainWindow;

        public TopTaskPanel()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        public void SetText(Label label, string text)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                label.Content = text;
            }));
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                btn.IsEnabled = bEnabled;
            }));
        }

        public void SetUiStatus(UiStatus status)
        {
            EnableButton(btnConnect, status == UiStatus.Idle);
            EnableButton(btnDisconnect, status == UiStatus.Connected);
            // ToString gives the enum member's name, so Connected is shown as "Connected".
            SetText(lblStatus, status.ToString());
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.ConnectoElteniaServer();
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.DisconnectfromServer();
        }
    }
}
