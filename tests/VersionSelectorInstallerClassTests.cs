/*
 * These tests drive the installer the same way the setup program does, with a fresh InstallContext
 * that holds TargetDir and ProductName. Each test seeds product keys under HKLM, runs Install,
 * Commit or Uninstall, and then reads the registry back to check the result. Message boxes are
 * closed by a timer that records their captions, so a run never blocks. The registry is redirected
 * once per process, and Dispose clears the seeded subtree after each test, so every test starts
 * with no products.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace VersionSelectorClass.Tests
{
    // Runs the installer as the setup does, against Mono's registry in a fresh temporary folder.
    public class VersionSelectorInstallerClassTests : IDisposable
    {
        const string ProductName = "Test Product";
        static readonly string Sep = Path.DirectorySeparatorChar.ToString();
        static readonly string TargetDir = Path.Combine(Path.GetTempPath(), "Target App");

        static VersionSelectorInstallerClassTests()
        {
            // The random name gives each test run its own registry store. This has to happen
            // before any Registry call, which is why it sits in the static constructor.
            string registry = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public void Dispose()
        {
            // Passing false means no exception when the subtree is absent. Clearing it here is
            // what lets the no-product test find nothing.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Autodesk", false);
        }

        static VersionSelectorInstallerClass NewInstaller()
        {
            VersionSelectorInstallerClass installer = new VersionSelectorInstallerClass();
            installer.Context = new InstallContext();
            installer.Context.Parameters["TargetDir"] = TargetDir + Sep + Sep;
            installer.Context.Parameters["ProductName"] = ProductName;
            return installer;
        }

        // Makes an AutoCAD product key as AutoCAD's setup leaves it, without ProductName when it is null.
        static string AddProduct(string release, string productKey, string productName, bool applications)
        {
            string path = @"Software\Autodesk\AutoCAD\" + release + @"\" + productKey;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                if (productName != null)
                    key.SetValue("ProductName", productName);
                if (applications)
                    key.CreateSubKey("Applications").Close();
            }
            return path;
        }

        static string[] ApplicationKeys(string productPath)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(productPath + @"\Applications"))
                return key == null ? null : key.GetSubKeyNames();
        }

        // Runs a job and closes each message box that it shows; returns the boxes' captions.
        static List<string> CloseBoxes(Action job)
        {
            List<string> captions = new List<string>();
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                // A Forms timer only ticks while a message loop is pumping, such as the one a
                // modal box runs while job is blocked.
                timer.Tick += delegate
                {
                    // ToList takes a copy first, because closing a form changes OpenForms while it
                    // is being walked.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        captions.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                job();
            }
            return captions;
        }

        [Fact]
        public void Install_RegistersWithEachFoundProductAndShowsThem()
        {
            string english2010 = AddProduct("R18.0", "ACAD-8001:409", "AutoCAD 2010", true);
            string french2012 = AddProduct("R18.2", "ACAD-A001:40C", "AutoCAD 2012", true);
            string noApplications = AddProduct("R18.1", "ACAD-9001:407", "AutoCAD 2011", false);
            string noProductName = AddProduct("R18.0", "ACAD-8002:409", null, true);

            // With two products registered there is still exactly one box, captioned with the
            // product name.
            List<string> captions = CloseBoxes(delegate { NewInstaller().Install(new Hashtable()); });

            Assert.Equal(new[] { ProductName }, captions);
            foreach (string product in new[] { english2010, french2012 })
            {
                // Each complete product gets exactly one new application key.
                string application = Assert.Single(ApplicationKeys(product));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(product + @"\Applications\" + application))
                {
                    Assert.Equal(ProductName, key.GetValue("DESCRIPTION"));
                    Assert.Equal(2, key.GetValue("LOADCTRLS"));
                    Assert.Equal(1, key.GetValue("MANAGED"));
                    // LOADER must name a single file ending in .dll directly inside TargetDir.
                    Assert.Matches("^" + Regex.Escape(TargetDir + Sep) + "[^" + Regex.Escape(Sep) + @"]+\.dll$", (string)key.GetValue("LOADER"));
                    // The name is compared case-insensitively, and exactly one Commands subkey
                    // must exist.
                    Assert.Single(key.GetSubKeyNames(), name => String.Compare(name, "Commands", true) == 0);
                }
            }
            // A product without an Applications key is skipped, and no key is created for it.
            Assert.Null(ApplicationKeys(noApplications));
            Assert.Empty(ApplicationKeys(noProductName));
        }

        [Fact]
        public void Install_WithNoProductFound_Aborts()
        {
            // The registry is empty here because of Dispose, so Install has to throw.
            InstallException error = Assert.Throws<InstallException>(delegate { NewInstaller().Install(new Hashtable()); });

            Assert.Contains("Installation will be aborted", error.Message);
        }

        [Fact]
        public void Uninstall_RemovesTheRegistrationFromEachProduct()
        {
            string english2010 = AddProduct("R18.0", "ACAD-8001:409", "AutoCAD 2010", true);
            string french2012 = AddProduct("R18.2", "ACAD-A001:40C", "AutoCAD 2012", true);
            CloseBoxes(delegate { NewInstaller().Install(new Hashtable()); });

            // A new instance with empty state is used, so Uninstall must find the registrations in
            // the registry itself.
            NewInstaller().Uninstall(new Hashtable());

            Assert.Empty(ApplicationKeys(english2010));
            Assert.Empty(ApplicationKeys(french2012));
        }

        [Fact]
        public void Commit_WithThePatchMissing_Warns()
        {
            List<string> captions = CloseBoxes(delegate { NewInstaller().Commit(new Hashtable()); });

            Assert.Equal(new[] { ProductName }, captions);
        }
    }
}
