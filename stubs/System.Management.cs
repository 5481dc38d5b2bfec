// Stand-in for System.Management (WMI), which Windows provides and Mono only declares: Mono's
// assembly throws NotImplementedException. It answers from this machine: Win32_ComputerSystem
// (Manufacturer and Model from /sys/class/dmi/id, Name) and Win32_OperatingSystem (Caption,
// Version). Every other class has no instances: no modem or other device is attached here.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string strMessage) : base(strMessage) { }
    }

    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the scope path, unlike System.Management, which connects to that
        /// namespace.
        /// </summary>
        public ManagementScope(string strPath) { }
    }

    public class ManagementPath
    {
        private string m_strPath;

        public ManagementPath(string strPath)
        {
            m_strPath = strPath;
        }

        public string Path { get { return m_strPath; } }
    }

    public class ObjectGetOptions
    {
    }

    public class ObjectQuery
    {
        private string m_strQuery;

        public ObjectQuery(string strQuery)
        {
            m_strQuery = strQuery;
        }

        public string QueryString { get { return m_strQuery; } }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string strQuery) : base(strQuery) { }
    }

    public class PropertyData
    {
        internal PropertyData(string strName, object objValue)
        {
            Name = strName;
            Value = objValue;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class ManagementBaseObject
    {
        private List<PropertyData> m_properties = new List<PropertyData>();

        public object this[string strPropertyName]
        {
            get
            {
                foreach (PropertyData pd in m_properties)
                {
                    if (string.Equals(pd.Name, strPropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return pd.Value;
                    }
                }
                throw new ManagementException("Not found");
            }
        }

        public IEnumerable<PropertyData> Properties { get { return m_properties; } }

        internal void Add(string strName, string strValue)
        {
            m_properties.Add(new PropertyData(strName, strValue));
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementBaseObject> m_objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            m_objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class ManagementClass : ManagementObject
    {
        private string m_strClassName;

        public ManagementClass(string strClassName)
        {
            m_strClassName = strClassName;
        }

        /// <summary>
        /// This stub ignores scope and options and takes the whole path string as the class name. A
        /// path with a namespace prefix therefore matches no class here, unlike System.Management,
        /// which resolves such a path.
        /// </summary>
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : this(path.Path) { }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
            ManagementObject mo = new ManagementObject();
            if (IsClass("Win32_ComputerSystem"))
            {
                mo.Add("Manufacturer", ReadDmi("sys_vendor"));
                mo.Add("Model", ReadDmi("product_name"));
                mo.Add("Name", Environment.MachineName);
                instances.Add(mo);
            }
            else if (IsClass("Win32_OperatingSystem"))
            {
                // Windows' caption holds no path separator; the window builds a file name from it.
                mo.Add("Caption", Environment.OSVersion.VersionString);
                mo.Add("Version", Environment.OSVersion.Version.ToString());
                instances.Add(mo);
            }
            return new ManagementObjectCollection(instances);
        }

        private bool IsClass(string strClassName)
        {
            return string.Equals(m_strClassName, strClassName, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadDmi(string strName)
        {
            try
            {
                return File.ReadAllText(Path.Combine("/sys/class/dmi/id", strName)).Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private string m_strClassName;

        /// <summary>
        /// Only the word after FROM is used. Selected properties and any WHERE clause are ignored,
        /// so Get returns every instance of the class, unlike a real WQL query, which filters them.
        /// </summary>
        public ManagementObjectSearcher(string strScope, string strQuery)
        {
            // The class is the word after FROM.
            string[] arrWords = strQuery.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int iFrom = Array.FindIndex(arrWords, w => string.Equals(w, "FROM", StringComparison.OrdinalIgnoreCase));
            m_strClassName = (iFrom >= 0 && iFrom + 1 < arrWords.Length) ? arrWords[iFrom + 1] : "";
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this("", query.QueryString) { }

        public ManagementObjectCollection Get()
        {
            return new ManagementClass(m_strClassName).GetInstances();
        }
    }
}
