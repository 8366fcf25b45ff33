// Stand-in for the Version.Plugin package: CrossVersion.Current.Version, the app's version.
// That is the version of the HART_Communicator_II assembly when it is loaded, else of the
// program that runs.

using System;
using System.Linq;
using System.Reflection;

namespace Version.Plugin
{
    public class CrossVersion
    {
        public static CrossVersion Current { get; } = new CrossVersion();

        public string Version
        {
            get
            {
                var app = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "HART_Communicator_II")
                    ?? Assembly.GetEntryAssembly();
                return app?.GetName().Version?.ToString() ?? "0.0.0.0";
            }
        }
    }
}
