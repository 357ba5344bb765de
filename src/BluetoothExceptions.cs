using System;

namespace DataTrac
{
    /// <summary>
    /// The device-setup API failed while listing serial ports; Error is its last-error code.
    /// </summary>
    public class BluetoothDIException : Exception
    {
        public BluetoothDIException(int error)
            : base(string.Format("Device setup error {0}", error))
        {
        }
    }

    /// <summary>
    /// No serial port carries the Bluetooth adapter's name.
    /// </summary>
    public class BluetoothAdapterMissingException : Exception
    {
    }
}
