// Stand-in for the DTF assembly Microsoft.Deployment.WindowsInstaller. The real one wraps msi.dll,
// and only the Windows Installer engine can hand it a Session; no registry serves a build of it
// that loads here. It holds only what src/ calls, plus a public constructor of Session for the
// host that plays Windows Installer's part (example/RunAction) and for the tests.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties;

        public Session(IDictionary<string, string> properties)
        {
            this.properties = new Dictionary<string, string>(properties);
        }

        /// <summary>
        /// A property never set reads as ""; each set is logged as a line "NAME = value".
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                properties[property] = value;
                Log(string.Format("{0} = {1}", property, value));
            }
        }

        /// <summary>
        /// The property "CustomActionData", read as KEY=value;KEY2=value2.
        /// </summary>
        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    public class CustomActionData
    {
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();

        public CustomActionData(string keyValueList)
        {
            foreach (string pair in keyValueList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0)
                    data[pair] = "";
                else
                    data[pair.Substring(0, equals)] = pair.Substring(equals + 1);
            }
        }

        /// <summary>
        /// A key not given throws KeyNotFoundException.
        /// </summary>
        public string this[string key]
        {
            get { return data[key]; }
        }
    }
}
