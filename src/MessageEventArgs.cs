/*
 * Event argument types that carry a text message, and for progress reports also a maximum and a
 * current value.
 */
using System;

namespace AldaVio.ODA
{
    public class MessageEventArgs: EventArgs
    {
        public MessageEventArgs()
        {

        }
        public string Message { get; set; }
    }

    public class ProgressMessageEventArgs : EventArgs
    {
        public ProgressMessageEventArgs()
        {

        }
        /// <summary>
        /// No range is enforced, so nothing here keeps Val between zero and Max.
        /// </summary>
        public Int32 Max { get; set; }
        public Int32 Val { get; set; }
        public String Message { get; set; }

    }

}
