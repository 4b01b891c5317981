/*
 * Shows progress as a bar and, when asked, an integer percentage, updating both on the UI thread.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuameRo.UI
{
    /// <summary>
    /// The progress bar at the foot of the main window.
    /// </summary>
    public partial class StatusBarPanel : UserControl
    {
        public StatusBarPanel()
        {
            InitializeComponent();
        }

        public void SetProgress(int pos, int total, bool bDisplayPercent)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                progressBar.Maximum = total;
                progressBar.Value = pos;
                // Integer division truncates, so pos 1 of total 3 shows "33%"; a total of 0 shows
                // no text instead of dividing by zero.
                lblPercent.Content = bDisplayPercent && total > 0 ? (pos * 100 / total) + "%" : string.Empty;
            }));
        }
    }
}
