// Small working replacement for the instrument software's system information readers, which
// can't be had here: each reads the bridge's MAC address from the calibration file that its
// version of the software writes, lines of "name = value" (see sample-mpx.cal, sample-mp8.cal).
using System;
using System.IO;
using Zygo.Metrology.Can.ZygoCan.Bridge;

namespace TestApps.MetroPro
{
    public static class MpxSystemInfo
    {
        /// <summary>The bridge's MAC address in the file that MPX_CAL_FILE names, or null.</summary>
        public static BridgeMacAddress ParseCalFileMacAddress()
        {
            return CalFile.ReadMacAddress("MPX_CAL_FILE");
        }
    }

    public static class Mp8SystemInfo
    {
        /// <summary>The bridge's MAC address in the file that MP8_CAL_FILE names, or null.</summary>
        public static BridgeMacAddress ParseCalFileMacAddress()
        {
            return CalFile.ReadMacAddress("MP8_CAL_FILE");
        }
    }

    internal static class CalFile
    {
        private const string MacAddressEntry = "BridgeMacAddress";

        /// <summary>Null where the setting, the file or the entry is missing.</summary>
        public static BridgeMacAddress ReadMacAddress(string setting)
        {
            string path = Environment.GetEnvironmentVariable(setting);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('=');
                if (parts.Length == 2 && parts[0].Trim() == MacAddressEntry)
                {
                    return BridgeMacAddress.Parse(parts[1].Trim());
                }
            }
            return null;
        }
    }
}
