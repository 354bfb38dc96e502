/*
 * Talks to a backend over NetMQ request sockets and applies what it returns to the local machine.
 * Each of three entry points sends the MAC address of the first IP-enabled adapter and waits up to
 * the configured timeout for one string reply. Any reply other than 'None' goes to a handler. The
 * handlers apply an IPv4 address, mask, gateway and DNS list through WMI, set the computer name
 * through the Win32 API, or write an rclone WebDAV section into each local user's profile folder.
 * Settings come from the config keys ServiceAddress, TimeOut and a port key per job.
 */
using NetMQ;
using NetMQ.Sockets;
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Management;
using System.ServiceProcess;
using log4net;

[assembly: log4net.Config.XmlConfigurator]

namespace torsavia
{
    /// <summary>
    /// 向主机服务器创建一个请求套接字为其发送Mac.
    /// 请求主机名和IP信息,并通过WMI API和win32 Api施行它们.
    /// </summary>
    internal class change_proxy
    {
        /// <summary>
        /// 启动变更客户机的主机名;发送Mac并请求主机名.
        /// </summary>
        /// <param name="ob">传递的文本消息，应当为空.</param>
        public static void change_host_name(object ob)
        {
            // Settings are read on each call, so a job sees the config file as it stands when its
            // thread runs. GetValue throws if a key is missing or cannot be converted to the
            // requested type.
            System.Configuration.AppSettingsReader appSettingsReader = new System.Configuration.AppSettingsReader();
            // The leading '>' makes NetMQ connect rather than bind, so the backend must listen on
            // ServiceAddress:NamedPort. The using block closes the socket on every exit path,
            // including the early return.
            using (RequestSocket client = new RequestSocket(">tcp://" + appSettingsReader.GetValue("ServiceAddress", typeof(string)) + ":" + appSettingsReader.GetValue("NamedPort", typeof(string))))
            {
                // TimeOut is in seconds and applies separately to the send and the receive. A
                // value of 5 lets the whole exchange take about 10 seconds.
                double timeOut = (double)appSettingsReader.GetValue("TimeOut", typeof(double));
                string name = null;
                string mac = HostMacAddress();
                // With no IP-enabled adapter there is no MAC to identify the machine, so nothing
                // is sent.
                if (mac == null)
                {
                    return;
                }
                // A request socket must alternate send and receive, so exactly one MAC frame is
                // followed by exactly one receive.
                client.TrySendFrame(TimeSpan.FromSeconds(timeOut), mac);
                bool isRight = client.TryReceiveFrameString(TimeSpan.FromSeconds(timeOut), out name);
                // A timeout leaves isRight false and skips the handler. A reply of exactly 'None',
                // compared case-sensitively, also means no change.
                if (isRight && !name.Equals("None"))
                {
                    new HostnameHandler(name).execute();
                }
            }
        }

        /// <summary>
        /// 启动变更客户机的 IP.
        /// </summary>
        /// <param name="ob">传递的文本消息，应当为空.</param>
        public static void change_host_ip(object ob)
        {
            System.Configuration.AppSettingsReader appSettingsReader = new System.Configuration.AppSettingsReader();
            // Uses the same exchange against IpPort. The reply must follow the
            // 'address/mask/gateway;dns1/dns2' layout that IpHandler parses.
            using (RequestSocket client = new RequestSocket(">tcp://" + appSettingsReader.GetValue("ServiceAddress", typeof(string)) + ":" + appSettingsReader.GetValue("IpPort", typeof(string))))
            {
                double timeOut = (double)appSettingsReader.GetValue("TimeOut", typeof(double));
                string ip = null;
                string mac = HostMacAddress();
                if (mac == null)
                {
                    return;
                }
                client.TrySendFrame(TimeSpan.FromSeconds(timeOut), mac);
                bool isRight = client.TryReceiveFrameString(TimeSpan.FromSeconds(timeOut), out ip);
                if (isRight && !ip.Equals("None"))
                {
                    new IpHandler(ip).execute();
                }
            }
        }

        /// <summary>
        /// 配置并且挂在网盘.
        /// </summary>
        /// <param name="ob">传递的文本消息，应当为空.</param>
        public static void setting_netdisk_config(object ob)
        {
            System.Configuration.AppSettingsReader appSettingsReader = new System.Configuration.AppSettingsReader();
            // Uses the same exchange against NetDiskDistPort. The reply is expected as
            // 'url;user;pass' for netdisk__account_handler.
            using (RequestSocket client = new RequestSocket(">tcp://" + appSettingsReader.GetValue("ServiceAddress", typeof(string)) + ":" + appSettingsReader.GetValue("NetDiskDistPort", typeof(string))))
            {
                double timeOut = (double)appSettingsReader.GetValue("TimeOut", typeof(double));

                string message = null;
                string mac = HostMacAddress();
                if (mac == null)
                {
                    return;
                }
                client.TrySendFrame(TimeSpan.FromSeconds(timeOut), mac);
                bool isRight = client.TryReceiveFrameString(TimeSpan.FromSeconds(timeOut), out message);
                if (isRight && !message.Equals("None"))
                {
                    new netdisk__account_handler(message).execute();
                }
            }
        }

