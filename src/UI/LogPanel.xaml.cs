using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuameRo.UI
{
    /// <summary>
    /// The log of what the client sent and received, one line per message.
    /// </summary>
    public partial class LogPanel : UserControl
    {
        public LogPanel()
        {
            InitializeComponent();
        }

        public void DisplayLog(string msg, bool bAppend)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (bAppend)
                {
                    txtLog.AppendText(msg + Environment.NewLine);
                }
                else
                {
                    txtLog.Text = msg + Environment.NewLine;
                }
                txtLog.ScrollToEnd();
            }));
        }
    }
}
