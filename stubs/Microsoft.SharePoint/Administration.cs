// Stand-in for SharePoint's Microsoft.SharePoint.Administration namespace: tracing goes to
// standard error, and web.config modifications are kept on the web application, never applied.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity { Unexpected }

    public enum EventSeverity { Error }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            // The id, severity and data arguments are ignored here, whereas SharePoint's
            // WriteTrace fills output's format items from data and logs under the given severity.
            Console.Error.WriteLine(category.Name + ": " + output);
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode, EnsureSection }

        public string Path { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Owner { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
    }

    public class SPWebApplication
    {
        public List<SPWebConfigModification> WebConfigModifications { get; } = new List<SPWebConfigModification>();

        // No web.config is rebuilt here.
        public void Update() { }
    }

    public class SPWebService
    {
        // No web.config is rebuilt here.
        public void ApplyWebConfigModifications() { }
    }

    public class SPServiceCollection
    {
        readonly List<object> services = new List<object> { new SPWebService() };

        public T GetValue<T>()
        {
            return services.OfType<T>().First();
        }
    }

    public class SPFarm
    {
        public static SPFarm Local { get; } = new SPFarm();

        public SPServiceCollection Services { get; } = new SPServiceCollection();
    }
}