        /// <summary>
        /// 检索主机物理地址.
        /// </summary>
        /// <returns>主机物理地址;没有启用IP的网卡时为 null.</returns>
        private static string HostMacAddress()
        {
            // Takes the first IP-enabled adapter in WMI's enumeration order. On a machine with
            // several such adapters, which MAC is sent depends on that order.
            ManagementObject adapterProperties = null;
            ManagementClass adapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject adapter in adapterConfig.GetInstances())
            {
                if ((bool)adapter["IPEnabled"])
                {
                    adapterProperties = adapter;
                    break;
                }
            }

            // The null-conditional yields null when no adapter matched, which the three callers
            // check before sending.
            return adapterProperties?["MACAddress"].ToString();
        }
    }

    /// <summary>
    /// 更换计算机IP地址的处理类.
    /// </summary>
    internal class IpHandler
    {
        /// <summary>
        /// IP设置上下文.
        /// 由 "静态IP/子网/默认网关/DNS'构成.
        /// </summary>
        private string ipContext;

        /// <summary>
        /// 执行更换IP设置.
        /// </summary>
        public void execute()
        {
            // For 'a/m/g;d1/d2', itemArray is ['a/m/g','d1/d2'] and entryArray is ['a','m','g']. A
            // context without ';' or with fewer than three '/' parts throws when those indexes are
            // read below.
            string[] itemArray = this.ipContext.Split(';');
            string[] entryArray = itemArray[0].Split('/');
            // The WMI configurations are queried anew for each IPv4 address found on an Ethernet
            // interface. So with two such addresses, the full WMI list is walked twice.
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
                                // Only IPAddress[0] is compared, so a configuration whose first
                                // entry is a different address is not matched even if it holds
                                // this one further down.
                                if (adapter_IPEnabled && adapter_IPAddress[0] == item.Address.ToString())
                                {
                                    ManagementBaseObject property = adapterConf.GetMethodParameters("EnableStatic");
                                    property["IPAddress"] = new string[] { entryArray[0] };
                                    property["SubnetMask"] = new string[] { entryArray[1] };
                                    // Order matters. EnableStatic sets the address and mask and
                                    // takes the adapter off DHCP, and the gateway and DNS servers
                                    // are then set on that static configuration.
                                    adapterConf.InvokeMethod("EnableStatic", property, null);

                                    property = adapterConf.GetMethodParameters("SetGateways");
                                    property["DefaultIPGateway"] = new string[] { entryArray[2] };
                                    adapterConf.InvokeMethod("SetGateways", property, null);

                                    property = adapterConf.GetMethodParameters("SetDNSServerSearchOrder");
                                    property["DNSServerSearchOrder"] = itemArray[1].Split('/');
                                    adapterConf.InvokeMethod("SetDNSServerSearchOrder", property, null);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 初始化变更设置IP上下文
        /// </summary>
        /// <param name="ip">IP设置上下文.</param>
        public IpHandler(string ip)
        {
            this.ipContext = ip;
        }
    }

    /// <summary>
    /// 更换计算机名称的处理类.
    /// </summary>
    internal class HostnameHandler
    {
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        /// <summary>
        /// These rights are combined for OpenProcessToken: the first allows privileges to be
        /// changed and the second allows them to be read.
        /// </summary>
        private const int TOKEN_ADJUST_PRIVILEGES = (0x00000020);
        private const int TOKEN_QUERY = (0x00000008);
        private const int SE_PRIVILEGE_ENABLED = (0x00000002);
        /// <summary>
        /// 计算机名称.
        /// </summary>
        private string hostname_;

        /// <summary>
        /// 使计算机重启.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool ExitWindowsEx(int flags, int reason);

        /// <summary>
        /// 获取当前进程.
        /// </summary>
        /// <returns>当前进程的伪句柄.</returns>
        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// 获取进程令牌.
        /// </summary>
        /// <param name="h">进程.</param>
        /// <param name="acc">访问类型.</param>
        /// <param name="phtok">输出得到的令牌句柄.</param>
        /// <returns>如果函数执行成功,则为非零，否则判false.</returns>
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        /// <summary>
        /// 获取特权值.
        /// </summary>
        /// <param name="host">指向以 NULL 结尾的字符串的指针，该字符串指定要对其查找特权名称的系统的名称。 如果为 NULL，则将在本地系统上查找名称.</param>
        /// <param name="name">特权名称.</param>
        /// <param name="pluid">输出唯一标识符.</param>
        /// <returns>如果函数成功，则返回值为非零值.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        /// <summary>
        /// 启用或禁用令牌中的特权.
        /// </summary>
        /// <param name="htok">进程令牌.</param>
        /// <param name="newst">新的特权结构.</param>
        /// <param name="len">长度级别.</param>
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev,IntPtr relen);

        /// <summary>
        /// 设置本地节点名称.
        /// </summary>
        /// <param name="nameType">指定要设置的名称类型.</param>
        /// <param name="ipComputerName">指向以 null 结尾的字符串的指针，该字符串包含新名称.</param>
        /// <returns>如果函数成功，则返回值为非零值.</returns>
        [DllImport("kernel32.dll", EntryPoint = "SetComputerNameEx")]
        private static extern int SetComputerName(int nameType, string ipComputerName);

        /// <summary>
        /// 令牌特权结构.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            /// <summary>
            /// Pack = 1 puts Luid at offset 4 right after Count and Attr at offset 12, 16 bytes in
            /// all. That matches a privilege list holding a single LUID and its attributes.
            /// </summary>
            public int Count;
            public long Luid;
            public int Attr;
        }

        /// <summary>
        /// 重启计算机的权限.
        /// </summary>
        static void RestartMachine()
        {
            // The steps must run in order: open the token with adjust and query rights, look up
            // the shutdown privilege's LUID into tp, enable it, then request the exit. A failure
            // at any step throws before ExitWindowsEx is reached.
            TokPriv1Luid tp;
            tp.Count = 1;
            tp.Luid = 0L;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            IntPtr currentProcess = GetCurrentProcess();
            IntPtr Hptoken = IntPtr.Zero;
            if (!OpenProcessToken(currentProcess, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref Hptoken))
            {
                throw new Exception("Open Process Token fail");
            }
            if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid))
            {
                throw new Exception("Lookup Privilege Value fail");
            }
            // Passing a zero length and null pointers means the previous privilege state is not
            // returned or kept.
            if (!AdjustTokenPrivileges(Hptoken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                throw new Exception("Adjust Token Privileges fail");
            }
            ExitWindowsEx(6, 0);
        }

        /// <summary>
        /// 设置计算机主机名.
        /// </summary>
        /// <param name="hostname">指向以 null 结尾的字符串的指针，该字符串包含新名称.</param>
        private static void SetHostname(string hostname)
        {
            SetComputerName(5, hostname);
        }

        /// <summary>
        /// 初始化变更计算机名称的类.
        /// </summary>
        /// <param name="hostname">计算机名称.</param>
        public HostnameHandler(string hostname)
        {
            this.hostname_ = hostname;
        }

        /// <summary>
        /// 更换计算机名称.
        /// </summary>
        public void execute()
        {
            // execute only passes the stored name to SetHostname and makes no restart request
            // itself.
            SetHostname(hostname_);
        }
    }
}

