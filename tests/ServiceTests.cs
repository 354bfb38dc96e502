/*
 * Runs the service against NetMQ reply sockets that play the three backends, then checks what it
 * did through files in a fresh temporary working directory: wmi.txt, which the WMI classes read
 * and rewrite, computername, and alice's rclone.conf. The constructor seeds wmi.txt and alice's
 * folder before each test. StartAgainst binds the sockets before the service starts and answers
 * one request on each. Dispose closes the sockets so the next test can bind the same ports again.
 * Parallel runs are off because each test changes the process-wide current directory.
 */
using NetMQ;
using NetMQ.Sockets;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// 每个测试都改变当前工作目录.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torsavia.tests
{
    public class ServiceTests : IDisposable
    {
        private const string Mac = "02:FC:00:00:00:01";
        private const string AliceConf = "C:\\\\Users\\\\alice\\.config\\rclone\\rclone.conf";
        private const string BobConf = "C:\\\\Users\\\\bob\\.config\\rclone\\rclone.conf";
        /// <summary>
        /// The port numbers and TimeOut come from this reader's appSettings, so the tests use the
        /// same keys and values the service reads.
        /// </summary>
        private static readonly AppSettingsReader Settings = new AppSettingsReader();
        private readonly string[] wmi;
        /// <summary>
        /// Starts empty, so Dispose has nothing to close when a test never calls StartAgainst.
        /// </summary>
        private ResponseSocket[] backends = new ResponseSocket[0];

        /// <summary>
        /// 在新的工作目录中准备 wmi.txt：一个未启用的网卡，本机以太网地址的网卡，另一地址的网卡，以及账户 alice（有配置文件夹）和 bob（没有）.
        /// </summary>
        public ServiceTests()
        {
            // Every test gets its own GUID-named folder, so wmi.txt, computername and the config
            // paths are relative to it and never see another test's files.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torsavia-" + Guid.NewGuid())).FullName;
            // Takes the first IPv4 address of an Ethernet interface on this host, so the second
            // adapter line matches the machine; First throws if there is none.
            string ip = NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses).First(item => item.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            // Index 0 is disabled, index 1 is the local adapter that every backend should hear
            // about as Mac and that WithAdapter edits, and index 2 has a different address.
            this.wmi = new[]
            {
                "Win32_NetworkAdapterConfiguration IPEnabled=False MACAddress=02:FC:00:00:00:09",
                "Win32_NetworkAdapterConfiguration IPEnabled=True MACAddress=" + Mac + " IPAddress={" + ip + "}",
                "Win32_NetworkAdapterConfiguration IPEnabled=True MACAddress=02:FC:00:00:00:02 IPAddress={198.51.100.2}",
                "Win32_UserAccount Name=alice LocalAccount=True",
                "Win32_UserAccount Name=bob LocalAccount=True",
            };
            File.WriteAllLines("wmi.txt", this.wmi);
            // Only alice gets a user folder, so only her netdisk config is expected to appear.
            Directory.CreateDirectory("C:\\\\Users\\\\alice");
        }

        public void Dispose()
        {
            // Closing the sockets frees the configured ports for the next test.
            foreach (ResponseSocket backend in this.backends)
            {
                backend.Dispose();
            }
        }

        /// <summary>
        /// Subclasses the service only to reach the protected OnStart without a service host.
        /// </summary>
        private class Service : ChangeHNIP_S
        {
            public void Start()
            {
                this.OnStart(new string[0]);
            }
        }

        /// <summary>
        /// 启动服务，在 NamedPort、IpPort 和 NetDiskDistPort 上各应答一次；返回收到的请求.
        /// </summary>
        private string[] StartAgainst(params string[] answers)
        {
            // Binding happens before Start, so the sockets already listen when the service sends;
            // answers[i] goes to the i-th key in this order.
            this.backends = new[] { "NamedPort", "IpPort", "NetDiskDistPort" }
                .Select(key => new ResponseSocket("@tcp://127.0.0.1:" + Settings.GetValue(key, typeof(string)))).ToArray();
            new Service().Start();
            // ToArray runs the lazy Select at once; each socket waits up to 10 s, and on timeout
            // request is null.
            return this.backends.Select((backend, i) =>
            {
                backend.TryReceiveFrameString(TimeSpan.FromSeconds(10), out string request);
                backend.SendFrame(answers[i]);
                return request;
            }).ToArray();
        }

        private void AssertNothingChanged()
        {
            Assert.Equal(this.wmi, File.ReadAllLines("wmi.txt"));
            Assert.False(File.Exists("computername"));
            Assert.False(File.Exists(AliceConf));
        }

        /// <summary>
        /// wmi.txt 中本机网卡换上新设置后的内容.
        /// </summary>
        private string[] WithAdapter(string settings)
        {
            string[] expected = (string[])this.wmi.Clone();
            expected[1] = expected[1].Substring(0, expected[1].IndexOf(" IPAddress=")) + settings;
            return expected;
        }

        private static string ReadLog()
        {
            // FileShare.ReadWrite lets the log be read while it is open elsewhere for writing, and
            // OpenOrCreate makes a missing log read as empty.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "torsavia.log");
            using (var reader = new StreamReader(new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ServiceAppliesTheBackendsAnswers()
        {
            // The IP answer is address/mask/gateway, then after ';' DNS servers split by '/', as
            // the wmi.txt assertion shows; the netdisk answer is url;user;password.
            string[] requests = this.StartAgainst("vm-alice", "10.0.0.7/255.255.255.0/10.0.0.1;10.0.0.1/10.0.0.2", "https://dav.example/remote.php/dav;alice;secret");

            Assert.Equal(new[] { Mac, Mac, Mac }, requests);
            // The answers take effect asynchronously, so this polls up to 10 s for all three
            // effects; IOException, which includes a missing file, counts as not yet.
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    return File.ReadAllText("computername") != "" && File.ReadAllText(AliceConf).Contains("pass") && File.ReadAllText("wmi.txt").Contains("DNSServerSearchOrder");
                }
                catch (IOException)
                {
                    return false;
                }
            }, TimeSpan.FromSeconds(10));
            Assert.Equal("vm-alice\n", File.ReadAllText("computername"));
            Assert.Equal(this.WithAdapter(" IPAddress={10.0.0.7} SubnetMask={255.255.255.0} DefaultIPGateway={10.0.0.1} DNSServerSearchOrder={10.0.0.1,10.0.0.2}"), File.ReadAllLines("wmi.txt"));
            Assert.Equal(
                new[] { "[NetDisk]", "type = webdav", "url = https://dav.example/remote.php/dav", "vendor = nextcloud", "user = alice", "pass = secret" },
                File.ReadAllLines(AliceConf));
            // bob has no user folder, so no config may be written for him.
            Assert.False(File.Exists(BobConf));
        }

        [Fact]
        public void ServiceChangesNothingOnNoneOrWithoutBackend()
        {
            Assert.Equal(new[] { Mac, Mac, Mac }, this.StartAgainst("None", "None", "None"));
            Thread.Sleep(1000);
            this.AssertNothingChanged();

            // Closes the sockets so no backend answers, and empties the array so the later Dispose
            // closes nothing twice; then it waits one second past TimeOut.
            this.Dispose();
            this.backends = new ResponseSocket[0];
            new Service().Start();
            Thread.Sleep(TimeSpan.FromSeconds((double)Settings.GetValue("TimeOut", typeof(double)) + 1));
            this.AssertNothingChanged();
        }

        [Fact]
        public void ConsoleSetsTheFixedAddress()
        {
            // With -console the entry point is expected to set fixed addresses without asking any
            // backend; none is bound here.
            typeof(ChangeHNIP_S).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-console" } });

            Assert.Equal(this.WithAdapter(" IPAddress={192.168.1.240} SubnetMask={255.255.255.0} DefaultIPGateway={192.168.1.1} DNSServerSearchOrder={192.168.1.1,192.168.1.2}"), File.ReadAllLines("wmi.txt"));
        }

        [Fact]
        public void NetdiskRefusesEmptyMessageOrLineBreak()
        {
            // The log lives in the base directory and persists across tests, so only the text
            // appended after this offset is checked.
            int start = ReadLog().Length;
            new netdisk__account_handler("").execute();
            Assert.Contains("execute message is empty.", ReadLog().Substring(start));
            Assert.False(File.Exists(AliceConf));

            start = ReadLog().Length;
            new netdisk__account_handler("https://dav.example;alice\n;secret").execute();
            Assert.Contains("execute message contains a line break.", ReadLog().Substring(start));
            Assert.False(File.Exists(AliceConf));
        }
    }
}
