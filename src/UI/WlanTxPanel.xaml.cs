/*
 * Drives a form that collects WLAN transmit settings, keeps its chained combo boxes consistent,
 * and sends those settings to the tester as SCPI commands through MainWindow. Choosing a band
 * fills the protocol list. The protocol fills the bandwidth and modulation lists, and the
 * bandwidth fills the frequency list from one of four frequency-to-channel tables, so each
 * SelectedIndex assignment triggers the next handler. Start reads and checks every control on the
 * UI thread, then hands plain strings to a worker task that sends the commands in a fixed order
 * and stops at the first failure. That task updates the UI through the Dispatcher.Invoke helpers,
 * while bTxOn and MainWindow's running module record whether transmission is on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuameRo;

namespace QuameRo.UI
{
  public partial class WlanTxPanel : UserControl
  {
    /// <summary>
    /// Taken from Application.Current.MainWindow in the constructor; all connection, SCPI send and
    /// receive, logging and running-module calls go through it.
    /// </summary>
    private MainWindow mainWindow;
    /// <summary>
    /// Set only when INIT:WLAN:TX ON is answered with OK, and cleared only when a TX OFF reply
    /// contains OK; OnDisconnect sends TX OFF only while this is true.
    /// </summary>
    private bool bTxOn;
    /// <summary>
    /// Holds the control selections between UserControl_Unloaded and the next UserControl_Loaded,
    /// so settings survive the panel being unloaded and reloaded.
    /// </summary>
    private WlanTxValue txValue = new WlanTxValue();
    /// <summary>
    /// Maps a centre frequency in MHz, kept as the same string the frequency combo shows, to its
    /// channel number; for example "5180" maps to 36. Each table covers one band and bandwidth, and
    /// no key appears in more than one table.
    /// </summary>
    private Dictionary<string, int> FrequencyChannel_5G_20;
    private Dictionary<string, int> FrequencyChannel_5G_40;
    private Dictionary<string, int> FrequencyChannel_5G_80;
    private Dictionary<string, int> FrequencyChannel_24G;

    public WlanTxPanel()
    {
      this.InitializeComponent();
      // The explicit cast throws InvalidCastException if the application's main window is not a
      // MainWindow.
      this.mainWindow = (MainWindow) System.Windows.Application.Current.MainWindow;
      this.FrequencyChannel_5G_20 = new Dictionary<string, int>()
      {
        {
          "5180",
          36
        },
        {
          "5200",
          40
        },
        {
          "5220",
          44
        },
        {
          "5240",
          48
        },
        {
          "5260",
          52
        },
        {
          "5280",
          56
        },
        {
          "5300",
          60
        },
        {
          "5320",
          64
        },
        {
          "5500",
          100
        },
        {
          "5520",
          104
        },
        {
          "5540",
          108
        },
        {
          "5560",
          112
        },
        {
          "5580",
          116
        },
        {
          "5600",
          120
        },
        {
          "5620",
          124
        },
        {
          "5640",
          128
        },
        {
          "5660",
          132
        },
        {
          "5680",
          136
        },
        {
          "5700",
          140
        },
        {
          "5745",
          149
        },
        {
          "5765",
          153
        },
        {
          "5785",
          157
        },
        {
          "5805",
          161
        },
        {
          "5825",
          165
        }
      };
      // 40 MHz channels are keyed by their centre frequency, for example "5190" maps to 38.
      this.FrequencyChannel_5G_40 = new Dictionary<string, int>()
      {
        {
          "5190",
          38
        },
        {
          "5230",
          46
        },
        {
          "5270",
          54
        },
        {
          "5310",
          62
        },
        {
          "5510",
          102
        },
        {
          "5550",
          110
        },
        {
          "5590",
          118
        },
        {
          "5630",
          126
        },
        {
          "5670",
          134
        },
        {
          "5755",
          151
        },
        {
          "5795",
          159
        }
      };
      this.FrequencyChannel_5G_80 = new Dictionary<string, int>()
      {
        {
          "5210",
          42
        },
        {
          "5290",
          58
        },
        {
          "5530",
          106
        },
        {
          "5610",
          122
        },
        {
          "5775",
          155
        }
      };
      this.FrequencyChannel_24G = new Dictionary<string, int>()
      {
        {
          "2412",
          1
        },
        {
          "2417",
          2
        },
        {
          "2422",
          3
        },
        {
          "2427",
          4
        },
        {
          "2432",
          5
        },
        {
          "2437",
          6
        },
        {
          "2442",
          7
        },
        {
          "2447",
          8
        },
        {
          "2452",
          9
        },
        {
          "2457",
          10
        },
        {
          "2462",
          11
        },
        {
          "2467",
          12
        },
        {
          "2472",
          13
        }
      };
    }

    /// <summary>
    /// Passes true as the second argument of MainWindow.DisplayLog on every log line from this
    /// panel.
    /// </summary>
    private void DisplayLog(string log) => this.mainWindow.DisplayLog(log, true);

    /// <summary>
    /// Dispatcher.Invoke runs the assignment on the UI thread and waits for it to finish, so the
    /// worker task in WlanTxStartProc can call this.
    /// </summary>
    public void SetText(TextBox textbox, string text)
    {
      this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => textbox.Text = text));
    }

    /// <summary>
    /// Sets the text and the foreground brush together in one UI-thread call, so a message never
    /// shows with the previous message's colour.
    /// </summary>
    public void SetText(System.Windows.Controls.Label label, string text, System.Windows.Media.Brush brush)
    {
      this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
      {
        label.Content = text;
        label.Foreground = brush;
      }));
    }

    /// <summary>
    /// Success messages use the Honeydew foreground and failures use MistyRose; an empty message
    /// with the default clears the label.
    /// </summary>
    private void ShowResult(System.Windows.Controls.Label label, string msg, bool noError = true)
    {
      if (noError)
        this.SetText(label, msg, Brushes.Honeydew);
      else
        this.SetText(label, msg, Brushes.MistyRose);
    }

    /// <summary>
    /// Marshalled to the UI thread like SetText, because the worker task enables and disables the
    /// Start and Stop buttons.
    /// </summary>
    public void EnableButton(Button btn, bool bEnabled)
    {
      this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => btn.IsEnabled = bEnabled));
    }

    /// <summary>
    /// Fills the protocol and frequency lists first, then restores saved indices in chain order:
    /// band, protocol, bandwidth, modulation, frequency. Each assignment runs the handler that
    /// rebuilds the next list, so restoring in any other order would let a later rebuild wipe an
    /// index that was already set.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      this.cmbProto.Items.Clear();
      if (this.cmbBand.SelectedIndex == 0)
      {
        this.cmbProto.Items.Add("11B");
        this.cmbProto.Items.Add("11G");
        this.cmbProto.Items.Add("11N");
      }
      else
      {
        this.cmbProto.Items.Add("11A");
        this.cmbProto.Items.Add("11N");
        this.cmbProto.Items.Add("11AC");
      }
      // Starts with the 2.4 GHz frequencies; the bandwidth handler replaces this list when a
      // bandwidth is selected.
      foreach (string key in this.FrequencyChannel_24G.Keys)
        this.cmbFrequency.Items.Add(key);
      this.cmbBand.SelectedIndex = this.txValue.BandIdx;
      this.cmbProto.SelectedIndex = this.txValue.ProtocolIdx;
      this.cmbBandwidth.SelectedIndex = this.txValue.BandwidthIdx;
      this.cmbModulation.SelectedIndex = this.txValue.ModIdx;
      this.cmbFrequency.SelectedIndex = this.txValue.FrequencyIdx;
      this.txtPower.Text = this.txValue.Power;
      this.txtGap.Text = this.txValue.Gap;
      this.txtPayload.Text = this.txValue.Payload;
      this.cmbGenMode.SelectedIndex = this.txValue.GenMode;
      this.txtNop.Text = this.txValue.Nop;
    }

    /// <summary>
    /// The null checks are needed because the XAML SelectedIndex on cmbBand can raise this handler
    /// while InitializeComponent is still building the tree, before the cmbProto and cmbBandwidth
    /// fields are assigned.
    /// </summary>
    private void cmbBand_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (this.cmbBand.SelectedIndex == 0)
      {
        if (this.cmbProto != null)
        {
          this.cmbProto.Items.Clear();
          this.cmbProto.Items.Add("11B");
          this.cmbProto.Items.Add("11G");
          this.cmbProto.Items.Add("11N");
          // Index 2 selects 11N, which runs cmbProto_SelectionChanged before the bandwidth list
          // below is rebuilt.
          this.cmbProto.SelectedIndex = 2;
        }
        if (this.cmbBandwidth == null)
          return;
        this.cmbBandwidth.Items.Clear();
        this.cmbBandwidth.Items.Add("20M");
      }
      else
      {
        // Only indices 0 (2.4 GHz) and 1 (5 GHz) are handled; a cleared selection of -1 changes
        // nothing.
        if (this.cmbBand.SelectedIndex != 1)
          return;
        if (this.cmbProto != null)
        {
          this.cmbProto.Items.Clear();
          this.cmbProto.Items.Add("11A");
          this.cmbProto.Items.Add("11N");
          this.cmbProto.Items.Add("11AC");
          // Index 1 selects 11N on 5 GHz.
          this.cmbProto.SelectedIndex = 1;
        }
        if (this.cmbBandwidth == null)
          return;
        this.cmbBandwidth.Items.Clear();
        this.cmbBandwidth.Items.Add("20M");
        this.cmbBandwidth.Items.Add("40M");
      }
    }

    /// <summary>
    /// Returns true only when both strings are keys of the same table. The channel values read into
    /// pre and num are ignored. Example: "5180" and "5200" are both in the 5 GHz 20 MHz table, so
    /// the result is true; "5180" and "5190" are in different tables, so it is false, as is any
    /// string found in no table.
    /// </summary>
    private bool IsSameFrequencyGroup(string strPreFreq, string strFreq)
    {
      int num;
      int pre;
      bool sameFrequencyGroup = false;
      if (this.FrequencyChannel_24G.TryGetValue(strPreFreq, out pre) && this.FrequencyChannel_24G.TryGetValue(strFreq, out num))
        sameFrequencyGroup = true;
      else if (this.FrequencyChannel_5G_20.TryGetValue(strPreFreq, out pre) && this.FrequencyChannel_5G_20.TryGetValue(strFreq, out num))
        sameFrequencyGroup = true;
      else if (this.FrequencyChannel_5G_40.TryGetValue(strPreFreq, out pre) && this.FrequencyChannel_5G_40.TryGetValue(strFreq, out num))
        sameFrequencyGroup = true;
      else if (this.FrequencyChannel_5G_80.TryGetValue(strPreFreq, out pre) && this.FrequencyChannel_5G_80.TryGetValue(strFreq, out num))
        sameFrequencyGroup = true;
      return sameFrequencyGroup;
    }

    private void cmbFrequency_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Clearing the frequency list during a bandwidth change leaves SelectedItem null and raises
      // this handler, so it returns without touching the channel label.
      if (this.cmbFrequency.SelectedItem == null)
        return;
      string freq = this.cmbFrequency.SelectedItem.ToString();
      // Example: "2437" gives 6. A frequency found in no table shows 0.
      int channel = this.GetChannel(freq);
      this.lblChannel.Content = channel.ToString();
    }

    /// <summary>
    /// Rebuilds the modulation list for the chosen protocol. 11B uses the four CCK rates. 11G and
    /// 11A use the eight OFDM rates at 20M only. 11N uses MCS0 to MCS7 and offers 40M only on 5
    /// GHz. 11AC offers 20M, 40M and 80M with MCS0 to MCS8.
    /// </summary>
    private void cmbProto_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      string[] cckRates = new string[4]{ "1M", "2M", "5.5M", "11M" };
      string[] ofdmRates = new string[8]
      {
        "6M",
        "9M",
        "12M",
        "18M",
        "24M",
        "36M",
        "48M",
        "54M"
      };
      string[] mcsRates = new string[8]
      {
        "MCS0",
        "MCS1",
        "MCS2",
        "MCS3",
        "MCS4",
        "MCS5",
        "MCS6",
        "MCS7"
      };
      // Guards against this handler running before the modulation combo has been created.
      if (this.cmbModulation != null)
        this.cmbModulation.Items.Clear();
      // A cleared protocol selection, for example from ClearContinousTab or Items.Clear, leaves
      // the modulation list empty and stops here.
      if (this.cmbProto.SelectedIndex < 0)
        return;
      // The items are plain strings, so SelectedValue is the protocol text itself.
      switch (this.cmbProto.SelectedValue.ToString())
      {
        case "11B":
          // 11B leaves the bandwidth list as it was; only the modulation rates change.
          foreach (string str in cckRates)
            this.cmbModulation.Items.Add(str);
          break;
        case "11G":
        case "11A":
          this.cmbBandwidth.Items.Clear();
          this.cmbBandwidth.Items.Add("20M");
          foreach (string str in ofdmRates)
            this.cmbModulation.Items.Add(str);
          break;
        case "11N":
          this.cmbBandwidth.Items.Clear();
          this.cmbBandwidth.Items.Add("20M");
          if (this.cmbBand.SelectedIndex == 1)
            this.cmbBandwidth.Items.Add("40M");
          foreach (string str in mcsRates)
            this.cmbModulation.Items.Add(str);
          break;
        case "11AC":
          this.cmbBandwidth.Items.Clear();
          this.cmbBandwidth.Items.Add("20M");
          this.cmbBandwidth.Items.Add("40M");
          this.cmbBandwidth.Items.Add("80M");
          foreach (string str in mcsRates)
            this.cmbModulation.Items.Add(str);
          this.cmbModulation.Items.Add("MCS8");
          if (this.cmbBandwidth.SelectedIndex == 1 || this.cmbBandwidth.SelectedIndex == 2)
          {
            this.cmbModulation.Items.Add("MCS9");
            break;
          }
          break;
      }
      // Selecting the first bandwidth runs cmbBandwidth_SelectionChanged, which refills the
      // frequency list for the new protocol and band.
      this.cmbBandwidth.SelectedIndex = 0;
      this.cmbModulation.SelectedIndex = 0;
    }

    private void cmbBandwidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // cmbFrequency is null while the XAML is still loading, and Items.Clear on the bandwidth
      // list raises this handler with index -1; both cases return without changes.
      if (this.cmbFrequency == null || this.cmbBandwidth.SelectedIndex < 0)
        return;
      this.cmbFrequency.Items.Clear();
      // On 2.4 GHz the 13-channel table is used whatever bandwidth is chosen.
      if (this.cmbBand.SelectedIndex == 0)
      {
        foreach (string key in this.FrequencyChannel_24G.Keys)
          this.cmbFrequency.Items.Add(key);
      }
      else
      {
        if (this.cmbBand.SelectedIndex != 1)
          return;
        // On 5 GHz the bandwidth index picks the table: 0 for 20M, 1 for 40M, 2 for 80M.
        if (this.cmbBandwidth.SelectedIndex == 0)
        {
          foreach (string key in this.FrequencyChannel_5G_20.Keys)
            this.cmbFrequency.Items.Add(key);
        }
        else if (this.cmbBandwidth.SelectedIndex == 1)
        {
          foreach (string key in this.FrequencyChannel_5G_40.Keys)
            this.cmbFrequency.Items.Add(key);
        }
        else
        {
          if (this.cmbBandwidth.SelectedIndex != 2)
            return;
          foreach (string key in this.FrequencyChannel_5G_80.Keys)
            this.cmbFrequency.Items.Add(key);
        }
      }
    }

    /// <summary>
    /// Looks up the frequency in each table in turn and returns the first match. Because the tables
    /// share no keys, the search order does not change the result. An unknown frequency leaves
    /// channel at its default of 0, which BtnTxStart_Click treats as a failure. Example: "5210" is
    /// not in the 20M or 40M tables and gives 42 from the 80M table.
    /// </summary>
    private int GetChannel(string freq)
    {
      int channel;
      if (this.FrequencyChannel_24G.TryGetValue(freq, out channel) || this.FrequencyChannel_5G_20.TryGetValue(freq, out channel) || this.FrequencyChannel_5G_40.TryGetValue(freq, out channel))
        return channel;
      this.FrequencyChannel_5G_80.TryGetValue(freq, out channel);
      return channel;
    }

    /// <summary>
    /// Clears the result label and enables both Start and Stop, whatever the transmit state.
    /// </summary>
    public void InitControls()
    {
      this.SetText(this.lblResult, "", Brushes.Honeydew);
      this.EnableButton(this.BtnTxStart, true);
      this.EnableButton(this.BtnTxStop, true);
    }

    /// <summary>
    /// Setting each index to -1 raises the selection handlers, which return early on a cleared
    /// selection.
    /// </summary>
    private void ClearContinousTab()
    {
      this.cmbProto.SelectedIndex = -1;
      this.cmbBandwidth.SelectedIndex = -1;
      this.cmbModulation.SelectedIndex = -1;
      this.cmbFrequency.SelectedIndex = -1;
      this.txtPower.Text = string.Empty;
      this.txtGap.Text = string.Empty;
      this.txtPayload.Text = string.Empty;
    }

    /// <summary>
    /// All control values are read here on the UI thread and copied into locals, so the worker task
    /// never touches the controls directly. Missing settings make the method return without a
    /// message, and no connection only logs a line.
    /// </summary>
    private void BtnTxStart_Click(object sender, RoutedEventArgs e)
    {
      string proto = "AC";
      if (this.cmbProto.SelectedIndex < 0 || this.cmbBandwidth.SelectedIndex < 0 || this.cmbModulation.SelectedIndex < 0 || this.cmbFrequency.SelectedIndex < 0 || this.txtPower.Text == "" || this.txtGap.Text == "" || this.txtPayload.Text == "")
        return;
      if (!this.mainWindow.IsConnected())
      {
        this.DisplayLog("not connected.");
      }
      else
      {
        // Sends nothing when MainWindow.CheckCurrentRunningModule() returns false.
        if (!this.mainWindow.CheckCurrentRunningModule())
          return;
        // Converts the protocol text into the word used by CONF:WLAN:PROT, for example "11AC"
        // becomes "AC". The initial "AC" is kept if the text matches no case.
        switch (this.cmbProto.SelectedValue.ToString())
        {
          case "11B":
            proto = "B";
            break;
          case "11G":
            proto = "G";
            break;
          case "11A":
            proto = "A";
            break;
          case "11N":
            proto = "N";
            break;
          case "11AC":
            proto = "AC";
            break;
        }
        // Example: "40M" becomes "40". Modulation "MCS7" becomes "M7", and a legacy rate such as
        // "5.5M" passes through unchanged because it contains no "MCS".
        string bandwidth = this.cmbBandwidth.Text.Replace("M", "");
        string modulation = this.cmbModulation.Text.Replace("MCS", "M");
        // Keeps the text before any '('. A plain key such as "5180" contains none, so the whole
        // string is used.
        string freq = this.cmbFrequency.Text.Split('(')[0].Trim();
        if (this.GetChannel(freq) <= 0)
        {
          this.DisplayLog("Failed to get channel!");
        }
        else
        {
          string power = this.txtPower.Text;
          string gap = this.txtGap.Text;
          string payload = this.txtPayload.Text;
          string txNop;
          // Index 0 is the continuous mode and sends a packet count of 0. The packet-count mode
          // needs txtNop filled in, otherwise it returns without sending anything.
          if (this.cmbGenMode.SelectedIndex == 0)
          {
            txNop = "0";
          }
          else
          {
            txNop = this.txtNop.Text;
            if (this.txtNop.Text == "")
              return;
          }
          // Clears the previous result before the worker starts, then runs the command sequence on
          // a thread-pool task so the SCPI exchanges do not block the UI.
          this.ShowResult(this.lblResult, string.Empty);
          Task.Run(() => this.WlanTxStartProc("A", proto, bandwidth, modulation, freq, power, gap, payload, txNop));
        }
      }
    }

    /// <summary>
    /// Sends PROT, BW, MOD, FREQ, POW, GAP, PAYL and NOP, then INIT:WLAN:TX ON, waiting for each
    /// reply before sending the next. A send result of 0 or less logs the error string,
    /// enables Start again and stops. A reply containing "ERR" shows it in red, enables Start again
    /// and stops. Only the final reply is checked for "OK", and that is what marks transmission as
    /// on.
    /// </summary>
    private void WlanTxStartProc(
      string band,
      string proto,
      string bandwidth,
      string modulation,
      string freq,
      string power,
      string gap,
      string payload,
      string txNop)
    {
      // The same string is passed by ref to every SendSCPI and RecvSCPI call; after a failed send,
      // its contents are what gets logged.
      string error = string.Empty;
      // Start stays disabled while the sequence runs, so a second click cannot start an
      // overlapping sequence.
      this.EnableButton(this.BtnTxStart, false);
      string scpiCommand1 = "CONF:WLAN:PROT " + proto;
      int sendResult1 = this.mainWindow.SendSCPI(scpiCommand1, ref error);
      this.DisplayLog(scpiCommand1);
      if (sendResult1 <= 0)
      {
        this.DisplayLog(error);
        this.EnableButton(this.BtnTxStart, true);
      }
      else
      {
        string reply1 = this.mainWindow.RecvSCPI(ref error, 10);
        this.DisplayLog(reply1);
        if (reply1.Contains("ERR"))
        {
          this.ShowResult(this.lblResult, reply1, false);
          this.EnableButton(this.BtnTxStart, true);
        }
        else
        {
          string scpiCommand2 = "CONF:WLAN:BW " + bandwidth;
          int sendResult2 = this.mainWindow.SendSCPI(scpiCommand2, ref error);
          this.DisplayLog(scpiCommand2);
          if (sendResult2 <= 0)
          {
            this.DisplayLog(error);
            this.EnableButton(this.BtnTxStart, true);
          }
          else
          {
            string reply2 = this.mainWindow.RecvSCPI(ref error, 10);
            this.DisplayLog(reply2);
            if (reply2.Contains("ERR"))
            {
              this.ShowResult(this.lblResult, reply2, false);
              this.EnableButton(this.BtnTxStart, true);
            }
            else
            {
              string scpiCommand3 = "CONF:WLAN:MOD " + modulation;
              int sendResult3 = this.mainWindow.SendSCPI(scpiCommand3, ref error);
              this.DisplayLog(scpiCommand3);
              if (sendResult3 <= 0)
              {
                this.DisplayLog(error);
                this.EnableButton(this.BtnTxStart, true);
              }
              else
              {
                string reply3 = this.mainWindow.RecvSCPI(ref error, 10);
                this.DisplayLog(reply3);
                if (reply3.Contains("ERR"))
                {
                  this.ShowResult(this.lblResult, reply3, false);
                  this.EnableButton(this.BtnTxStart, true);
                }
                else
                {
                  // The frequency key is sent with a unit, for example "CONF:WLAN:FREQ 5180MHz".
                  string scpiCommand4 = "CONF:WLAN:FREQ " + freq + "MHz";
                  int sendResult4 = this.mainWindow.SendSCPI(scpiCommand4, ref error);
                  this.DisplayLog(scpiCommand4);
                  if (sendResult4 <= 0)
                  {
                    this.DisplayLog(error);
                    this.EnableButton(this.BtnTxStart, true);
                  }
                  else
                  {
                    string reply4 = this.mainWindow.RecvSCPI(ref error, 10);
                    this.DisplayLog(reply4);
                    if (reply4.Contains("ERR"))
                    {
                      this.ShowResult(this.lblResult, reply4, false);
                      this.EnableButton(this.BtnTxStart, true);
                    }
                    else
                    {
                      string scpiCommand5 = "CONF:WLAN:POW " + power;
                      int sendResult5 = this.mainWindow.SendSCPI(scpiCommand5, ref error);
                      this.DisplayLog(scpiCommand5);
                      if (sendResult5 <= 0)
                      {
                        this.DisplayLog(error);
                        this.EnableButton(this.BtnTxStart, true);
                      }
                      else
                      {
                        string reply5 = this.mainWindow.RecvSCPI(ref error, 10);
                        this.DisplayLog(reply5);
                        if (reply5.Contains("ERR"))
                        {
                          this.ShowResult(this.lblResult, reply5, false);
                          this.EnableButton(this.BtnTxStart, true);
                        }
                        else
                        {
                          string scpiCommand6 = "CONF:WLAN:GAP " + gap;
                          int sendResult6 = this.mainWindow.SendSCPI(scpiCommand6, ref error);
                          this.DisplayLog(scpiCommand6);
                          if (sendResult6 <= 0)
                          {
                            this.DisplayLog(error);
                            this.EnableButton(this.BtnTxStart, true);
                          }
                          else
                          {
                            string reply6 = this.mainWindow.RecvSCPI(ref error, 10);
                            this.DisplayLog(reply6);
                            if (reply6.Contains("ERR"))
                            {
                              this.ShowResult(this.lblResult, reply6, false);
                              this.EnableButton(this.BtnTxStart, true);
                            }
                            else
                            {
                              string scpiCommand7 = "CONF:WLAN:PAYL " + payload;
                              int sendResult7 = this.mainWindow.SendSCPI(scpiCommand7, ref error);
                              this.DisplayLog(scpiCommand7);
                              if (sendResult7 <= 0)
                              {
                                this.DisplayLog(error);
                                this.EnableButton(this.BtnTxStart, true);
                              }
                              else
                              {
                                string reply7 = this.mainWindow.RecvSCPI(ref error, 10);
                                this.DisplayLog(reply7);
                                if (reply7.Contains("ERR"))
                                {
                                  this.ShowResult(this.lblResult, reply7, false);
                                  this.EnableButton(this.BtnTxStart, true);
                                }
                                else
                                {
                                  string scpiCommand8 = "CONF:WLAN:NOP " + txNop;
                                  int sendResult8 = this.mainWindow.SendSCPI(scpiCommand8, ref error);
                                  this.DisplayLog(scpiCommand8);
                                  if (sendResult8 <= 0)
                                  {
                                    this.DisplayLog(error);
                                    this.EnableButton(this.BtnTxStart, true);
                                  }
                                  else
                                  {
                                    string reply8 = this.mainWindow.RecvSCPI(ref error, 10);
                                    this.DisplayLog(reply8);
                                    if (reply8.Contains("ERR"))
                                    {
                                      this.ShowResult(this.lblResult, reply8, false);
                                      this.EnableButton(this.BtnTxStart, true);
                                    }
                                    else
                                    {
                                      string scpiCommand9 = "INIT:WLAN:TX ON";
                                      int sendResult9 = this.mainWindow.SendSCPI(scpiCommand9, ref error);
                                      this.DisplayLog(scpiCommand9);
                                      if (sendResult9 <= 0)
                                      {
                                        this.DisplayLog(error);
                                        this.EnableButton(this.BtnTxStart, true);
                                      }
                                      else
                                      {
                                        string reply9 = this.mainWindow.RecvSCPI(ref error, 10);
                                        this.DisplayLog(reply9);
                                        // This step requires "OK" in the reply, unlike the
                                        // configuration steps, which only reject a reply
                                        // containing "ERR".
                                        if (reply9.Contains("OK"))
                                        {
                                          this.bTxOn = true;
                                          // Records WLAN TX as MainWindow's running module, which
                                          // WlanTxStop sets back to None.
                                          this.mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.WLAN_TX);
                                          this.ShowResult(this.lblResult, "WLAN TX Started.");
                                          this.EnableButton(this.BtnTxStop, true);
                                        }
                                        else
                                          this.EnableButton(this.BtnTxStart, true);
                                      }
                                    }
                                  }
                                }
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs WlanTxStop directly on the UI thread, so the interface waits until the reply has been
    /// read.
    /// </summary>
    private void BtnTxStop_Click(object sender, RoutedEventArgs e) => this.WlanTxStop();

    /// <summary>
    /// Stop is disabled first. The reply is read even when the send fails. Only an "OK" reply
    /// clears bTxOn and shows the stopped message, but the running module is reset to None and
    /// Start is enabled again in every case.
    /// </summary>
    public void WlanTxStop()
    {
      string error = string.Empty;
      this.EnableButton(this.BtnTxStop, false);
      string scpiCommand = "INIT:WLAN:TX OFF";
      int sendResult = this.mainWindow.SendSCPI(scpiCommand, ref error);
      this.DisplayLog(scpiCommand);
      if (sendResult <= 0)
        this.DisplayLog(error);
      string reply = this.mainWindow.RecvSCPI(ref error, 10);
      this.DisplayLog(reply);
      if (reply.Contains("OK"))
      {
        this.bTxOn = false;
        this.ShowResult(this.lblResult, "WLAN TX Stopped.");
      }
      this.mainWindow.SetCurrentRunningModule(ELTENIA100A_MODULE.None);
      this.EnableButton(this.BtnTxStart, true);
    }

    /// <summary>
    /// Does nothing unless transmission was started from this panel. It changes neither the buttons
    /// nor the running module, and clears bTxOn only when the reply contains OK.
    /// </summary>
    public void OnDisconnect()
    {
      string error = string.Empty;
      string scpiCommand = "INIT:WLAN:TX OFF";
      if (!this.bTxOn)
        return;
      int sendResult = this.mainWindow.SendSCPI(scpiCommand, ref error);
      this.DisplayLog(scpiCommand);
      if (sendResult <= 0)
        this.DisplayLog(error);
      string msg = this.mainWindow.RecvSCPI(ref error, 10);
      this.DisplayLog(msg);
      if (!msg.Contains("OK"))
        return;
      this.bTxOn = false;
    }

    /// <summary>
    /// Saves every selection into txValue, so UserControl_Loaded can restore it.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      this.txValue.BandIdx = this.cmbBand.SelectedIndex;
      this.txValue.ProtocolIdx = this.cmbProto.SelectedIndex;
      this.txValue.BandwidthIdx = this.cmbBandwidth.SelectedIndex;
      this.txValue.ModIdx = this.cmbModulation.SelectedIndex;
      this.txValue.FrequencyIdx = this.cmbFrequency.SelectedIndex;
      this.txValue.Power = this.txtPower.Text;
      this.txValue.Gap = this.txtGap.Text;
      this.txValue.Payload = this.txtPayload.Text;
      this.txValue.GenMode = this.cmbGenMode.SelectedIndex;
      this.txValue.Nop = this.txtNop.Text;
    }

    /// <summary>
    /// Checks only the last character of the typed text and lets digits, "-" and "." through, so a
    /// power such as "-10.5" can be typed; anything else is marked handled and dropped.
    /// </summary>
    private void txtPower_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      if (char.IsDigit(e.Text, e.Text.Length - 1) || object.Equals(e.Text, "-") || object.Equals(e.Text, "."))
        return;
      e.Handled = true;
    }

    /// <summary>
    /// Only digits can be typed into the gap.
    /// </summary>
    private void txtGap_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      if (char.IsDigit(e.Text, e.Text.Length - 1))
        return;
      e.Handled = true;
    }

    /// <summary>
    /// Also attached to txtNop in the XAML, so both the payload and the packet count accept digits
    /// only.
    /// </summary>
    private void txtPayload_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      if (char.IsDigit(e.Text, e.Text.Length - 1))
        return;
      e.Handled = true;
    }

    /// <summary>
    /// txtNop is null while the XAML SelectedIndex on cmbGenMode is being applied, so the first
    /// call returns early. After that, index 0 hides the packet-count box and its two labels, and
    /// any other mode shows them.
    /// </summary>
    private void cmbGenMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (this.cmbGenMode.SelectedIndex == -1 || this.txtNop == null)
        return;
      if (this.cmbGenMode.SelectedIndex == 0)
      {
        this.txtNop.Visibility = Visibility.Hidden;
        this.lblNop.Visibility = Visibility.Hidden;
        this.lblNopUnit.Visibility = Visibility.Hidden;
      }
      else
      {
        this.txtNop.Visibility = Visibility.Visible;
        this.lblNop.Visibility = Visibility.Visible;
        this.lblNopUnit.Visibility = Visibility.Visible;
      }
    }
  }
}
