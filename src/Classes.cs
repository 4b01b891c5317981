/*
 * Plain data holders shared by the client: one set of wireless transmit test settings, plus row
 * types for associated stations and Bluetooth devices. The settings keep list choices as
 * zero-based indexes and typed values as strings. The row types expose auto-properties that WPF
 * data binding can read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using BkLogger;

namespace QuameRo 
{
    /// <summary>
    /// The module that runs on the tester; NONE and None are one value, "nothing running".
    /// </summary>
    public enum ELTENIA100A_MODULE
    {
        NONE,
        None = NONE,
        WLAN_TX,
        WLAN_RX,
        CW,
        BT_TX,
        BT_RX,
        BLE_TX,
        AP_ON,
        STA_ON,
        BT_STA
    }

    public enum UiStatus { Idle, Connected, Busy }

    public enum WLAN_MODE { None, SG_MODE, NETWORK_MODE }

    class WlanTxValue
    {
        public int BandIdx;
        public int ProtocolIdx;
        public int BandwidthIdx;
        public int ModIdx;
        public int FrequencyIdx;
        public string Power;
        public string Gap;
        public string Payload;
        public int GenMode;
        public string Nop;
        /// <summary>
        /// The defaults select the first entry of every list, with power "0", gap "300" and payload
        /// "1024"; Nop is left null.
        /// </summary>
        public WlanTxValue()
        {
            BandIdx = 0;
            ProtocolIdx = 0;
            BandwidthIdx = 0;
            ModIdx = 0;
            FrequencyIdx = 0;
            Power = "0";
            Gap = "300";
            Payload = "1024";
            GenMode = 0;
        }
    }

    /// <summary>
    /// One associated station, with a row number and its measurements held as text.
    /// </summary>
    class AssocItem
    {
        public int Num
        {
            get;
            set;
        }
        public string MAC
        {
            get;
            set;
        }
        public string RSSI
        {
            get;
            set;
        }
        public string IPAddr
        {
            get;
            set;
        }
        public string TXRate
        {
            get;
            set;
        }
        public string RXRate
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One Bluetooth device, with RSSI and transmit power held as text.
    /// </summary>
    class BTDev
    {
        public int Num
        {
            get;
            set;
        }

        public string BDAddr
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public string Rssi
        {
            get;
            set;
        }

        public string TxPower
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One access point found by a WLAN scan.
    /// </summary>
    class APItem
    {
        public int Num
        {
            get;
            set;
        }

        public string SSID
        {
            get;
            set;
        }

        public string Addr
        {
            get;
            set;
        }

        public string Channel
        {
            get;
            set;
        }

        public string Rate
        {
            get;
            set;
        }

        public string Bars
        {
            get;
            set;
        }
    }


}
