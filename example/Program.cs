using System;
using System.Collections;
using System.Configuration.Install;
using VersionSelectorClass;

namespace VersionSelectorSetup
{
    // Does the setup's part: hands the installer TargetDir and ProductName, then calls Install and Commit,
    // or Uninstall. A failure ends the run with the exception's message and a non-zero exit code.
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "install" && args[0] != "uninstall"))
                throw new ArgumentException("usage: VersionSelectorSetup.exe install|uninstall <TargetDir> <ProductName>");

            VersionSelectorInstallerClass installer = new VersionSelectorInstallerClass();
            installer.Context = new InstallContext();
            installer.Context.Parameters["TargetDir"] = args[1];
            installer.Context.Parameters["ProductName"] = args[2];

            IDictionary state = new Hashtable();
            if (args[0] == "install")
            {
                installer.Install(state);
                installer.Commit(state);
            }
            else
            {
                installer.Uninstall(state);
            }
        }
    }
}
