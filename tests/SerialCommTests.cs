/*
 * Tests SerialComm over a socat pseudo-terminal pair and checks Logger's level mask. Each test
 * gets its own temp directory and socat process. The class under test opens link a, and a
 * SerialPort on link b answers, sometimes from a background task that writes in timed parts.
 * Within checks that a call returns inside a window of milliseconds, and the tests use it to show
 * that queries and receives give up after about one second. Test parallelization is turned off for
 * the assembly because these tests share Console.Out and the Logger singleton.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BkLogger;
using QuameRo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs each test against one end of a socat pseudo-terminal pair; the other end is the peer.
/// </summary>
public class SerialCommTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("pty").FullName;
    private readonly Process socat;
    private readonly SerialComm port = new SerialComm();
    private readonly SerialPort peer;

    public SerialCommTests()
    {
        // socat creates the two linked terminals and their symlinks a and b asynchronously.
        socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/a pty,raw,echo=0,link={dir}/b");
        // The loop polls for both links for up to 100 × 50 ms = 5 s, so Connect does not run
        // before they exist.
        for (int i = 0; i < 100 && !(File.Exists($"{dir}/a") && File.Exists($"{dir}/b")); i++)
            Thread.Sleep(50);
        string error = "";
        Assert.True(port.Connect($"{dir}/a", 9600, ref error, "\r\n", 1000), error);
        peer = new SerialPort($"{dir}/b", 9600) { ReadTimeout = 2000 };
        peer.Open();
    }

    public void Dispose()
    {
        port.Close();
        peer.Close();
        // socat is killed and awaited before the directory holding its links is deleted.
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(dir, true);
    }

    private static void Within(int minMs, int maxMs, Action action)
    {
        var watch = Stopwatch.StartNew();
        action();
        Assert.InRange(watch.ElapsedMilliseconds, minMs, maxMs);
    }

    [Fact]
    public void QueryGathersAReplyArrivingInPartsUntilTheWholePrompt()
    {
        Task.Run(() =>
        {
            // The peer waits for the command's "\r" so that its reply comes after the query.
            peer.ReadTo("\r");
            // The prompt "READY>" is split across two writes 400 ms apart, so the query must keep
            // gathering until the whole prompt arrives.
            peer.Write("VER 1.2\r\nOK\r\nRE");
            Thread.Sleep(400);
            peer.Write("ADY>\r\n");
        });
        string recv = "";
        Assert.True(port.SerialQuery("AT+VER?\r", "READY>", ref recv));
        // The result holds everything up to and including the prompt.
        Assert.Equal("VER 1.2\r\nOK\r\nREADY>", recv);
    }

    [Fact]
    public void QueryGivesFalseAboutItsTimeoutWhenNoPromptComes()
    {
        string recv = "";
        peer.Write("busy");
        Within(900, 2500, () => Assert.False(port.SerialQuery("AT\r", "READY>", ref recv)));
        // On timeout, the partial text read so far is still returned.
        Assert.Equal("busy", recv);
    }

    [Fact]
    public void QueryTestIsTrueWhenAnEmptyLineEndsTheReply()
    {
        peer.Write("line1\r\nline2\r\n\r\n");
        string recv = "";
        Assert.True(port.SerialQueryTest("AT\r", ref recv));
        // The line breaks are dropped and the lines are joined; the empty line ends the reply.
        Assert.Equal("line1line2", recv);
    }

    [Fact]
    public void RelayFrameIsReadBackByReceiveEtxPastAStrayByte()
    {
        // A second SerialComm on end b reads the frame, with STX and ETX included.
        var other = new SerialComm();
        string error = "";
        Assert.True(other.Connect($"{dir}/b", 9600, ref error));
        // The stray 0x55 is sent ahead of the frame, so ReceiveETX must begin at STX.
        port.Send(new byte[] { 0x55 }, 1);
        port.SendToRelay("RELAY 3 ON");
        var frame = new byte[32];
        // STX + 10 characters + ETX = 12 bytes.
        Assert.Equal(12, other.ReceiveETX(frame, frame.Length, ref error));
        Assert.Equal("\u0002RELAY 3 ON\u0003", Encoding.ASCII.GetString(frame, 0, 12));
        other.Close();
    }

    [Fact]
    public void ReceiveGathersBytesInPartsAndGivesUpAfterItsTimeout()
    {
        Task.Run(() =>
        {
            peer.Write(new byte[] { 1, 2, 3 }, 0, 3);
            Thread.Sleep(300);
            peer.Write(new byte[] { 4, 5, 6, 7 }, 0, 4);
        });
        var buffer = new byte[6];
        // Receive waits across the 300 ms gap until all 6 requested bytes have arrived.
        Assert.Equal(6, port.Receive(buffer, 6));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, buffer);

        // At most the trailing 7 can still be pending, so asking for 2 bytes ends with -1 after
        // the timeout.
        Within(900, 3000, () => Assert.Equal(-1, port.Receive(buffer, 2)));
    }

    [Fact]
    public void ConnectToAMissingPortFails()
    {
        var missing = new SerialComm();
        string error = "";
        Assert.False(missing.Connect($"{dir}/none", 9600, ref error));
        Assert.NotEqual("", error);
    }

    [Fact]
    public void LoggerMaskKeepsWarnAndErrorOnly()
    {
        // Console output is redirected into a StringWriter, so the logged lines can be checked.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // With mask 0x0C, Warn and Error must appear and Debug and Info must not, as the
            // asserts below check.
            Logger.Instance.SetLogLevel(0x0C);
            Logger.Instance.Debug("d-mark");
            Logger.Instance.Info("i-mark");
            Logger.Instance.Warn("w-mark");
            Logger.Instance.Error("e-mark");
        }
        finally
        {
            // The finally block sets the shared singleton back to 0x0f and restores the console
            // even if a call throws.
            Logger.Instance.SetLogLevel(0x0f);
            Console.SetOut(console);
        }
        string text = output.ToString();
        Assert.Contains("[Warn] w-mark", text);
        Assert.Contains("[Error] e-mark", text);
        Assert.DoesNotContain("d-mark", text);
        Assert.DoesNotContain("i-mark", text);
    }
}
