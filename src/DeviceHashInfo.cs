/*
 * Plain data record for a device hash reply: its type, code and message.
 */
using System;

namespace QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX
{
    internal class DeviceHashInfo
    {
        internal int Type { get; set; }

        internal int Code { get; set; }

        internal string Message { get; set; }
    }
}
