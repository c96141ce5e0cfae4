/*
 * STAND-IN for the Windows HID, SetupAPI and kernel32 imports of HidType, compiled instead of
 * src/HidType.Win32.cs when the build is not on Windows. The "HID devices" are the stand-in
 * chargers (stubs/charger.py): each announces itself with a file in the folder named by the
 * environment variable UC4_CHARGER_DIR (default: uc4-chargers under the temp folder), holding
 * key=value lines: path (its pseudo-terminal), vid, pid, serial, input and output (report lengths).
 * CreateFile opens that path with a FileStream and hands on its handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace UC4Tool
{
    public partial class HidType
    {
        static readonly object standInLock = new object();
        static readonly Dictionary<IntPtr, List<Dictionary<string, string>>> deviceInfoSets = new Dictionary<IntPtr, List<Dictionary<string, string>>>();
        static readonly Dictionary<IntPtr, KeyValuePair<FileStream, Dictionary<string, string>>> openDevices = new Dictionary<IntPtr, KeyValuePair<FileStream, Dictionary<string, string>>>();
        static int nextDeviceInfoSet = 1;

        static string ChargerFolder()
        {
            string folder = Environment.GetEnvironmentVariable("UC4_CHARGER_DIR");
            return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "uc4-chargers") : folder;
        }

        static List<Dictionary<string, string>> ReadAnnouncements()
        {
            List<Dictionary<string, string>> chargers = new List<Dictionary<string, string>>();
            if (!Directory.Exists(ChargerFolder()))
                return chargers;
            string[] files = Directory.GetFiles(ChargerFolder(), "*.charger");
            Array.Sort(files);
            foreach (string file in files)
            {
                Dictionary<string, string> charger = new Dictionary<string, string>();
                try
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int equals = line.IndexOf('=');
                        if (equals > 0)
                            charger[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
                catch (IOException)
                {
                    continue; // the charger went away while it was being read
                }
                if (charger.ContainsKey("path"))
                    chargers.Add(charger);
            }
            return chargers;
        }

        static Dictionary<string, string> OpenCharger(IntPtr handle)
        {
            lock (standInLock)
            {
                return openDevices.ContainsKey(handle) ? openDevices[handle].Value : null;
            }
        }

        static ushort Number(Dictionary<string, string> charger, string key)
        {
            string text = charger[key];
            return text.StartsWith("0x") ? Convert.ToUInt16(text.Substring(2), 16) : ushort.Parse(text);
        }

        public static void HidD_GetHidGuid(ref Guid hidGuid)
        {
            hidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        }

        public static bool HidD_GetAttributes(IntPtr hidDeviceObject, out HIDD_ATTRIBUTES attributes)
        {
            attributes = new HIDD_ATTRIBUTES();
            Dictionary<string, string> charger = OpenCharger(hidDeviceObject);
            if (charger == null)
                return false;
            attributes.Size = Marshal.SizeOf(attributes);
            attributes.VendorID = Number(charger, "vid");
            attributes.ProductID = Number(charger, "pid");
            return true;
        }

        public static bool HidD_GetSerialNumberString(IntPtr hidDeviceObject, IntPtr buffer, int bufferLength)
        {
            Dictionary<string, string> charger = OpenCharger(hidDeviceObject);
            if (charger == null)
                return false;
            Encoding encoding = Marshal.SystemDefaultCharSize == 2 ? Encoding.Unicode : Encoding.UTF8;
            byte[] text = encoding.GetBytes(charger["serial"] + "\0");
            Marshal.Copy(text, 0, buffer, Math.Min(text.Length, bufferLength));
            return true;
        }

        public static bool HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr preparsedData)
        {
            preparsedData = hidDeviceObject;
            return OpenCharger(hidDeviceObject) != null;
        }

        public static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
        {
            preparsedData = IntPtr.Zero;
            return true;
        }

        public static int HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities)
        {
            capabilities = new HIDP_CAPS();
            Dictionary<string, string> charger = OpenCharger(preparsedData);
            if (charger == null)
                return 0;
            capabilities.InputReportByteLength = Number(charger, "input");
            capabilities.OutputReportByteLength = Number(charger, "output");
            return 0x110000; // HIDP_STATUS_SUCCESS
        }

        static IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags)
        {
            lock (standInLock)
            {
                IntPtr deviceInfoSet = new IntPtr(nextDeviceInfoSet++);
                deviceInfoSets[deviceInfoSet] = ReadAnnouncements();
                return deviceInfoSet;
            }
        }

        static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
        {
            lock (standInLock)
            {
                deviceInterfaceData.Reserved = new IntPtr(memberIndex);
                return deviceInfoSets.ContainsKey(deviceInfoSet) && memberIndex < deviceInfoSets[deviceInfoSet].Count;
            }
        }

        static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, out int requiredSize, IntPtr deviceInfoData)
        {
            requiredSize = deviceInterfaceDetailDataSize;
            lock (standInLock)
            {
                int index = deviceInterfaceData.Reserved.ToInt32();
                deviceInterfaceDetailData.DevicePath = deviceInfoSets[deviceInfoSet][index]["path"];
                return true;
            }
        }

        static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            lock (standInLock)
            {
                return deviceInfoSets.Remove(deviceInfoSet);
            }
        }

        static IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            Dictionary<string, string> charger = null;
            foreach (Dictionary<string, string> announced in ReadAnnouncements())
                if (announced["path"] == fileName)
                    charger = announced;
            if (charger == null)
                return new IntPtr(-1);
            try
            {
                FileStream device = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, true);
                IntPtr handle = device.SafeFileHandle.DangerousGetHandle();
                lock (standInLock)
                {
                    openDevices[handle] = new KeyValuePair<FileStream, Dictionary<string, string>>(device, charger);
                }
                return handle;
            }
            catch (Exception)
            {
                return new IntPtr(-1);
            }
        }

        static bool CloseHandle(IntPtr handle)
        {
            FileStream device;
            lock (standInLock)
            {
                if (!openDevices.ContainsKey(handle))
                    return false;
                device = openDevices[handle].Key;
                openDevices.Remove(handle);
            }
            device.Dispose();
            return true;
        }
    }
}
