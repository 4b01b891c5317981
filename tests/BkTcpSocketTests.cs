/*
 * Tests BkTcpSocket against a loopback TcpListener whose accepted Socket plays the instrument.
 * Each test gets a new listener, client and peer: the constructor starts the listener, connects
 * the client and then accepts, and Dispose closes all three. The tests check that a command goes
 * out with a single newline appended, that each reply comes back without its line terminator, that
 * any bytes after a terminator are kept for the next call, and that failures are reported through
 * the error string.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BkSocket;
using Xunit;

public class BkTcpSocketTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly BkTcpSocket socket = new BkTcpSocket();
    private readonly Socket peer;

    public BkTcpSocketTests()
    {
        listener.Start();
        Assert.True(socket.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2000));
        // The listener queues the connection made above, so AcceptSocket returns it at once.
        peer = listener.AcceptSocket();
    }

    public void Dispose()
    {
        socket.Close();
        peer.Close();
        listener.Stop();
    }

    [Fact]
    public void CommandGoesOutAsOneLineAndReplyComesBackWithoutTerminator()
    {
        string error = "";
        // The 15-character command plus the appended '\n' gives the 16 bytes counted here.
        Assert.Equal(16, socket.SendString("READ:WLAN:LINK?", ref error));
        var buffer = new byte[64];
        int read = 0;
        // TCP may deliver the line in pieces, so reading goes on until the last byte is '\n'; the
        // read == 0 test keeps buffer[read - 1] from indexing -1.
        while (read == 0 || buffer[read - 1] != '\n')
            read += peer.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
        Assert.Equal("READ:WLAN:LINK?\n", Encoding.ASCII.GetString(buffer, 0, read));

        peer.Send(Encoding.ASCII.GetBytes("OK\u001asignal: -40 dBm\r\n"));
        // Only the trailing "\r\n" is removed; the control character inside the reply is kept.
        Assert.Equal("OK\u001asignal: -40 dBm", socket.ReceiveString(ref error, 3));
        Assert.Equal("", error);
    }

    [Fact]
    public void NoReplyGivesAnErrorThatTheNextReplyClears()
    {
        string error = "";
        Assert.Equal("", socket.ReceiveString(ref error, 1));
        Assert.NotEqual("", error);

        peer.Send(Encoding.ASCII.GetBytes("OK,VSG\n"));
        Assert.Equal("OK,VSG", socket.ReceiveString(ref error, 3));
        Assert.Equal("", error);
    }

    [Fact]
    public void TwoRepliesArrivingTogetherComeBackOnePerCall()
    {
        string error = "";
        // The trailing "OK," has no terminator yet, so it must stay buffered and be joined with
        // the bytes sent later.
        peer.Send(Encoding.ASCII.GetBytes("OK\nERR,unknown command\nOK,"));
        Assert.Equal("OK", socket.ReceiveString(ref error, 3));
        Assert.Equal("ERR,unknown command", socket.ReceiveString(ref error, 3));
        peer.Send(Encoding.ASCII.GetBytes("161.000000\n"));
        Assert.Equal("OK,161.000000", socket.ReceiveString(ref error, 3));
    }

    [Fact]
    public void ClosedPortAndClosedSocketFail()
    {
        // Opening and then stopping a listener yields a port that nothing is listening on, so the
        // connect is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var other = new BkTcpSocket();
        Assert.False(other.Connect("127.0.0.1", port, 2000));

        string error = "";
        // Sending on a socket that never connected must give zero or less and fill in the error.
        Assert.True(other.SendString("READ:WLAN:MODE?", ref error) <= 0);
        Assert.NotEqual("", error);
    }
}
