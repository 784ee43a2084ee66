using System;
using System.Management;
using System.Windows;

namespace SelteLor
{
    public class WmiTester
    {
        /// <summary>
        /// Returns the first IP-enabled adapter whose Caption equals adapterName exactly, or null
        /// when none does. An array that WMI leaves unset, such as DefaultIPGateway with no
        /// gateway, is null here rather than the empty default.
        /// </summary>
        public static AdapterOptions GetAdapterOptions(string adapterName)
        {
            var ao = new AdapterOptions();    
            var managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection instances = managementClass.GetInstances();
            foreach (var instance in instances)
            {
                if ((bool)instance["ipEnabled"] && (string)instance["Caption"] == adapterName)
                {
                    ao.AdapterName = adapterName;
                    ao.ServiceName = (string)instance["ServiceName"];
                    ao.MacAddress = (string)instance["MACAddress"];
                    ao.IpAddress = (string[])instance["IPAddress"];
                    ao.SubnetMask = (string[])instance["IPSubnet"];
                    ao.Gateways = (string[])instance["DefaultIPGateway"];
                    ao.DnsAddresses = (string[])instance["DNSServerSearchOrder"];
                    return ao;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies only IpAddress and SubnetMask, through EnableStatic, to the first IP-enabled
        /// adapter whose Caption matches. With no match it returns without any message.
        /// </summary>
        public static void SetAdapterOptions(AdapterOptions adapterOptions)
        {
            var managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection instances = managementClass.GetInstances();
            foreach (ManagementObject instance in instances)
            {
                if ((bool)instance["ipEnabled"] && (string)instance["Caption"] == adapterOptions.AdapterName)
                {
                    try
                    {
                        ManagementBaseObject methodParameters = instance.GetMethodParameters("EnableStatic");
                        methodParameters["IPAddress"] = adapterOptions.IpAddress;
                        methodParameters["SubnetMask"] = adapterOptions.SubnetMask;
                        ManagementBaseObject result = instance.InvokeMethod("EnableStatic", methodParameters, null);
                        // 0 and 1 (a restart is needed) mean the settings were taken.
                        if ((uint)result["ReturnValue"] > 1)
                            throw new ManagementException("EnableStatic returned " + result["ReturnValue"]);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Got error while trying to change adapter parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    MessageBox.Show("Setting new options successfully complete", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }
        }

        public static void GetRouterTable()
        {
            
        }

    }

    /// <summary>
    /// Every member starts empty rather than null. GetAdapterOptions may still set the arrays to
    /// null.
    /// </summary>
    public class AdapterOptions
    {
        public string AdapterName = "";
        public string ServiceName = "";
        public string MacAddress = "";
        public string[] IpAddress = new string[] { };
        public string[] SubnetMask = new string[] { };
        public string[] Gateways = new string[] { };
        public string[] DnsAddresses = new string[] { };
    }
}
