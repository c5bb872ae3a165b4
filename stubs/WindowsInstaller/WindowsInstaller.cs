// Stand-in for Microsoft.Deployment.WindowsInstaller, the Windows Installer's own custom-action library, which is not
// served on NuGet and whose host (msiexec) does not run here. It holds only the members the custom actions call: the
// Session with its property indexer and its Log, CustomActionAttribute and ActionResult. The properties live in a
// dictionary and the log lines in a list, so that a host (the example, a test) can set and read them.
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
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public List<string> Messages { get; } = new List<string>();

        // As in the installer, a property that was never set reads as an empty string.
        public string this[string property]
        {
            get { return Properties.TryGetValue(property, out var value) ? value : ""; }
            set { Properties[property] = value; }
        }

        public void Log(string msg)
        {
            Messages.Add(msg);
        }
    }
}
