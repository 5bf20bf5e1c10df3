/*
 * Reads ASCII text from a serial port and turns it into lines that callers poll for. Bytes arrive
 * one at a time through OnRxChar, which edits a pending partial line and queues it when a carriage
 * return arrives or it reaches 255 characters. GetCompleteLine and GetPartialLine read that shared
 * state under the same lock. Activate opens the port and starts a timer that reopens it whenever
 * it drops offline, until Abandon stops the timer.
 */
using JH.CommBase;
using System.Collections;
using System.Timers;

namespace Wiicorder
{
    public class PortMonitor : CommBase
    {
        public string PortName => mSettings.port;

        CommBaseSettings mSettings = new CommBaseSettings();

        Queue mLines = new Queue();
        string mPartialLine = "";

        Timer mAutoOpenTimer = null;

        public PortMonitor( int portIndex )
        {
            // For example, portIndex 3 gives "COM3:" at 115200 baud with DSR/DTR handshaking.
            mSettings.SetStandard( $"COM{portIndex}:", 115200, Handshake.DsrDtr );
            Activate();
        }

        public void Activate()
        {
            if( !Online )
            {
                // Clears buffers so text from an earlier session doesn't mix with the new one.
                mLines = new Queue();
                mPartialLine = "";
                Open();
                mAutoOpenTimer?.Dispose();
                // Fires every 100 ms, ten times a second.
                mAutoOpenTimer = new Timer( 1000.0 / 10.0 );
                mAutoOpenTimer.AutoReset = true;
                mAutoOpenTimer.Elapsed += mAutoOpenTimer_Elapsed;
                mAutoOpenTimer.Start();
            }
        }

        public void Abandon()
        {
            mAutoOpenTimer.Stop();
            Close();
        }

        /// <summary>
        /// Returns null when no complete line is queued.
        /// </summary>
        public string GetCompleteLine()
        {
            string line = null;

            lock( this )
            {
                if( mLines.Count > 0 )
                {
                    line = (string)mLines.Dequeue();
                }
            }

            return line;
        }

        public string GetPartialLine()
        {
            string line = null;

            lock( this )
            {
                line = mPartialLine;
            }

            return line;
        }

        protected override CommBaseSettings CommSettings()
        {
            return mSettings;
        }

        protected override void OnRxChar( byte b )
        {
            lock( this )
            {
                // Bytes above 127 are dropped without any effect.
                if( b > 127 ) return;

                if( b < 32 || b == 127 )
                {
                    switch( b )
                    {
                        // Backspace and DEL erase one character and do nothing on an empty line.
                        case 0x08:
                        case 0x7f:
                            if( mPartialLine.Length > 0 )
                            {
                                mPartialLine = mPartialLine.Remove( mPartialLine.Length - 1, 1 );
                            }
                            return;

                        // Only CR ends a line; LF falls to the default case and is ignored, so
                        // CRLF yields one line.
                        case 0x0d:
                            mLines.Enqueue( mPartialLine );
                            mPartialLine = "";
                            return;

                        // A tab always adds at least one space, then pads to a multiple of 8:
                        // length 3 becomes 8, and length 8 becomes 16.
                        case 0x09:
                            mPartialLine += " ";
                            while( ( mPartialLine.Length & 0x7 ) != 0 ) mPartialLine += " ";
                            break;

                        default:
                            return;
                    }
                }
                else
                {
                    mPartialLine += (char)b;
                }

                // Tab padding can push the length past 255, so a forced break may hold slightly
                // more than 255 characters.
                if( mPartialLine.Length >= 255 )
                {
                    mLines.Enqueue( mPartialLine );
                    mPartialLine = "";
                }
            }
        }

        void mAutoOpenTimer_Elapsed( object sender, ElapsedEventArgs e )
        {
            // Checking Enabled stops a tick that is already queued from reopening the port after
            // Abandon.
            if( ( mAutoOpenTimer != null ) && mAutoOpenTimer.Enabled && !Online )
            {
                Open();
            }
        }
    }
}
