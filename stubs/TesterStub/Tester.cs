/*
 * STAND-IN for the tester: the state and the answers of its SCPI server, as the client's commands
 * use them (../shared/tester-protocol.md). It keeps the mode (VSG or NET) and the cal data across
 * reboots, every CONF value until a reboot, and what runs; receive counts come from the time the
 * receiver was on. The radio neighbourhood is a short fixed list below.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace TesterStub
{
    public class Tester
    {
        private const char LineBreak = '\u001a';

        private record AccessPoint(string Bssid, string Ssid, int Channel, int Rate, int Signal, string Security);
        private record BtDevice(string Addr, string Name, string Type, int Rssi, int TxPower);
        private record Station(string Mac, string RxRate, string TxRate, int Rssi);

        private static readonly AccessPoint[] AccessPoints =
        {
            new("02:11:22:33:44:55", "LabAP", 6, 130, 75, "WPA2"),
            new("02:11:22:33:44:66", "LabAP-5G", 36, 433, 62, "WPA2"),
            new("02:11:22:33:44:77", "Guest Net", 11, 54, 30, "--"),
        };
        private static readonly BtDevice[] BtDevices =
        {
            new("00:1A:7D:DA:71:13", "Headset", "BR/EDR", -48, 4),
            new("00:1A:7D:DA:71:14", "Speaker", "BR/EDR", -66, 0),
            new("C4:7C:8D:6A:21:05", "Sensor", "LE", -79, -4),
        };
        // Stations that associate with the tester's access point while it runs.
        private static readonly Station[] Stations =
        {
            new("3C:22:FB:10:20:30", "144.4 MBit/s", "130.0 MBit/s", -41),
            new("3C:22:FB:10:20:31", "65.0 MBit/s", "58.5 MBit/s", -57),
        };

        private static readonly HashSet<string> NetworkCommands = new()
        {
            "INIT:WLAN:SCAN", "INIT:WLAN:CONN", "INIT:WLAN:DISC", "READ:WLAN:STAT?", "READ:WLAN:LINK?",
            "INIT:WLAN:PING", "INIT:WLAN:AP", "READ:WLAN:RSSI", "READ:WLAN:INFO?", "INIT:WLAN:THRU",
            "INIT:BT:SCAN", "INIT:BT:CONN", "READ:BT:RSSI", "INIT:BT:DISC",
        };

        private bool networkMode;
        private readonly Dictionary<string, string> calData = new();
        private Dictionary<string, string> conf = new();
        private readonly HashSet<string> transmitting = new();
        private readonly Dictionary<string, DateTime> receivingSince = new();
        private int attenuation;
        private AccessPoint linkedAp;
        private bool apOn;
        private string btLinked;

        /// <summary>Answers one command line; reboot is set when the connection must close after it.</summary>
        public string Handle(string line, out bool reboot)
        {
            reboot = false;
            int space = line.IndexOf(' ');
            string head = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] parts = head.Split(':');

            if (parts.Length == 3 && parts[0] == "CONF" && !(parts[1] == "WLAN" && parts[2] == "MODE"))
                return Configure(parts[1] + ":" + parts[2], arg);
            if ((parts[0] == "UP" || parts[0] == "DOWN") && parts.Length == 3 && parts[2].TrimEnd('?') == "CAL")
                return CalData(head, arg);

            switch (head)
            {
                case "READ:WLAN:MODE?":
                    return networkMode ? "OK,NETwork" : "OK,VSG";
                case "CONF:WLAN:MODE":
                    if (arg != "VSG" && arg != "NET")
                        return "ERR,mode must be VSG or NET";
                    networkMode = arg == "NET";
                    return Reboot(out reboot);
                case "SET:DEV:REST":
                    return Reboot(out reboot);
                case "SET:DEV:IP":
                    return IPAddress.TryParse(arg, out _) ? "OK" : "ERR,invalid address";
                case "SET:DEV:ATT":
                    if (!int.TryParse(arg, out int att) || att < 0 || att > 60)
                        return "ERR,attenuation must be 0..60";
                    attenuation = att;
                    return "OK";
                case "INIT:WLAN:TX":
                case "INIT:CW:TX":
                case "INIT:BT:TX":
                case "INIT:BLE:TX":
                    return networkMode ? "ERR,not in VSG mode" : Transmit(parts[1], arg);
                case "INIT:WLAN:RX":
                case "INIT:BLE:RX":
                    return networkMode ? "ERR,not in VSG mode" : Receive(parts[1], arg);
                case "INIT:BT:RX":
                    return networkMode ? "ERR,not in VSG mode" : BtReceive(arg);
            }

            if (NetworkCommands.Contains(head))
                return networkMode ? Network(head, arg) : "ERR,not in network mode";
            return "ERR,unknown command";
        }

        private string Reboot(out bool reboot)
        {
            reboot = true;
            conf = new Dictionary<string, string>();
            transmitting.Clear();
            receivingSince.Clear();
            attenuation = 0;
            linkedAp = null;
            apOn = false;
            btLinked = null;
            return "OK";
        }

        private string Configure(string key, string value)
        {
            if (key == "BT:CHAN" && !InRange(value, 0, 78))
                return "ERR,BT channel must be 0..78";
            if (key == "BLE:CHAN" && !InRange(value, 0, 39))
                return "ERR,BLE channel must be 0..39";
            if (key == "BT:ADDR" && !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}$"))
                return "ERR,BT address must be xx:xx:xx:xx:xx:xx";
            conf[key] = value;
            return "OK";
        }

        private static bool InRange(string value, int min, int max)
        {
            return int.TryParse(value, out int n) && n >= min && n <= max;
        }

        private string Missing(string module, params string[] keys)
        {
            var missing = keys.Where(k => !conf.ContainsKey(module + ":" + k)).ToArray();
            return missing.Length == 0 ? null : "ERR,missing CONF:" + module + ":" + string.Join(",", missing);
        }

        private string Transmit(string module, string arg)
        {
            if (arg == "OFF")
            {
                transmitting.Remove(module);
                return "OK";
            }
            if (arg != "ON")
                return "ERR,expected ON or OFF";
            string missing = module switch
            {
                "WLAN" => Missing(module, "PROT", "BW", "MOD", "FREQ", "POW"),
                "BT" => Missing(module, "CHAN", "ADDR", "TYPE", "POW"),
                "BLE" => Missing(module, "CHAN", "POW"),
                _ => Missing(module, "FREQ", "POW"),
            };
            if (missing != null)
                return missing;
            transmitting.Add(module);
            return "OK";
        }

        // Packets a second that the stand-in's reference signal delivers to a receiver.
        private static int PacketsPerSecond(string module)
        {
            return module == "WLAN" ? 1000 : 625;
        }

        private string Receive(string module, string arg)
        {
            if (arg == "ON")
            {
                string missing = Missing(module, "CHAN");
                if (missing != null)
                    return missing;
                receivingSince[module] = DateTime.UtcNow;
                return "OK";
            }
            if (arg != "OFF")
                return "ERR,expected ON or OFF";
            if (!receivingSince.Remove(module, out DateTime since))
                return "ERR,receiver is off";
            double packets = Math.Floor((DateTime.UtcNow - since).TotalSeconds * PacketsPerSecond(module));
            return "OK," + packets.ToString("F6", CultureInfo.InvariantCulture);
        }

        private string BtReceive(string arg)
        {
            if (arg != "ON")
                return "ERR,expected ON";
            string missing = Missing("BT", "CHAN", "TYPE", "RXDURA");
            if (missing != null)
                return missing;
            if (!int.TryParse(conf["BT:RXDURA"], out int seconds) || seconds < 0)
                return "ERR,invalid RXDURA";
            // A DH1 packet takes 2 slots of 625 us, a DH3 packet 4 and a DH5 packet 6.
            string type = conf["BT:TYPE"];
            int slots = type.EndsWith("DH5") ? 6 : type.EndsWith("DH3") ? 4 : 2;
            int packets = seconds * 1600 / slots;
            return $"OK,{packets},{packets}";
        }

        private string CalData(string head, string arg)
        {
            string module = head.Split(':')[1];
            if (head.StartsWith("UP:"))
            {
                // WLAN rows follow BAND$BW$, BT rows follow BR$ or EDR$, BLE rows stand alone.
                int sections = module == "WLAN" ? 2 : module == "BT" ? 1 : 0;
                string[] split = arg.Split('$', sections + 1);
                if (split.Length <= sections || split[sections] == "")
                    return "ERR,no cal data";
                calData[module + ":" + string.Join("$", split.Take(sections))] = split[sections];
                return "OK";
            }
            string key = module + ":" + arg.TrimEnd('?');
            return calData.TryGetValue(key, out string rows) ? "OK," + rows : "ERR,no cal data stored";
        }

        /// <summary>Answers one of the NetworkCommands.</summary>
        private string Network(string head, string arg)
        {
            switch (head)
            {
                case "INIT:WLAN:SCAN":
                    return Lines(new[] { "OK", "BSSID              SSID  MODE  CHAN  RATE  SIGNAL  BARS  SECURITY" }.Concat(
                        AccessPoints.Select(ap => $"{ap.Bssid}  {ap.Ssid}  Infra  {ap.Channel}  {ap.Rate} Mbit/s  {ap.Signal}  {Bars(ap.Signal)}  {ap.Security}")));
                case "INIT:WLAN:CONN":
                    linkedAp = AccessPoints.FirstOrDefault(ap => ap.Ssid == arg);
                    if (linkedAp == null)
                        return "ERR,no access point " + arg;
                    return $"OK,ip 10.{linkedAp.Channel}.0.100";
                case "INIT:WLAN:DISC":
                    linkedAp = null;
                    return "OK";
                case "READ:WLAN:STAT?":
                    if (apOn)
                        return "OK," + Lines(AssociatedStations().Select(s => $"{s.Ip},{s.Station.Mac},REACHABLE,\t{s.Station.RxRate},\t{s.Station.TxRate}"));
                    return linkedAp == null ? "ERR,not connected" : $"OK,ssid {linkedAp.Ssid} COMPLETED";
                case "READ:WLAN:LINK?":
                    if (linkedAp == null)
                        return "ERR,not connected";
                    return Lines(new[] { "OK", $"Connected to {linkedAp.Bssid}", $"SSID: {linkedAp.Ssid}",
                        $"signal: {linkedAp.Signal / 2 - 100 - attenuation} dBm", $"tx bitrate: {linkedAp.Rate}.0 MBit/s",
                        $"rx bitrate: {linkedAp.Rate}.0 MBit/s" });
                case "INIT:WLAN:PING":
                    return Ping(arg);
                case "INIT:WLAN:AP":
                    return RunAccessPoint(arg);
                case "READ:WLAN:RSSI":
                    var station = AssociatedStations().FirstOrDefault(s => s.Station.Mac == arg.ToUpperInvariant());
                    return station.Station == null ? "ERR,unknown station" : $"OK,{station.Station.Rssi - attenuation} dBm";
                case "READ:WLAN:INFO?":
                    if (!apOn)
                        return "ERR,access point is off";
                    return Lines(new[] { "OK", "ssid " + conf["WLAN:SSID"], "freq " + conf["WLAN:FREQ"],
                        "protocol " + conf.GetValueOrDefault("WLAN:PROT", "N"), "addr " + conf["WLAN:ADDR"],
                        $"stations {AssociatedStations().Count()}" });
                case "INIT:WLAN:THRU":
                    return Throughput(arg);
                case "INIT:BT:SCAN":
                    int filter = int.TryParse(conf.GetValueOrDefault("BT:SCANFILT"), out int f) ? f : -127;
                    return "OK," + string.Concat(BtDevices.Where(d => d.Rssi - attenuation >= filter)
                        .Select(d => $"{d.Addr},{d.Name},{d.Type},{d.Rssi - attenuation},{d.TxPower};"));
                case "INIT:BT:CONN":
                    if (!BtDevices.Any(d => d.Addr == arg.ToUpperInvariant()))
                        return "ERR,device not found";
                    btLinked = arg.ToUpperInvariant();
                    return "OK";
                case "READ:BT:RSSI":
                    var device = BtDevices.FirstOrDefault(d => d.Addr == btLinked && btLinked == arg.ToUpperInvariant());
                    return device == null ? "ERR,not connected" : $"OK,{device.Rssi - attenuation} dBm";
                case "INIT:BT:DISC":
                    btLinked = null;
                    return "OK";
                default:
                    return "ERR,unknown command";
            }
        }

        private static string Lines(IEnumerable<string> lines)
        {
            return string.Join(LineBreak, lines);
        }

        private static string Bars(int signal)
        {
            int bars = Math.Clamp(signal / 25 + 1, 1, 4);
            return new string('*', bars) + new string('_', 4 - bars);
        }

        private static uint ToNumber(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        /// <summary>The stations on the access point, addressed from RNGS on while within RNGE.</summary>
        private IEnumerable<(string Ip, Station Station)> AssociatedStations()
        {
            if (!apOn)
                yield break;
            uint first = ToNumber(IPAddress.Parse(conf["WLAN:RNGS"]));
            uint last = ToNumber(IPAddress.Parse(conf["WLAN:RNGE"]));
            for (uint i = 0; i < Stations.Length && first + i <= last; i++)
            {
                uint n = first + i;
                yield return ($"{n >> 24}.{n >> 16 & 255}.{n >> 8 & 255}.{n & 255}", Stations[i]);
            }
        }

        private string RunAccessPoint(string arg)
        {
            if (arg == "OFF")
            {
                apOn = false;
                return "OK";
            }
            if (arg != "ON")
                return "ERR,expected ON or OFF";
            string missing = Missing("WLAN", "FREQ", "SSID", "PW", "ADDR", "RNGS", "RNGE");
            if (missing != null)
                return missing;
            if (conf["WLAN:PW"].Length < 8)
                return "ERR,password must be at least 8 characters";
            foreach (string key in new[] { "WLAN:ADDR", "WLAN:RNGS", "WLAN:RNGE" })
            {
                if (!IPAddress.TryParse(conf[key], out IPAddress ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    return "ERR,invalid CONF:" + key;
            }
            apOn = true;
            return "OK";
        }

        private bool Reachable(string host)
        {
            return linkedAp != null || (apOn && (host == conf["WLAN:ADDR"] || AssociatedStations().Any(s => s.Ip == host)));
        }

        private string Ping(string host)
        {
            if (!int.TryParse(conf.GetValueOrDefault("WLAN:PCNT", "4"), out int count) || count < 1)
                return "ERR,invalid CONF:WLAN:PCNT";
            if (!int.TryParse(conf.GetValueOrDefault("WLAN:PTTL", "64"), out int ttl) || ttl < 1)
                return "ERR,invalid CONF:WLAN:PTTL";
            bool reachable = Reachable(host);
            var lines = new List<string> { $"PING {host} ({host}): 56 data bytes" };
            for (int seq = 0; seq < count; seq++)
            {
                lines.Add(reachable
                    ? $"64 bytes from {host}: icmp_seq={seq} ttl={ttl} time={1 + seq % 5 * 0.2 + attenuation * 0.1:F1} ms"
                    : $"Request timeout for icmp_seq {seq}");
            }
            lines.Add($"--- {host} ping statistics ---");
            lines.Add($"{count} packets transmitted, {(reachable ? count : 0)} packets received, {(reachable ? 0 : 100)}% packet loss");
            return "OK," + Lines(lines);
        }

        private string Throughput(string arg)
        {
            if (arg == "OFF")
                return "OK";
            if (!arg.StartsWith("ON,"))
                return "ERR,expected ON,<iperf3 arguments> or OFF";
            string[] words = arg.Substring(3).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Option(string name, string fallback)
            {
                int i = Array.IndexOf(words, name);
                return i >= 0 && i + 1 < words.Length ? words[i + 1] : fallback;
            }
            string host = Option("-c", null);
            if (host == null)
                return "ERR,iperf3: parameter error - must either be a client (-c) or server (-s)";
            if (!int.TryParse(Option("-t", "10"), out int seconds) || seconds < 1)
                return "ERR,iperf3: parameter error - invalid -t";
            if (!Reachable(host))
                return "ERR,iperf3: error - unable to connect to server: No route to host";

            int linkRate = linkedAp?.Rate ?? (conf.GetValueOrDefault("WLAN:PROT") == "AC" ? 433 : 150);
            double rate = linkRate * 0.6 * (60 - attenuation) / 60;
            double megabytes = rate / 8;
            var lines = new List<string> { $"Connecting to host {host}, port 5201", "[ ID] Interval           Transfer     Bitrate" };
            for (int i = 0; i < seconds; i++)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "[  5] {0,3}.00-{1}.00 sec  {2:F1} MBytes  {3:F1} Mbits/sec", i, i + 1, megabytes, rate));
            lines.Add("- - - - - - - - - - - - - - - - - - - - - - - - -");
            foreach (string side in new[] { "sender", "receiver" })
                lines.Add(string.Format(CultureInfo.InvariantCulture, "[  5]   0.00-{0}.00 sec  {1:F1} MBytes  {2:F1} Mbits/sec  {3}", seconds, megabytes * seconds, rate, side));
            lines.Add("iperf Done.");
            return "OK," + Lines(lines);
        }
    }
}
