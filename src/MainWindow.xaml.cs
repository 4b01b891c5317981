/*
 * Drives a desktop window that talks to a remote instrument server over one shared TCP socket,
 * using SCPI-style text commands and echoing each exchange to the log panel. Connecting, mode
 * switching and user queries all send through that socket, and the mode read back from the server
 * decides which tab and which mode button are enabled. Blocking work such as mode changes and
 * queries runs on thread-pool tasks, so UI updates go through Dispatcher.Invoke helpers. A mode
 * change or reset command stops the running module, closes the socket, animates a progress bar
 * from a timer and reconnects in a retry loop before reading the mode again. The remaining
 * handlers run the custom title bar, window commands and shutdown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using QuameRo.UI;

namespace QuameRo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // ELTENIA server 와 Talbeza API 연결시 TCP 통신 포트 번호
        private const int ELTENIA100APORT = 20245;

        /// <summary>
        /// Fallback host used when the server IP text box is empty; the connect path, both mode
        /// buttons and QueryScpiCmd apply the same rule.
        /// </summary>
        public string ELTENIAServerAddr = "192.168.100.100";
        // ELTENIA server 와 TCP 통신에 사용될 BkSocket 객체
        BkSocket.BkTcpSocket socket = new BkSocket.BkTcpSocket();

        /// <summary>
        /// Gives ChangeMode the same fixed port that the initial connection uses, so the reconnect
        /// after a reboot targets the same endpoint.
        /// </summary>
        public int GetElteniaPort()
        {
            return ELTENIA100APORT;
        }

        /// <summary>
        /// Keeps QueryScpiCmd from starting a second query task while one is running; each return
        /// path of QueryProc sets it back to false.
        /// </summary>
        private bool bQueryProcessing = false;
        /// <summary>
        /// Ticks every 500 ms (set in Window_Loaded) to animate the status bar while a reboot and
        /// reconnect run; only ExecAndRebootProc starts and stops it.
        /// </summary>
        private DispatcherTimer blink_timer = new DispatcherTimer();
        /// <summary>
        /// Current animated progress position: it grows by 10 per tick and wraps to 0 at blink_end,
        /// so with 1000 and 500 ms one sweep takes 100 ticks, about 50 seconds.
        /// </summary>
        private int blink_count = 0;
        /// <summary>
        /// Also the progress total: SetProgress(0, blink_end) shows an empty bar and
        /// SetProgress(blink_end, blink_end) a full one.
        /// </summary>
        private int blink_end = 1000;

        /// <summary>
        /// wstserver 를 Reboot 하는 과정을 navigation 으로 표시할때 사용
        /// </summary>
        /// <param name="msg"></param>
        public void Notice(string msg)
        {
            // Invokes an empty action on the UI dispatcher and waits for it to run, so the caller
            // pauses until the dispatcher reaches it; the message itself goes only to the logger.
            Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(() => { }));

            BkLogger.Logger.Instance.Info(msg);
        }

        public void DisplayLog(string msg, bool bAppend = true)
        {
            // Passes straight to the log panel; bAppend defaults to true, so callers append unless
            // they ask to replace.
            logPanel.DisplayLog(msg, bAppend);
        }

        public void SetTitleBarBackground(bool bActive)
        {
            // Builds a new vertical brush on the UI thread: a green four-stop gradient when
            // active, otherwise the grey-blue stops that Window_Loaded also builds.
            Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    LinearGradientBrush gradBrush = new LinearGradientBrush();
                    // Start (0.5,0) and end (0.5,1) are relative to the label's bounds, so the
                    // gradient runs from the top edge to the bottom edge.
                    gradBrush.StartPoint = new Point(0.5, 0);
                    gradBrush.EndPoint = new Point(0.5, 1);
                    if (bActive == true)
                    {
                        // Offsets 0, 0.25, 0.75 and 1 give a light top band, the darkest green
                        // three quarters down, then a lighter bottom edge.
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 196, 243, 203), 0));
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 127, 233, 133), 0.25));
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 72, 169, 87), 0.75));
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 168, 223, 183), 1));
                    }
                    else
                    {
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 247, 251, 253), 0));
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 219, 230, 235), 0.25));
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 157, 158, 158), 0.75));
                        gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 215, 235, 250), 1));
                    }
                    titleLabel.Background = gradBrush;
                }));
        }

        public void SetText(TextBox textbox, string text)
        {
            // Dispatcher.Invoke blocks the calling worker thread until the text is set, so code
            // after the call sees the update applied.
            Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    textbox.Text = text;
                }));
        }

        public void SetText(Label label, string text)
        {
            // Label overload: writes Content rather than Text, with the same blocking dispatch.
            Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    label.Content = text;
                }));
        }

        public void SetProgress(int pos, int total, bool bDisplayPercent)
        {
            // When called off the UI thread, such as from ExecAndRebootProc's task, it calls
            // itself again on the dispatcher with the same arguments, so only the UI-thread pass
            // reaches the status bar.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    SetProgress(pos, total, bDisplayPercent);
                }));
                return;
            }

            // The status bar always gets false as its third argument, whatever bDisplayPercent
            // holds.
            statusBarPanel.SetProgress(pos, total, false);
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            // Used from worker threads across the mode-change path; the flag is applied on the UI
            // thread and the caller waits for it.
            Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    btn.IsEnabled = bEnabled;
                }));
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        SerialComm serialport = new SerialComm();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The tabs stay disabled until a connection succeeds; SetConnectStatus(Connected) is
            // what enables them.
            tabctrl.IsEnabled = false;

            LinearGradientBrush gradBrush = new LinearGradientBrush();
            gradBrush.StartPoint = new Point(0.5, 0);
            gradBrush.EndPoint = new Point(0.5, 1);
            gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 247, 251, 253), 0));
            gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 219, 230, 235), 0.25));
            gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 157, 158, 158), 0.75));
            gradBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 215, 235, 250), 1));

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            BkLogger.Logger.Instance.Info("ver : " + version.ToString());
            titleLabel.Content = "      ELTENIA100B Application " + version.ToString();

            // Only configures the timer; it stays stopped until a reboot sequence starts it, and
            // each further Loaded event would attach another tick handler.
            blink_count = 0;
            blink_timer.Interval = TimeSpan.FromMilliseconds(500);
            blink_timer.Tick += new EventHandler(timer_Tick);

            // Starts the status bar empty, on the same total the reboot animation uses.
            SetProgress(0, blink_end, false);
        }

        public bool IsConnected()
        {
            return socket.IsConnected();
        }

        public int SendSCPI(String cmd, ref string error)
        {
            // Callers treat a return of zero or below as a send failure and then show the message
            // left in error.
            return socket.SendString(cmd, ref error);
        }

        public String RecvSCPI(ref String error, int numberOfRetry = 10)
        {
            // numberOfRetry goes to ReceiveString; callers here always pass 10, and QueryProc
            // treats an empty result as no response.
            return socket.ReceiveString(ref error, numberOfRetry);
        }

        /// <summary>
        /// Which module the UI started; StopModule calls before a disconnect or reboot target it,
        /// and NONE means nothing needs stopping.
        /// </summary>
        private ELTENIA100A_MODULE currentRunningModule = ELTENIA100A_MODULE.NONE;
        public void SetCurrentRunningModule(ELTENIA100A_MODULE currentModule)
        {
            currentRunningModule = currentModule;
        }

        public ELTENIA100A_MODULE GetCurrentRunningModule()
        {
            return currentRunningModule;
        }

        public void ClearApList()
        {
            // Empties the AP list of the WLAN station panel on the signaling page.
            signalingMain.wlanStaPanel.ClearApListItem();
        }

        public void ConnectoElteniaServer()
        {
            // Runs on the calling thread with a 2000 ms connect timeout; on success the WLAN mode
            // is read at once, which sets buttons and tabs.
            string addr = txtServerIP.Text;
            int port = ELTENIA100APORT;
            if (addr == "")
            {
                addr = ELTENIAServerAddr;
            }

            if (socket.Connect(addr, port, 2000) == true)
            {
                SetConnectStatus(UiStatus.Connected);
                CheckWlanMode();
            }
            else
            {
                SetConnectStatus(UiStatus.Idle);
                DisplayLog("connect failed.\r\n");
            }
        }

        /// <summary>
        /// Runs on a thread-pool task from ChangeMode or QueryProc because it sleeps and retries.
        /// Both mode buttons are disabled first so no second change starts, and each failure branch
        /// restores them from the last known wlanMode.
        /// </summary>
        public void ExecAndRebootProc(string addr, int port, string cmd)
        {
            string error = "";
            //Start Timer 명령이나 Agent Reboot 명령일때 비활성화
            EnableButton(btnNetworkMode, false);
            EnableButton(btnContinuousMode, false);

            //실행중인 모듈 stop 명령어 전송
            continuousMain.StopModule(currentRunningModule);
            signalingMain.StopModule(currentRunningModule);

            int retVal = SendSCPI(cmd, ref error);
            DisplayLog(cmd);

            if (retVal <= 0)
            {
                DisplayLog(error);
                // Restores the mode buttons: in SG mode only the network button is enabled, in
                // network mode only the continuous one, and with None both stay off.
                EnableButton(btnNetworkMode, wlanMode == WLAN_MODE.SG_MODE);
                EnableButton(btnContinuousMode, wlanMode == WLAN_MODE.NETWORK_MODE);
                return;
            }

            string retStr = RecvSCPI(ref error, 10);
            DisplayLog(retStr);

            // A reply containing ERR ends here without a reconnect; only a reply containing OK
            // leads to the reboot wait, and anything else falls to the final branch.
            if (retStr.Contains("ERR") == true)
            {
                EnableButton(btnNetworkMode, wlanMode == WLAN_MODE.SG_MODE);
                EnableButton(btnContinuousMode, wlanMode == WLAN_MODE.NETWORK_MODE);
                return;
            }

            //성공
            if (retStr.Contains("OK") == true)
            {
                // Resets the bar and starts the 500 ms timer so progress keeps moving on the UI
                // thread while this worker blocks in the reconnect loop.
                SetProgress(0, blink_end, false);
                blink_timer.Start();

                // The socket is closed before the wait, and Busy keeps the tabs and mode buttons
                // disabled until the outcome is known.
                socket.Close();
                SetConnectStatus(UiStatus.Busy);

                // With this 2 s pause and up to 30 attempts of a 2000 ms connect timeout plus a
                // 100 ms sleep, the worst case is about 2 + 30 × 2.1 = 65 seconds.
                Thread.Sleep(2000);

                bool bRslt = false;
                for (int i = 0; i < 30; i++)
                {
                    DisplayLog("connecting to server.....");
                    bRslt = socket.Connect(addr, port, 2000);
                    if (bRslt == true)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                // On success the mode is read again so the buttons and tabs match the rebooted
                // board; on failure the UI drops to Idle with everything disabled.
                if (bRslt == true)
                {
                    SetConnectStatus(UiStatus.Connected);
                    CheckWlanMode();
                }
                else
                {
                    SetConnectStatus(UiStatus.Idle);
                }

                // Forcing pos to blink_end leaves the bar full, whatever position the animation
                // had reached.
                blink_timer.Stop();
                SetProgress(blink_end, blink_end, false);
            }
            else
            {
                EnableButton(btnNetworkMode, wlanMode == WLAN_MODE.SG_MODE);
                EnableButton(btnContinuousMode, wlanMode == WLAN_MODE.NETWORK_MODE);
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread through the dispatcher timer and shows the position before
            // advancing it, e.g. 990 is shown, then becomes 1000 and wraps to 0 for the next tick.
            SetProgress(blink_count, blink_end, false);

            blink_count += 10;
            if (blink_count >= blink_end)
            {
                blink_count = 0;
            }
        }

        private void SetConnectStatus(UiStatus uiStatus)
        {
            // Maps a connection state to control enablement: Connected enables the tabs and resets
            // the SCPI, continuous and calibration panels, while Idle and Busy disable the tabs
            // and both mode buttons.
            switch (uiStatus)
            {
                case UiStatus.Connected:
                    {
                        Dispatcher.Invoke(
                            DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                tabctrl.IsEnabled = true;
                            }));

                        // Mode buttons are not touched here; CheckWlanMode, which both connect
                        // paths call right after, enables the one that applies.
                        topTaskPanel.SetUiStatus(UiStatus.Connected);
                        scpiPanel.ClearControls();
                        continuousMain.InitUI();
                        calDataPanel.ClearControls();

                        DisplayLog("connected.");
                    }
                    break;

                case UiStatus.Idle:
                    {
                        Dispatcher.Invoke(
                            DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                tabctrl.IsEnabled = false;
                            }));

                        topTaskPanel.SetUiStatus(UiStatus.Idle);
                        EnableButton(btnContinuousMode, false);
                        EnableButton(btnNetworkMode, false);

                        DisplayLog("disconnected.");
                    }
                    break;

                case UiStatus.Busy:
                    {
                        Dispatcher.Invoke(
                            DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                tabctrl.IsEnabled = false;
                            }));

                        topTaskPanel.SetUiStatus(UiStatus.Busy);

                        EnableButton(btnContinuousMode, false);
                        EnableButton(btnNetworkMode, false);
                    }
                    break;

                default:
                    // Any other status leaves the UI unchanged.
                    return;
            }
        }

        private void btnDisconnectServer_Click(object sender, RoutedEventArgs e)
        {
            DisconnectfromServer();
        }

        public void DisconnectfromServer()
        {
            // Modules are stopped while the socket may still be open; the socket is closed only if
            // it reports connected, then the UI goes Idle.
            continuousMain.StopModule(currentRunningModule);
            signalingMain.StopModule(currentRunningModule);

            if (socket.IsConnected() == true)
            {
                socket.Close();
            }

            Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    tabctrl.IsEnabled = false;
                }));

            SetConnectStatus(UiStatus.Idle);
        }

        public void CheckWlanMode()
        {
            // wlanMode keeps the result, including None when the query fails, and later button
            // restores read it.
            wlanMode = GetMode();
            DisplayMode(wlanMode);
        }


        private void tab1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Last mode read from the server; None until the first successful read, and ChangeMode
        /// leaves it alone, so it changes only through CheckWlanMode.
        /// </summary>
        private WLAN_MODE wlanMode = WLAN_MODE.None;
        /// <summary>
        /// Returns true without doing anything when the requested mode is already current;
        /// otherwise the user must confirm, a No returns false, and on Yes the command starts on a
        /// task and true returns before the reboot ends.
        /// </summary>
        public bool ChangeMode(WLAN_MODE toChanged, string addr)
        {
            if (wlanMode != toChanged)
            {
                if (BkMessageBox.ShowDialog("When changing modes, board reboot is required. Do you want to proceed?", BkMessageBox.MessageBoxButtonType.YesNo) == false)
                {
                    return false;
                }

                int port = GetElteniaPort();

                // NETWORK_MODE sends "NET" and SG_MODE sends "VSG", so SG_MODE yields
                // "CONF:WLAN:MODE VSG"; any other target leaves the argument empty.
                string mode = "";
                if (toChanged == WLAN_MODE.NETWORK_MODE)
                {
                    mode = "NET";
                }
                else if (toChanged == WLAN_MODE.SG_MODE)
                {
                    mode = "VSG";
                }

                Task.Run(() =>
                {
                    ExecAndRebootProc(addr, port, "CONF:WLAN:MODE " + mode);
                });
                return true;
            }

            return true;
        }

        /// <summary>
        /// Sends the mode query and classifies the reply by substring: VSG gives SG_MODE, NETwork
        /// (case-sensitive) gives NETWORK_MODE, and anything else, including a failed send, gives
        /// None.
        /// </summary>
        private WLAN_MODE GetMode()
        {
            string retStr = "";
            string error = "";
            WLAN_MODE mode;

            string cmd = "READ:WLAN:MODE?";
            int retVal = SendSCPI(cmd, ref error);

            DisplayLog(cmd);

            if (retVal <= 0)
            {
                DisplayLog(error);
                return WLAN_MODE.None;
            }

            retStr = RecvSCPI(ref error, 10);
            DisplayLog(retStr);

            if (retStr.Contains("ERR") == true)
            {
                mode = WLAN_MODE.None;
            }

            // The checks run in order, so a reply containing both VSG and NETwork counts as
            // SG_MODE.
            if (retStr.Contains("VSG") == true)
            {
                mode = WLAN_MODE.SG_MODE;
            }
            else if (retStr.Contains("NETwork") == true)
            {
                mode = WLAN_MODE.NETWORK_MODE;
            }
            else
            {
                mode = WLAN_MODE.None;
            }
            return mode;
        }

        private void DisplayMode(WLAN_MODE mode)
        {
            // SG mode shows the continuous tab and allows a switch to network mode; network mode
            // does the reverse and also clears the signaling page. This may run on a worker
            // thread, so tab changes go through one Invoke.
            switch (mode)
            {
                case WLAN_MODE.SG_MODE:
                    EnableButton(btnNetworkMode, true);
                    EnableButton(btnContinuousMode, false);

                    Notice("Continous Mode 로 동작중입니다.");

                    Dispatcher.Invoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            // Selects the first tab and whitens its label while the other label
                            // turns black, marking the active tab.
                            tabctrl.SelectedIndex = 0;
                            tabContinuous.IsEnabled = true;
                            tabSignaling.IsEnabled = false;

                            tabLabelTestMode.Foreground = Brushes.White;
                            tabLabelSignalingMode.Foreground = Brushes.Black;
                        }));

                    break;
                case WLAN_MODE.NETWORK_MODE:
                    EnableButton(btnNetworkMode, false);
                    EnableButton(btnContinuousMode, true);

                    Notice("Network Mode 로 동작중입니다.");

                    Dispatcher.Invoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            tabctrl.SelectedIndex = 1;
                            tabContinuous.IsEnabled = false;
                            tabSignaling.IsEnabled = true;

                            tabLabelTestMode.Foreground = Brushes.Black;
                            tabLabelSignalingMode.Foreground = Brushes.White;
                        }));

                    signalingMain.ClearPage();
                    break;
                default:
                    DisplayLog("모드를 가져오지 못했습니다.");
                    break;
            }
        }

        private void btnNetworkMode_Click(object sender, RoutedEventArgs e)
        {
            // Same empty-box fallback as the initial connect, so the mode change reconnects to the
            // host the user is working with.
            string addr = txtServerIP.Text;
            if (addr == "")
            {
                addr = ELTENIAServerAddr;
            }

            ChangeMode(WLAN_MODE.NETWORK_MODE, addr);
        }

        private void btnContinuousMode_Click(object sender, RoutedEventArgs e)
        {
            string addr = txtServerIP.Text;
            if (addr == "")
            {
                addr = ELTENIAServerAddr;
            }

            ChangeMode(WLAN_MODE.SG_MODE, addr);
        }

        /// <summary>
        /// Returns true when nothing is running or the module has been stopped, and false when the
        /// user declines. In network mode the signaling module is stopped without asking; otherwise
        /// the user is asked and, on Yes, the continuous module is stopped.
        /// </summary>
        public bool CheckCurrentRunningModule()
        {
            ELTENIA100A_MODULE currentModule = GetCurrentRunningModule();
            if (currentModule == ELTENIA100A_MODULE.NONE)
            {
                return true;
            }

            // Both placeholders get the module name, e.g. a module X yields "X is running. Do you
            // want to stop X ?".
            string alertMsg = string.Format("{0} is running. Do you want to stop {1} ?",
                                currentModule,
                                currentModule);

            if (wlanMode == WLAN_MODE.NETWORK_MODE)
            {
                signalingMain.StopModule(currentModule);
                return true;
            }
            else if (BkMessageBox.ShowDialog(alertMsg, BkMessageBox.MessageBoxButtonType.YesNo))
            {
                continuousMain.StopModule(currentModule);
                return true;
            }

            return false;
        }

        // 서버와 연결되었는지 확인하기 위한 명령
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // Uses the socket directly on the UI thread, so the window waits for the reply, which
            // is only logged.
            string error = string.Empty;
            string cmd = "SET:TEST:TEST";
            string retStr = string.Empty;

            int retVal = socket.SendString(cmd, ref error);

            DisplayLog(cmd);

            if (retVal <= 0)
            {
                DisplayLog(error);
                return;
            }

            retStr = socket.ReceiveString(ref error, 10);
            DisplayLog(retStr);
        }

        public void QueryScpiCmd(string cmd)
        {
            // The address is resolved before the busy check; a call made while a query is still
            // running is dropped silently, otherwise the flag is set and the work moves to a task.
            string addr = txtServerIP.Text;
            int port = ELTENIA100APORT;
            if (addr == "")
            {
                addr = ELTENIAServerAddr;
            }

            if (bQueryProcessing == true)
            {
                return;
            }
            bQueryProcessing = true;

            Task.Run(() => { QueryProc(cmd, addr, port); });
        }

        private void QueryProc(string cmd, string addr, int port)
        {
            string error = string.Empty;
            // Contains matches anywhere in the text, so any command holding this substring takes
            // the full reboot-and-reconnect path.
            if (cmd.Contains("SET:DEV:REST") == true)
            {
                ExecAndRebootProc(addr, port, cmd);
                bQueryProcessing = false;
            }
            else if (cmd.Contains("SET:DEV:IP ") == true)
            {
                // SCPI IP 변경시 Reboot 결과를 기다리지 아니함.
                int sndRslt = socket.SendString(cmd, ref error);
                DisplayLog(cmd);

                if (sndRslt <= 0)
                {
                    DisplayLog(error);
                    bQueryProcessing = false;
                    return;
                }

                string retStr = socket.ReceiveString(ref error, 10);
                scpiPanel.DisplayResult(retStr);
                DisplayLog(retStr);
                bQueryProcessing = false;

                // Needs the reply to equal OK exactly; the connection is then closed and the UI
                // goes Idle instead of waiting for a reboot.
                if (retStr == "OK")
                {
                    DisconnectfromServer();
                }
            }
            else
            {
                bQueryProcessing = true;
                // The query button stays disabled from the send until the reply or a send failure,
                // and both of those exits enable it again.
                scpiPanel.EnableQueryButton(false);
                scpiPanel.DisplayResult("");

                int retVal = socket.SendString(cmd, ref error);
                DisplayLog(cmd);

                if (retVal <= 0)
                {
                    DisplayLog(error);
                    bQueryProcessing = false;
                    scpiPanel.EnableQueryButton(true);
                    return;
                }

                scpiPanel.DisplayResult("Waiting for response..");

                string retStr = socket.ReceiveString(ref error, 10);
                // An empty string from ReceiveString shows as No response in the panel; the empty
                // string is still logged below.
                if (retStr == "")
                {
                    scpiPanel.DisplayResult("No response");
                }
                else
                {
                    //  응답 문자열 중에서 '\0x1a' 코드를 줄바꿈 문자로 파싱하여 사용자에게 보여주기(#80690)
                    char c = (char)0x1a;
                    // Each 0x1A character becomes a newline, so a reply "A", 0x1A, "B" shows as
                    // two lines.
                    retStr = retStr.Replace(c, '\n');
                    scpiPanel.DisplayResult(retStr);
                }

                DisplayLog(retStr);
                bQueryProcessing = false;
                scpiPanel.EnableQueryButton(true);
            }
        }

        private void BtnStaSetTxPwr_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnTest_Click_1(object sender, RoutedEventArgs e)
        {
            // Reads the first four bytes of a file named wstserver in the current working
            // directory and writes to the console only if they equal this array; a file shorter
            // than four bytes just fails the comparison.
            var bytes = new byte[4] { 0x7F, 0x45, 0x4c, 0x46 };

            using (FileStream fs = new FileStream("wstserver", FileMode.Open, FileAccess.Read))
            {
                BinaryReader br = new BinaryReader(fs);
                if (bytes.SequenceEqual(br.ReadBytes(4)) == true)
                {
                    Console.WriteLine("ELF Good!");
                }
                br.Close();
            }
        }

        private string RunCmd(string cmd)
        {
            // Feeds one command to a hidden command interpreter through redirected standard input
            // and returns what it wrote to standard output, logging both.
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            System.Diagnostics.Process process = new System.Diagnostics.Process();

            startInfo.FileName = "cmd.exe";
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            process.StartInfo = startInfo;
            process.Start();

            process.StandardInput.WriteLine(cmd);
            // Closing stdin ends the input, so the interpreter exits after the one command instead
            // of waiting for more.
            process.StandardInput.Close();

            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child while this waits.
            string output = process.StandardOutput.ReadToEnd();

            process.WaitForExit();
            process.Close();

            BkLogger.Logger.Instance.Info(cmd);
            BkLogger.Logger.Instance.Info(output);

            return output;
        }

        private void btnServerIP_Click(object sender, RoutedEventArgs e)
        {
            // Collapsing the box keeps its text, so an address typed earlier is still used by the
            // connect, mode and query paths.
            if (btnServerIP.IsChecked == true)
            {
                txtServerIP.Visibility = Visibility.Visible;
            }
            else
            {
                txtServerIP.Visibility = Visibility.Collapsed;
            }
        }

        private void menuGetRssi_Click(object sender, RoutedEventArgs e)
        {
        }

        private void chkIP_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void chkIP_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closes the socket on shutdown only when it reports connected.
            if (socket != null)
            {
                if (socket.IsConnected())
                    socket.Close();
            }
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, hence the button check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void titleLabel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click switches between Normal and Maximized; a minimized window is left as it
            // is.
            if (e.ChangedButton == MouseButton.Left)
            {
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                }
                else if (WindowState == WindowState.Normal)
                {
                    WindowState = WindowState.Maximized;
                }
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Runs on every state change from any source, including the double-click and the
            // command bindings, so the button content follows WindowState.
            if (WindowState == WindowState.Maximized)
            {
                btnMaximizeWindow.Content = "2";
            }
            else
            {
                btnMaximizeWindow.Content = "1";
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every bound window command can always execute.
            e.CanExecute = true;
        }

        private void CommandBinding_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_MaximizeRestore(object sender, ExecutedRoutedEventArgs e)
        {
            // Uses the SystemCommands helpers, so maximize and restore act like the standard
            // caption buttons.
            if (WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow(this);
            }
            else
            {
                SystemCommands.MaximizeWindow(this);
            }
        }

        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
    }
}
