/*
 * Serves as the process entry point. With a -console argument it applies a built-in static IPv4
 * setting to matching adapters and exits. Otherwise it hands control to the Windows service
 * runtime. The console branch repeats the WMI steps of IpHandler.execute on a string in the same
 * 'address/mask/gateway;dns/dns' layout.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;

namespace torsavia
{
    internal static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。AppName:velteRia_CVMIO_Tools
        /// </summary>
        private static void Main(string[] args)
        {
            // Contains matches a whole argument exactly, so '-Console' or '/console' fall through
            // to service mode.
            if(args.Contains("-console"))
            {
                // The part before ';' holds the address, mask and gateway separated by '/'. The
                // part after it holds the DNS servers in search order.
                string text = "192.168.1.240/255.255.255.0/192.168.1.1;192.168.1.1/192.168.1.2";
                string[] itemArray = text.Split(';');
                string[] entryArray = itemArray[0].Split('/');
                // Every Ethernet interface is visited, and the WMI adapter configurations are
                // listed again for each IPv4 unicast address on it. A configuration is changed
                // only when it is IP-enabled and its first listed address equals that IPv4
                // address.
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        foreach (var item in adapter.GetIPProperties().UnicastAddresses)
                        {
                            if (item.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                var managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                                var adapterCollection = managementClass.GetInstances();
                                foreach (ManagementObject adapterConf in adapterCollection)
                                {
                                    var adapter_IPEnabled = (bool)adapterConf["IPEnabled"];
                                    var adapter_IPAddress = (string[])adapterConf["IPAddress"];
                                    if (adapter_IPEnabled && adapter_IPAddress[0] == item.Address.ToString())
                                    {
                                        // Address and mask are set first, then the gateway and DNS
                                        // through separate WMI methods. The InvokeMethod results
                                        // are not read, so each later step runs whatever an
                                        // earlier one returned.
                                        ManagementBaseObject property = adapterConf.GetMethodParameters("EnableStatic");
                                        property["IPAddress"] = new string[] { entryArray[0] };
                                        property["SubnetMask"] = new string[] { entryArray[1] };
                                        adapterConf.InvokeMethod("EnableStatic", property, null);

                                        property = adapterConf.GetMethodParameters("SetGateways");
                                        property["DefaultIPGateway"] = new string[] { entryArray[2] };
                                        adapterConf.InvokeMethod("SetGateways", property, null);

                                        property = adapterConf.GetMethodParameters("SetDNSServerSearchOrder");
                                        // Splitting on '/' keeps the DNS servers in the order they
                                        // appear in the text, which becomes the adapter's search
                                        // order.
                                        property["DNSServerSearchOrder"] = itemArray[1].Split('/');
                                        adapterConf.InvokeMethod("SetDNSServerSearchOrder", property, null);
                                    }
                                }
                            }
                        }
                    }

                }


                return;
            }
            // Without -console, Run succeeds only when the service control manager started the
            // process.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new ChangeHNIP_S() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
