/*
 * Hosts the WLAN station, access point and BT station panels, clears all three together, and stops
 * the one panel that matches a given running-module value.
 */
using System.Windows.Controls;

namespace QuameRo.UI
{
    /// <summary>
    /// The Network Mode tab: WLAN station, access point and BT station.
    /// </summary>
    public partial class SignalingModeMain : UserControl
    {
        public SignalingModeMain()
        {
            InitializeComponent();
        }

        public void ClearPage()
        {
            wlanStaPanel.ClearPage();
            apPanel.ClearPage();
            btStaPanel.ClearPage();
        }

        public void StopModule(ELTENIA100A_MODULE module)
        {
            // Each of the three network modules maps to its panel's stop call; any other value,
            // such as CW or None, falls to default and does nothing.
            switch (module)
            {
                case ELTENIA100A_MODULE.STA_ON:
                    wlanStaPanel.DisconnectFromAP();
                    break;
                case ELTENIA100A_MODULE.AP_ON:
                    apPanel.ApStop();
                    break;
                case ELTENIA100A_MODULE.BT_STA:
                    btStaPanel.Disconnect();
                    break;
                default:
                    break;
            }
        }
    }
}
