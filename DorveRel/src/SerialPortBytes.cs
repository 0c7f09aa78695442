using System;

namespace DorveRel
{
    public partial class SerialPort
    {
        #region Fields
        /// <summary>
        /// How long GetByte waits: long enough for the target to answer one command.
        /// </summary>
        private const int ReplyTimeoutMs = 100;
        #endregion

        #region Methods
        public bool SendByte(byte p_byte)
        {
            byte[] writeBuffer = new byte[] { p_byte };
            return locSer.serSendData(writeBuffer, 1) == 1;
        }

        /// <summary>
        /// Returns the next byte and clears timedOut, or sets timedOut and returns 0 when none
        /// comes within ReplyTimeoutMs.
        /// </summary>
        public byte GetByte()
        {
            byte[] readBuffer = new byte[1];
            startTime = DateTime.Now;
            duration = TimeSpan.Zero;
            while (duration.TotalMilliseconds < ReplyTimeoutMs)
            {
                if (locSer.serReadData(readBuffer, 1) == 1)
                {
                    timedOut = false;
                    return readBuffer[0];
                }
                duration = DateTime.Now - startTime;
            }
            timedOut = true;
            return 0;
        }
        #endregion
    }
}
