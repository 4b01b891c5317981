/*
 * Sends a typed SCPI command to the tester by handing non-empty text to the main window's
 * QueryScpiCmd. DisplayResult and EnableQueryButton are public so other code can show a reply and
 * toggle the Query button; like ClearControls, they update controls through Dispatcher.Invoke and
 * so can be called from any thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuameRo.UI
{
    /// <summary>
    /// Sends a typed SCPI command to the tester and shows its reply.
    /// </summary>
    public partial class ScpiPanel : UserControl
    {
        MainWindow mainWindow;

        public ScpiPanel()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        public void SetText(TextBox textbox, string text)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                textbox.Text = text;
            }));
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                btn.IsEnabled = bEnabled;
            }));
        }

        public void ClearControls()
        {
            SetText(txtCommand, string.Empty);
            SetText(txtResult, string.Empty);
            EnableButton(btnQuery, true);
        }

        public void DisplayResult(string result)
        {
            SetText(txtResult, result);
        }

        public void EnableQueryButton(bool bEnabled)
        {
            EnableButton(btnQuery, bEnabled);
        }

        private void btnQuery_Click(object sender, RoutedEventArgs e)
        {
            string cmd = txtCommand.Text;
            // Only empty text is ignored; whitespace-only text is still passed on.
            if (cmd == "")
                return;

            mainWindow.QueryScpiCmd(cmd);
        }
    }
}
