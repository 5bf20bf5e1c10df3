/*
 * Tests PortMonitor against socat pseudo-terminal pairs whose links sit in a temporary folder,
 * which COMMBASE_PORT_DIR points the port stub at. Each test writes bytes to the peer end and
 * polls the monitor until its lines or online state match. Every pair started is recorded and
 * killed on Dispose.
 */
using System.Diagnostics;
using System.Text;
using Wiicorder;
using Xunit;

public class PortMonitorTests : IDisposable
{
    /// <summary>
    /// The folder is shared by all tests, so each test uses its own port number to keep link names
    /// apart.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    List<Process> mPairs = new List<Process>();

    public void Dispose() => mPairs.ForEach( End );

    // COMn is the port that PortMonitor opens, peerN the device's end.
    void Pair( int n )
    {
        Environment.SetEnvironmentVariable( "COMMBASE_PORT_DIR", Folder );
        mPairs.Add( Process.Start( "socat", $"pty,raw,echo=0,link={Folder}/COM{n} pty,raw,echo=0,link={Folder}/peer{n}" ) );
        // socat creates its links after it starts, so this waits up to 10 s for the peer link.
        Until( () => File.Exists( $"{Folder}/peer{n}" ) );
    }

    static void End( Process pair )
    {
        Process.Start( "kill", $"{pair.Id}" ).WaitForExit();
        pair.WaitForExit();
    }

    /// <summary>
    /// Latin1 maps each char to one byte, so "\x80" is sent as byte 0x80.
    /// </summary>
    static void Send( int n, string text ) => File.WriteAllText( $"{Folder}/peer{n}", text, Encoding.Latin1 );

    /// <summary>
    /// SpinUntil gives up after 10000 ms, and the assertion then fails.
    /// </summary>
    static void Until( Func<bool> done ) => Assert.True( SpinWait.SpinUntil( done, 10000 ) );

    [Fact]
    public void OpensWhenTheDeviceComesAndComesBack()
    {
        PortMonitor monitor = new PortMonitor( 11 );
        Assert.Equal( "COM11:", monitor.PortName );

        // The pair is made after the monitor, twice, so the second round proves the port reopens
        // after the device went. mPairs[i] is the pair made in round i.
        for( int i = 0; i < 2; i++ )
        {
            Pair( 11 );
            Until( () => monitor.Online );
            Send( 11, $"hi{i}\r" );
            Until( () => monitor.GetCompleteLine() == $"hi{i}" );
            End( mPairs[i] );
            Until( () => !monitor.Online );
        }
    }

    [Fact]
    public void TurnsBytesIntoLines()
    {
        Pair( 12 );
        PortMonitor monitor = new PortMonitor( 12 );
        // The pair exists before construction, so the monitor is online at once without waiting.
        Assert.True( monitor.Online );
        Send( 12, "ab\tc\bd\r\nx\x80y\x01z\x7f\r\b1234567\t12345678\t|\r" + new string( 'a', 255 ) + new string( 'b', 254 ) + "\ttail" );
        // "tail" is the last text sent, so once it is the partial line, all earlier lines have
        // arrived.
        Until( () => monitor.GetPartialLine() == "tail" );
        // The tab after "ab" pads to column 8 with six spaces, and the backspace erases "c".
        Assert.Equal( "ab      d", monitor.GetCompleteLine() );
        // 0x80 and 0x01 are dropped, 0x7f erases "z", and the "\n" after the earlier "\r" adds
        // nothing.
        Assert.Equal( "xy", monitor.GetCompleteLine() );

        // Tab stops, a backspace on an empty line, the flush at 255 and a tab at 254.
        Assert.Equal( "1234567 12345678        |", monitor.GetCompleteLine() );
        Assert.Equal( new string( 'a', 255 ), monitor.GetCompleteLine() );
        // 254 b's plus a tab reach the stop at 256, giving two spaces.
        Assert.Equal( new string( 'b', 254 ) + "  ", monitor.GetCompleteLine() );
        // "tail" has no line end, so it stays partial.
        Assert.Null( monitor.GetCompleteLine() );
    }

    [Fact]
    public void AbandonsAndActivatesAfresh()
    {
        PortMonitor monitor = new PortMonitor( 13 );
        Pair( 13 );
        Until( () => monitor.Online );
        Send( 13, "old\rpart" );
        Until( () => monitor.GetPartialLine() == "part" );
        monitor.Abandon();
        monitor.Activate();
        Assert.Equal( "", monitor.GetPartialLine() );
        Assert.Null( monitor.GetCompleteLine() );
        Send( 13, "new\r" );
        Until( () => monitor.GetCompleteLine() == "new" );
        monitor.Abandon();
        End( mPairs[0] );
        Pair( 13 );
        // After Abandon a returning device is not reopened, even with 500 ms to do so.
        Thread.Sleep( 500 );
        Assert.False( monitor.Online );
    }
}
