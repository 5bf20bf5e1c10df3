// Stand-in for JH.CommBase over System.IO.Ports. "COMn:" opens COMn in $COMMBASE_PORT_DIR, else in
// /dev. The handshake is not applied: System.IO.Ports has no DSR/DTR flow control.
using System;
using System.IO.Ports;
using System.Threading;

namespace JH.CommBase
{
    public enum Handshake
    {
        DsrDtr
    }

    public class CommBaseSettings
    {
        public string port;
        public int baudRate;

        public void SetStandard( string port, int baudRate, Handshake handshake )
        {
            this.port = port;
            this.baudRate = baudRate;
        }
    }

    public abstract class CommBase
    {
        SerialPort mPort = null;

        public bool Online => mPort?.IsOpen == true;

        public bool Open()
        {
            CommBaseSettings settings = CommSettings();
            string folder = Environment.GetEnvironmentVariable( "COMMBASE_PORT_DIR" ) ?? "/dev";
            SerialPort port = new SerialPort( folder + "/" + settings.port.TrimEnd( ':' ), settings.baudRate );
            try
            {
                port.Open();
            }
            catch( Exception )
            {
                return false;
            }
            mPort = port;
            new Thread( () => Receive( port ) ) { IsBackground = true }.Start();
            return true;
        }

        public void Close()
        {
            lock( this ) mPort?.Close();
        }

        protected abstract CommBaseSettings CommSettings();

        protected abstract void OnRxChar( byte b );

        // Closes the port when the device goes.
        void Receive( SerialPort port )
        {
            byte[] buffer = new byte[256];
            try
            {
                for( int count; ( count = port.BaseStream.Read( buffer ) ) > 0; )
                {
                    for( int i = 0; i < count; i++ ) OnRxChar( buffer[i] );
                }
            }
            catch( Exception )
            {
            }
            lock( this ) port.Close();
        }
    }
}
