// Stand-in for WMI (System.Management), which Mono leaves unimplemented: only the members torsavia calls.
// 实例保存在工作目录的 wmi.txt 中，每行一个实例：类名，然后是以空格分隔的 Name=Value；
// True 和 False 为布尔值，{a,b} 为字符串数组，其余为字符串.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// WMI 对象，按名称存取属性.
    /// </summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// 属性值；未设置的属性为 null.
        /// </summary>
        public object this[string propertyName]
        {
            // An unset property gives null in this stub, unlike System.Management, which throws a
            // ManagementException.
            get { return this.properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { this.properties[propertyName] = value; }
        }
    }

    /// <summary>
    /// wmi.txt 中一行的实例.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal string className;
        internal int line;

        /// <summary>
        /// 方法的输入参数，开始时为空.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// 把每个输入参数以其名称存到实例上，并写回 wmi.txt.
        /// </summary>
        public void InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // Runs no WMI method: it copies each input parameter onto the instance under its own
            // name and rewrites the instance's wmi.txt line, whereas System.Management executes
            // the method and returns its output parameters.
            foreach (var parameter in inParameters.properties)
            {
                this.properties[parameter.Key] = parameter.Value;
            }
            WmiFile.Write(this);
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementClass
    {
        private string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// 该类的全部实例.
        /// </summary>
        public List<ManagementObject> GetInstances()
        {
            return WmiFile.Read(this.path, null, null);
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored here; System.Management connects to that namespace.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        internal string queryString;

        public ObjectQuery(string query)
        {
            this.queryString = query;
        }
    }

    public class ManagementObjectSearcher
    {
        private ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// FROM 之后的类中符合 WHERE Name=Value（若有）的实例.
        /// </summary>
        public List<ManagementObject> Get()
        {
            // Only a single Name=Value condition is understood, compared case-insensitively as
            // text, unlike the full WQL that System.Management evaluates.
            Match match = Regex.Match(this.query.queryString, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)=(\S+))?", RegexOptions.IgnoreCase);
            return WmiFile.Read(match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value : null, match.Groups[3].Value);
        }
    }

    /// <summary>
    /// 读写 wmi.txt；一个锁保护该文件.
    /// </summary>
    internal static class WmiFile
    {
        private const string FileName = "wmi.txt";
        private static readonly object fileLock = new object();

        internal static List<ManagementObject> Read(string className, string name, string value)
        {
            lock (fileLock)
            {
                var instances = new List<ManagementObject>();
                string[] lines = File.ReadAllLines(FileName);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] words = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || !words[0].Equals(className, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var instance = new ManagementObject { className = words[0], line = i };
                    foreach (string word in words.Skip(1))
                    {
                        int equals = word.IndexOf('=');
                        instance[word.Substring(0, equals)] = Parse(word.Substring(equals + 1));
                    }
                    if (name == null || string.Equals(Format(instance[name]), value, StringComparison.OrdinalIgnoreCase))
                    {
                        instances.Add(instance);
                    }
                }
                return instances;
            }
        }

        internal static void Write(ManagementObject instance)
        {
            lock (fileLock)
            {
                string[] lines = File.ReadAllLines(FileName);
                lines[instance.line] = instance.className + string.Concat(instance.properties.Select(p => " " + p.Key + "=" + Format(p.Value)));
                File.WriteAllLines(FileName, lines);
            }
        }

        private static object Parse(string text)
        {
            if (text == "True" || text == "False")
            {
                return text == "True";
            }
            if (text.Length > 1 && text.StartsWith("{") && text.EndsWith("}"))
            {
                return text.Substring(1, text.Length - 2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return text;
        }

        private static string Format(object value)
        {
            var array = value as string[];
            return array != null ? "{" + string.Join(",", array) + "}" : Convert.ToString(value);
        }
    }
}
