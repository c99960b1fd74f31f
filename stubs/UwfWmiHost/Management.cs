// Stand-in for System.Management, with only the members that WMIDataSource calls. Scopes, queries,
// searchers and objects work on the machine that UwfMachine.Current holds in memory, in place of
// Windows' WMI service, which is not on this machine.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementScope
    {
        internal readonly string NameSpace;

        public ManagementScope(string path)
            : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            // "\\.\root\CIMV2" and "root\cimv2" name the same namespace of the local machine.
            NameSpace = Regex.Replace(path, @"^\\\\\.\\", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// This only checks that the namespace is one of the two UwfMachine knows, and it ignores
        /// the ConnectionOptions. System.Management's Connect opens a connection to the WMI service
        /// and uses those options for credentials and impersonation.
        /// </summary>
        public void Connect()
        {
            UwfMachine.CheckNameSpace(NameSpace);
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase);

        private static readonly Regex Condition = new Regex(
            @"^\s*(?<prop>\w+)\s*=\s*('(?<value>[^']*)'|(?<value>\w+))\s*$");

        public ManagementObjectSearcher()
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
            : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        /// <summary>
        /// This understands only SELECT ... FROM with an optional WHERE made of property = value
        /// tests joined by AND, and it throws on anything else, such as OR or LIKE, which WMI
        /// accepts. It also returns a plain list where System.Management returns a
        /// ManagementObjectCollection.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            Match query = Wql.Match(Query.QueryString);
            if (!query.Success)
            {
                throw new ManagementException("Invalid query");
            }

            List<Match> conditions = new List<Match>();
            if (query.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(query.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    conditions.Add(condition);
                }
            }

            string[] props = query.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<ManagementObject> result = new List<ManagementObject>();
            ManagementScope scope = Scope ?? new ManagementScope(@"root\cimv2");
            foreach (ManagementObject instance in UwfMachine.Current.Instances(scope.NameSpace, query.Groups["class"].Value))
            {
                if (conditions.All(c => instance.Has(c.Groups["prop"].Value, c.Groups["value"].Value)))
                {
                    // Only the selected properties come back, as from WMI.
                    if (props[0] != "*")
                    {
                        foreach (string name in instance.Properties.Keys.Where(k => !props.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                        {
                            instance.Properties.Remove(name);
                        }
                    }
                    result.Add(instance);
                }
            }
            return result;
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject()
        {
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
            set
            {
                Properties[propertyName] = value;
            }
        }

        /// <summary>
        /// Whether the property holds the value as a query or an object path writes it: booleans
        /// and strings in any case.
        /// </summary>
        internal bool Has(string propertyName, string value)
        {
            object own;
            return Properties.TryGetValue(propertyName, out own)
                && string.Equals(Convert.ToString(own), value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private static readonly Regex ObjectPath = new Regex(
            @"^(?<class>\w+)\.(?<key>\w+)='(?<value>[^']*)'(,(?<key>\w+)='(?<value>[^']*)')*$");

        /// <summary>
        /// Carries out a method of this instance: takes its name, the in-parameters and the
        /// out-parameters to fill, and gives the ReturnValue.
        /// </summary>
        internal Func<string, ManagementBaseObject, ManagementBaseObject, uint> Methods;

        internal ManagementObject(Func<string, ManagementBaseObject, ManagementBaseObject, uint> methods, params object[] namesAndValues)
        {
            Methods = methods;
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                Properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
        }

        /// <summary>
        /// Binds to the one instance whose keys the path names, e.g.
        /// "UWF_Volume.CurrentSession='true',DriveLetter='C:',VolumeName='...'".
        /// </summary>
        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options)
        {
            Match path = ObjectPath.Match(pathString);
            if (!path.Success)
            {
                throw new ManagementException("Invalid object path");
            }

            CaptureCollection keys = path.Groups["key"].Captures;
            CaptureCollection values = path.Groups["value"].Captures;
            ManagementObject instance = UwfMachine.Current.Instances(new ManagementScope(scopeString).NameSpace, path.Groups["class"].Value)
                .FirstOrDefault(o => Enumerable.Range(0, keys.Count).All(i => o.Has(keys[i].Value, values[i].Value)));
            if (instance == null)
            {
                throw new ManagementException("Not found");
            }

            foreach (KeyValuePair<string, object> property in instance.Properties)
            {
                Properties[property.Key] = property.Value;
            }
            Methods = instance.Methods;
        }

        /// <summary>
        /// This ignores the method name and returns an empty object to which any property can be
        /// set. System.Management returns an object holding the method's declared in-parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = Methods(methodName, inParameters ?? new ManagementBaseObject(), outParameters);
            return outParameters;
        }
    }
}
