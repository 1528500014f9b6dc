/*
 * Reads machine hardware identifiers through WMI: the volume serial number of a logical drive, and
 * whether a given MAC address belongs to any network adapter.
 */
using System;
using System.Management;

namespace Bralavia.Architecture.DataAccess.WGDB
{
  public class GetInfo
  {
    public string GetVolumeSerial(string strDriveLetter)
    {
      if (string.IsNullOrEmpty(strDriveLetter))
      {
        // An empty letter defaults to C; the letter "D" produces the WMI path
        // win32_logicaldisk.deviceid="D:".
        strDriveLetter = "C";
      }
      ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + strDriveLetter + ":\"");
      disk.Get();
      return disk["VolumeSerialNumber"].ToString();
    }

    public bool IsMacAddressPresent(string macToCheck)
    {
      ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
      ManagementObjectCollection moc = mc.GetInstances();
      foreach (ManagementObject mo in moc)
      {
        try
        {
          // Adapters without a MAC make ToString throw and are skipped by the catch. Colons are
          // turned into dashes, so macToCheck must use dashes and the same letter case.
          if (mo["MacAddress"].ToString().Replace(":", "-") == macToCheck)
          {
            return true;
          }
        }
        catch { }
      }
      return false;
    }
  }
}
