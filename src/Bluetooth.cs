/*
 * Finds the serial COM port of a Bluetooth Low Energy adapter. It asks the Windows SetupAPI for
 * the present devices of one setup class, reads each device's friendly name and matches it against
 * PATTERN. GetPort opens the device list and enumerates it by increasing index until SetupAPI
 * reports no more items. The list is destroyed in a finally block, whether a port is returned or
 * an exception is thrown. Failing to open the list raises BluetoothDIException with the Win32
 * error, and finding no matching device raises BluetoothAdapterMissingException.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace DataTrac
{
    public static class Bluetooth
    {
        // https://msdn.microsoft.com/en-us/library/windows/hardware/ff551069(v=vs.85).aspx
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            /// DWORD->unsigned int
            public int cbSize;

            /// GUID->_GUID
            public System.Guid ClassGuid;

            /// DWORD->unsigned int
            public int DevInst;

            /// ULONG_PTR->unsigned int
            public System.UIntPtr Reserved;
        }


        #region BluetoothDI import
        /// <summary>
        /// Returns a handle to a device information set, or IntPtr.Zero on failure. SetLastError =
        /// true lets Marshal.GetLastWin32Error read the reason afterwards.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPStr)] String enumerator,
            IntPtr hwndParent,
            Int32 Flags
            );


        /// <summary>
        /// Frees the set returned by SetupDiGetClassDevs; each successful open must be paired with
        /// one call.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet
            );


        /// <summary>
        /// Returns nonzero when a device exists at MemberIndex and fills the struct. The caller
        /// must set the struct's cbSize before the call.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
        internal static extern Int32 SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            Int32 MemberIndex,
            ref SP_DEVINFO_DATA DeviceInterfaceData
            );

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        internal static extern Int32 GetLastError();

        /// <summary>
        /// Win32 error that SetupDiEnumDeviceInfo reports once MemberIndex passes the last device;
        /// GetPort ends its enumeration on it.
        /// </summary>
        internal static Int32 ERROR_NO_MORE_ITEMS = 259;

        // digcf flags
        internal static Int32 DIGCF_PRESENT = 2;

        // device properties
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            uint property,
            out uint propertyRegDataType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        // device properties
        internal static uint SPDRP_FRIENDLYNAME = 12;
        #endregion

        /// <summary>
        /// Returns the port name taken from the first device whose friendly name gives exactly one
        /// PATTERN match, for example "COM7" from a name ending in "(COM7)".
        /// </summary>
        public static string GetPort()
        {
            // Setup class GUID whose present devices are enumerated; devices of other classes are
            // never examined.
            Guid guid = new Guid("{ 0x4d36e978, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } }");

            IntPtr pdevinfoset = IntPtr.Zero;
            // No enumerator filter and no parent window are passed; DIGCF_PRESENT limits the list
            // to devices currently present.
            pdevinfoset = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, Bluetooth.DIGCF_PRESENT);
            if (pdevinfoset == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                // The runtime saves the call's last error at once (SetLastError), so its own
                // calls while marshalling cannot overwrite it.
                throw new BluetoothDIException(err);
            }

            try
            {
                int devIndex = 0;

                while (true)
                {
                    // A fresh struct is built each pass, with cbSize set to its marshalled size,
                    // as SetupAPI requires before it fills the struct.
                    SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                    devInfoData.cbSize = Marshal.SizeOf(devInfoData);
                    devInfoData.ClassGuid = System.Guid.Empty;
                    devInfoData.DevInst = 0;
                    devInfoData.Reserved = (UIntPtr)0;

                    // devIndex is post-incremented, so the next pass asks for the following device
                    // even when this one is skipped by a continue or the call fails with another
                    // error.
                    if (0 != Bluetooth.SetupDiEnumDeviceInfo(pdevinfoset, devIndex++, ref devInfoData))
                    {
                        // We got a device, find the COM port

                        // This call gets the value
                        byte[] friendlyName = new byte[1000];

                        UInt32 size, type;
                        // If the property cannot be read, the buffer stays zero-filled, the match
                        // count below is 0 and the device is skipped.
                        bool result = Bluetooth.SetupDiGetDeviceRegistryProperty(pdevinfoset,
                                                            ref devInfoData,
                                                            Bluetooth.SPDRP_FRIENDLYNAME,
                                                            out type,
                                                            friendlyName,
                                                            1000,
                                                            out size);

                        // The whole 1000-byte buffer is decoded as UTF-16, trailing zero
                        // characters included. The pattern is anchored at the start, so only names
                        // beginning with the expected adapter text can match.
                        MatchCollection m = Regex.Matches(Encoding.Unicode.GetString(friendlyName), PATTERN);
                        // Zero matches or more than one mean this device is not taken, and the
                        // loop moves to the next index; group 1 then holds the port captured
                        // inside the parentheses.
                        if (m.Count != 1)
                            continue;
                        if (m[0].Groups.Count != 2)
                            continue;

                        string port = m[0].Groups[1].Value;
                        Console.WriteLine("Found BLE Adapter on {0}", port);

                        return port;
                    }
                    else if (Marshal.GetLastWin32Error() == Bluetooth.ERROR_NO_MORE_ITEMS)
                        break;
                }
                // Reached only after the enumeration ran out of devices without a match; the
                // finally block still frees the list.
                throw new BluetoothAdapterMissingException();
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(pdevinfoset);
            }
        }

        /// <summary>
        /// Matches a friendly name that starts with a fixed adapter name and contains a
        /// parenthesized port such as "(COM12)", capturing the port name. The doubled backslashes
        /// are C# escapes for the regex \( and \d.
        /// </summary>
        private static readonly String PATTERN = "^Bluegiga Bluetooth Low Energy.*\\((COM\\d+)\\)";
    }
}
