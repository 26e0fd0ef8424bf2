using System;
using System.Runtime.InteropServices;
using System.Management;
using Resources;
namespace App.Maintenance
{
    internal class SystemHelper
    {
        private const uint SystemRequired = 1u;
        private const uint DisplayRequired = 2u;
        private const uint Continuous = 2147483648u;

        private static string cachedMachineId;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        internal static void SetKeepAwake(bool keepAwake)
        {
            if (keepAwake && OperatingSystem.IsWindows())
            {
                SetThreadExecutionState(3u);
            }
        }

        internal static string GetHardwareSerial()
        {
            string serial = StringTable.GetString12();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.GetString73());
            foreach (ManagementObject item in searcher.Get())
            {
                try
                {
                    if (item.GetPropertyValue(StringTable.GetString74()) != null)
                    {
                        serial = item[StringTable.GetString74()].ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
            return serial;
        }

        public static string MachineId
        {
            get
            {
                if (cachedMachineId == null)
                {
                    cachedMachineId = QueryMachineId();
                }
                return cachedMachineId;
            }
            set
            {
                cachedMachineId = value;
            }
        }

        public static string QueryMachineId()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.GetString75());
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    return ((ManagementObject)item)[StringTable.GetString76()].ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringTable.GetString77() + ex.Message);
            }
            return StringTable.GetString12();
        }
    }

}
