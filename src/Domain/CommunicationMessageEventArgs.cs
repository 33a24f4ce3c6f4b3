/*
 * Event data for one link or instrument message: its text, serial number, code and kind.
 */
using System;

namespace Brimerel.MIP.Platform.Domain
{
    public class CommunicationMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string SerialNumber { get; set; }
        public int Code { get; set; }
        public CommunicationMessageType Type { get; set; }
    }
}