namespace torsavia
{
    internal class netdisk__account_handler
    {
        /// <summary>
        /// A single logger is shared for this type and configured from the app config through the
        /// assembly-level XmlConfigurator attribute.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(netdisk__account_handler));
        private String message;

        public void execute()
        {
            // Only the empty string is rejected here. A reply with fewer than three ';' parts
            // reaches the indexing below and throws when source[1] or source[2] is read.
            if (message == string.Empty)
            {
                log.Error("execute message is empty.");
                return;
            }
            string[] source = message.Split(';');
            // A CR or LF in the url, user or pass would start a new line in rclone.conf. So any of
            // the first three fields containing one stops the write for every user.
            if (source.Take(3).Any(value => value.IndexOfAny(new[] { '\r', '\n' }) >= 0))
            {
                log.Error("execute message contains a line break.");
                return;
            }
            // Only local accounts are listed. The config is written for each one whose folder
            // exists under Users by account name.
            ManagementScope scope = new ManagementScope("\\\\.\\Root\\CIMv2");
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_UserAccount Where LocalAccount=True");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject managementObject in searcher.Get())
            {
                string dir = "C:\\\\Users\\\\" + managementObject["Name"];
                if (Directory.Exists(dir))
                {
                    // CreateDirectory makes the .config and rclone folders as needed and does
                    // nothing if they already exist.
                    string confPath = dir + "\\.config\\rclone\\";
                    Directory.CreateDirectory(confPath);
                    // FileMode.Create overwrites any existing rclone.conf, so other remotes
                    // already in it are replaced by this single NetDisk section.
                    StreamWriter sw = new StreamWriter(new FileStream(confPath + "rclone.conf", FileMode.Create));
                    sw.WriteLine("[NetDisk]");
                    sw.WriteLine("type = webdav");
                    // Fields map by position: source[0] is the url, source[1] the user and
                    // source[2] the pass, written as received.
                    sw.WriteLine($"url = {source[0]}");
                    sw.WriteLine("vendor = nextcloud");
                    sw.WriteLine($"user = {source[1]}");
                    sw.WriteLine($"pass = {source[2]}");
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// 初始化变更设置netdisk.
        /// </summary>
        /// <param name="message">设置上下文.</param>
        public netdisk__account_handler(string message)
        {
            this.message = message;
        }
    }
}
