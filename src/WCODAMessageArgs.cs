using System;

namespace AldaVio.ODA
{
    /// <summary>
    /// ODA消息
    /// </summary>
    public class WCODAMessageArgs : EventArgs
    {
        /// <summary>
        /// Message stays null until a caller sets it after construction.
        /// </summary>
        public WCODAMessageArgs()
        {
             
        }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }
    }
}
