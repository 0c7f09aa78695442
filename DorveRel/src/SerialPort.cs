/*
 * Wraps an MCSerial port connection and tracks whether it is open and which port number it uses.
 * Open closes any existing connection before trying a new one. SendString pushes text byte by byte
 * through SendByte, and Flush discards pending input.
 */
using System;
using System.Text;
using MCSerialLoader;

namespace DorveRel
{
    public partial class SerialPort
    {
        #region Fields
        public int portNum;
        public bool connected;
        public bool timedOut = false;
        private MCSerial locSer;
        private DateTime startTime;
        private TimeSpan duration;
        #endregion

        #region Constructors & Destructors
        public SerialPort()
        {

            locSer = new MCSerialLoader.MCSerial();
        }

        /// <summary>
        /// Closes the serial port when the object is finalized, even if Close was never called.
        /// </summary>
        ~SerialPort()
        {
            locSer.serClose();
        }
        #endregion

        #region Methods
        public bool Open(int port, int baud)
        {
            // Closes any earlier connection first, so connected reflects only this attempt.
            locSer.serClose();
            this.connected = false;

            int status = locSer.serOpen(port, baud);
            // A nonzero status from serOpen counts as success; on failure connected stays false
            // and portNum keeps its previous value.
            if (status != 0)
            {
                this.connected = true;
                this.portNum = port;
                return true;
            }

            return false;
        }
    
        public void Close()
        {
            locSer.serClose();
            connected = false;
        }
     
        public bool SendString(string p_string)
        {
            bool status;
            ASCIIEncoding encoder = new ASCIIEncoding();
            byte[] temp = encoder.GetBytes(p_string);
            for (int i = 0; i < p_string.Length; i++)
            {
                // Stops at the first byte SendByte rejects and returns false; bytes sent before it
                // are not undone.
                status = SendByte(temp[i]);
                if (!status)
                {
                    return false;
                }
            }
            return true;
        }
    
        public void Flush()
        {
            byte[] readBuffer = new byte[2];
            // Reads and discards one byte per pass until no data is waiting; only the first slot
            // of the buffer is used.
            while (locSer.serReadDataWaiting() != 0)
            {
                locSer.serReadData(readBuffer, 1);
            }
        }

        #endregion
    }

}
