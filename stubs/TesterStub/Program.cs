/*
 * STAND-IN for the tester's SCPI server (the tester is a device and is not rebuilt here).
 * It listens on 127.0.0.1 only, port 20245 unless a port is given as the first argument, serves
 * one client at a time and keeps serving after a client goes. Every reply is worked out from what
 * was sent before (see Tester.cs); no packet is sent anywhere.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TesterStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 20245;
var tester = new Tester();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"tester stand-in listening on 127.0.0.1:{port}");

while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    Console.WriteLine("client connected");
    try
    {
        NetworkStream stream = client.GetStream();
        var reader = new StreamReader(stream, new UTF8Encoding(false));
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string reply = tester.Handle(line, out bool reboot);
            Console.WriteLine($"> {line}\n< {reply.Replace('\u001a', '|')}");
            byte[] data = Encoding.UTF8.GetBytes(reply + "\n");
            stream.Write(data, 0, data.Length);
            if (reboot)
            {
                Console.WriteLine("reboot: connection closed");
                break;
            }
        }
    }
    catch (IOException e)
    {
        Console.WriteLine(e.Message);
    }
    Console.WriteLine("client gone");
}
