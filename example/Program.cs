/*
 * Opens a PortMonitor on the port number in the first argument and prints its name. A background
 * thread prints complete lines, while the console runs partial, abandon and activate commands
 * until input ends.
 */
using System;
using System.Threading;
using Wiicorder;

PortMonitor monitor = new PortMonitor( int.Parse( args[0] ) );
Console.WriteLine( monitor.PortName );

new Thread( () =>
{
    // Each pass prints every waiting line, then sleeps 200 ms before polling again.
    for( string line; ; Thread.Sleep( 200 ) )
    {
        while( ( line = monitor.GetCompleteLine() ) != null ) Console.WriteLine( "line: " + line );
    }
} ) { IsBackground = true }.Start();

for( string command; ( command = Console.ReadLine() ) != null; )
{
    if( command == "partial" ) Console.WriteLine( "partial: " + monitor.GetPartialLine() );
    if( command == "abandon" ) monitor.Abandon();
    if( command == "activate" ) monitor.Activate();
}

monitor.Abandon();
