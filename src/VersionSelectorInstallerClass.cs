/*
 * Registers a managed loader DLL with every matching product-and-locale entry found under the
 * vendor application key in HKEY_LOCAL_MACHINE. It removes that registration on uninstall and, on
 * commit, opens a bundled .reg file through the shell. Each override first copies the TargetDir
 * and ProductName context parameters into the TARGETDIR and PRODUCTNAME fields, because the
 * registry helpers read those fields rather than taking arguments. Install and Uninstall walk the
 * same grid of release keys times locale codes. Install fails with an InstallException when no
 * entry accepted the registration.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Collections;

using VersionSelectorClass.Properties;


namespace VersionSelectorClass
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling discover this class and call its Install, Commit
    /// and Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class VersionSelectorInstallerClass : Installer
    {

        #region Member variables

        /// <summary>
        /// Empty until an override copies the ProductName parameter into it; it is used as the
        /// registry DESCRIPTION and as message box captions.
        /// </summary>
        string PRODUCTNAME = "";
        string TARGETDIR = "";
        /// <summary>
        /// Name of the subkey created under each Applications key, and the subkey deleted again on
        /// uninstall.
        /// </summary>
        string ACADApplicationsRegistryKey = "PlexEarth";
        /// <summary>
        /// File name appended to TARGETDIR to form the LOADER path, so TARGETDIR must end with a
        /// separator.
        /// </summary>
        string ACADAppDll = "PlexEarth.Acad18.dll";

        /// <summary>
        /// Column 0 is the locale code placed after the colon in each product subkey name. Column 1
        /// is only a display label appended to the found-product list.
        /// </summary>
        string[,] LocaleIdsArray = new string[,] {
            {"409", "English" },
            {"407", "German" },
            {"40C", "French" },
            {"410", "Italian" },
            {"40A", "Spanish" },
            {"415", "Polish" },
            {"40E", "Hungarian" },
            {"405", "Czech" },
            {"419", "Russian" },
            {"416", "Brazilian Portuguese" },
            {"804", "Simplified Chinese" },
            {"404", "Traditional Chinese" },
            {"412", "Korean" },
            {"411", "Japanese" }
        };

        /// <summary>
        /// Column 0 names a release subkey under the vendor key, and column 1 is placed after
        /// "ACAD-" in the product subkey name. Release names repeat, so each release key is
        /// reopened once per code.
        /// </summary>
        private string[,] ProductIdsArray = new string[,] {
            {"R18.0", "8000" },
            {"R18.0", "8001" },
            {"R18.0", "8002" },
            {"R18.0", "8004" },
            {"R18.0", "8005" },
            {"R18.0", "8006" },
            {"R18.0", "8007" },
            {"R18.0", "8016" },
            {"R18.1", "9000" },
            {"R18.1", "9001" },
            {"R18.1", "9002" },
            {"R18.1", "9004" },
            {"R18.1", "9005" },
            {"R18.1", "9006" },
            {"R18.1", "9007" },
            {"R18.1", "9016" },
            {"R18.2", "A000" },
            {"R18.2", "A001" },
            {"R18.2", "A002" },
            {"R18.2", "A004" },
            {"R18.2", "A005" },
            {"R18.2", "A006" },
            {"R18.2", "A007" },
            {"R18.2", "A016" }
        };

        /// <summary>
        /// Designer container created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;
        #endregion

        public VersionSelectorInstallerClass()
        {
            InitializeComponent();
        }

        #region Installation, Uninstallation, and Commit overrides

        /// <summary>
        /// Calls base.Install first so the standard installer chain runs before the registry is
        /// changed. An exception from InstallToRegistry propagates, which makes the installer
        /// framework roll back.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);

                // A missing parameter gives null, and the EndsWith call then throws. An empty
                // value or one made only of separators empties the string, so the index below
                // throws.
                TARGETDIR = Context.Parameters["TargetDir"];

                // Strips every trailing separator and the next step adds exactly one back, so
                // "C:\App\\" becomes "C:\App\", ready for direct concatenation with the DLL name.
                while (TARGETDIR.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    TARGETDIR = TARGETDIR.Remove(TARGETDIR.Length - 1, 1);
                }

                // The loop has just removed every trailing separator, so this test is always true
                // for a non-empty string.
                if (TARGETDIR[TARGETDIR.Length - 1] != Path.DirectorySeparatorChar)
                    TARGETDIR = TARGETDIR + Path.DirectorySeparatorChar;

                PRODUCTNAME = Context.Parameters["ProductName"];

                // Needs both fields set above, because the LOADER value and the user messages are
                // built from them.
                InstallToRegistry();


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Repeats Install's parameter handling, even though RemoveFromRegistry reads neither
        /// TARGETDIR nor PRODUCTNAME.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);

                TARGETDIR = Context.Parameters["TargetDir"];

                while (TARGETDIR.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    TARGETDIR = TARGETDIR.Remove(TARGETDIR.Length - 1, 1);
                }

                if (TARGETDIR[TARGETDIR.Length - 1] != Path.DirectorySeparatorChar)
                    TARGETDIR = TARGETDIR + Path.DirectorySeparatorChar;

                PRODUCTNAME = Context.Parameters["ProductName"];

                // Deletes the registration under every product and locale key that still exists,
                // not only the ones written at install time.
                RemoveFromRegistry();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Commit runs only after every installer's Install has succeeded, so the .reg file is
        /// applied only once registration has passed.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            try
            {
                base.Commit(savedState);

                TARGETDIR = Context.Parameters["TargetDir"];

                while (TARGETDIR.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    TARGETDIR = TARGETDIR.Remove(TARGETDIR.Length - 1, 1);
                }

                if (TARGETDIR[TARGETDIR.Length - 1] != Path.DirectorySeparatorChar)
                    TARGETDIR = TARGETDIR + Path.DirectorySeparatorChar;

                PRODUCTNAME = Context.Parameters["ProductName"];

                // Reads neither target field. Its only dependency is PRODUCTNAME, used as the
                // warning caption.
                ExecuteGoogleEarthRegistryPatch();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Opens the .reg file by file name, so the shell's file association decides how it is
        /// applied. A missing file shows a warning instead of failing the commit.
        /// </summary>
        private void ExecuteGoogleEarthRegistryPatch()
        {
            // The folder is fixed under Common Program Files and is not derived from TARGETDIR.
            string sGEAPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Torsatro\\Plex.Earth\\ACAD18\\x64\\");
            string sRegFile = sGEAPath + "GoogleEarthx64.reg";

            if (File.Exists(sRegFile))
            {
                // The process is closed right after starting, without waiting, so Commit does not
                // know whether the import finished.
                Process p = new Process();
                p.EnableRaisingEvents = false;
                p.StartInfo.FileName = sRegFile;
                p.Start();
                p.Close();
            }
            else
            {
                // The resource string receives the full .reg path as argument {0}.
                MessageBox.Show(String.Format(Resources.errRegFileNotThere, sRegFile), PRODUCTNAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens Software, then the vendor key, then the application key read-only. It returns null
        /// if any level is absent. The intermediate keys are disposed, but the caller must close
        /// the returned key.
        /// </summary>
        private RegistryKey GetAutoCADRegistryKey()
        {
            RegistryKey AutoCADKey = null;

            using (RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("Software"))
            {
                if (SoftwareKey != null)
                {
                    using (RegistryKey AutodeskKey = SoftwareKey.OpenSubKey("Autodesk"))
                    {
                        if (AutodeskKey != null)
                        {
                            // This key escapes the using blocks, so it stays open after its
                            // parents are disposed.
                            AutoCADKey = AutodeskKey.OpenSubKey("AutoCAD");
                        }
                    }
                }
            }

            return AutoCADKey;
        }

        /// <summary>
        /// Writes the registration into each product-locale key that has a ProductName value and an
        /// Applications subkey. It collects display names for a summary, and throws if none were
        /// written.
        /// </summary>
        private void InstallToRegistry()
        {
            // Holds one entry per successful write, formatted as the product name plus the locale
            // label in parentheses.
            List<string> FoundSoftwareList = new List<String>();

            RegistryKey AutoCADKey = GetAutoCADRegistryKey();
            if (AutoCADKey != null)
            {
                // Iterating over different AutoCAD product versions
                for (int iProductId = 0; iProductId < ProductIdsArray.GetLength(0); iProductId++)
                {
                    // SubKeyExists compares case-insensitively, so a differently cased release key
                    // still matches.
                    if (SubKeyExists(AutoCADKey, ProductIdsArray[iProductId, 0]))
                    {
                        using (RegistryKey ProductKey = AutoCADKey.OpenSubKey(ProductIdsArray[iProductId, 0]))
                        {
                            // Searching registry for each both ProductId and Locale Id.
                            // Example: ACAD-109:409
                            for (int iLocaleId = 0; iLocaleId < LocaleIdsArray.GetLength(0); iLocaleId++)
                            {
                                string sProductKey;
                                // For example, row {"R18.0","8000"} with locale "409" gives the
                                // subkey ACAD-8000:409 under R18.0.
                                sProductKey = String.Format("ACAD-{0}:{1}", ProductIdsArray[iProductId, 1], LocaleIdsArray[iLocaleId, 0]);
                                if (SubKeyExists(ProductKey, sProductKey))
                                {
                                    RegistryKey ProductLocaleKey = ProductKey.OpenSubKey(sProductKey);

                                    // Entries without a ProductName value are skipped, so they are
                                    // neither registered nor listed.
                                    if (ProductLocaleKey.GetValue("ProductName") != null)
                                    {
                                        // Returns false when the entry has no Applications subkey;
                                        // that entry is then left out of the list.
                                        if (WriteApplicationCommandToAutoCADRegistry(ProductLocaleKey))
                                        {
                                            string AutoCADProduct = (string)ProductLocaleKey.GetValue("ProductName");
                                            // For example, a ProductName of "X" with locale 409 is
                                            // listed as "X (English)".
                                            AutoCADProduct = AutoCADProduct + String.Format(" ({0})", LocaleIdsArray[iLocaleId, 1]);
                                            FoundSoftwareList.Add(AutoCADProduct);
                                        }
                                    }
                                    ProductLocaleKey.Close();
                                }
                            }
                        }
                    }
                }

                // A null vendor key skips the whole scan, which leads straight to the empty-list
                // exception below.
                AutoCADKey.Close();
            }

            // One or more registrations produce an informational list; zero registrations end the
            // installation.
            if (FoundSoftwareList.Count > 0)
            {
                string sInfoMessage = "You can now run " + PRODUCTNAME + " from any of the following products found in your system:" + Environment.NewLine + Environment.NewLine;

                foreach (string FoundSoftware in FoundSoftwareList)
                {
                    sInfoMessage = sInfoMessage + "  - " + FoundSoftware + Environment.NewLine;
                }

                MessageBox.Show(sInfoMessage, PRODUCTNAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                string errorMessage = "It was not possible to find any compatible AutoCAD product in your computer. Installation will be aborted.\r\n\r\nPlease refer to the Help Center or contact Torsatro Support for more information.";
                // Thrown after any earlier writes were made, so rollback behaviour depends on the
                // framework calling Uninstall or Rollback.
                throw new InstallException(errorMessage);
            }
        }

        /// <summary>
        /// Mirrors the InstallToRegistry scan but collects nothing and never throws when nothing is
        /// found.
        /// </summary>
        private void RemoveFromRegistry()
        {
            RegistryKey AutoCADKey = GetAutoCADRegistryKey();
            if (AutoCADKey != null)
            {
                // Iterating over different AutoCAD product versions
                for (int iProductId = 0; iProductId < ProductIdsArray.GetLength(0); iProductId++)
                {
                    if (SubKeyExists(AutoCADKey, ProductIdsArray[iProductId, 0]))
                    {
                        using (RegistryKey ProductKey = AutoCADKey.OpenSubKey(ProductIdsArray[iProductId, 0]))
                        {
                            // Searching registry for each both ProductId and Locale Id.
                            // Example: ACAD-109:409
                            for (int iLocaleId = 0; iLocaleId < LocaleIdsArray.GetLength(0); iLocaleId++)
                            {
                                string sProductKey;
                                sProductKey = String.Format("ACAD-{0}:{1}", ProductIdsArray[iProductId, 1], LocaleIdsArray[iLocaleId, 0]);
                                if (SubKeyExists(ProductKey, sProductKey))
                                {
                                    RegistryKey ProductLocaleKey = ProductKey.OpenSubKey(sProductKey);

                                    // The same ProductName filter as on install, so entries that
                                    // were skipped then are skipped now.
                                    if (ProductLocaleKey.GetValue("ProductName") != null)
                                    {
                                        // Has no effect when the Applications subkey or the
                                        // registration subkey is absent.
                                        RemoveApplicationCommandFromAutoCADRegistry(ProductLocaleKey);
                                    }
                                    ProductLocaleKey.Close();
                                }
                            }
                        }
                    }
                }
                AutoCADKey.Close();
            }
        }

        #endregion

        #region Autocad Registry-based methods

        /// <summary>
        /// Needs write access only on Applications, which is why that key is opened writable while
        /// the product-locale key stays read-only. Returns true only after all values and the
        /// Commands subkey are written.
        /// </summary>
        private bool WriteApplicationCommandToAutoCADRegistry(RegistryKey ProductLocaleKey)
        {
            bool bResult = false;

            if (SubKeyExists(ProductLocaleKey, "Applications"))
            {
                // Writable access is needed for CreateSubKey; lacking permission throws, and
                // Install then fails.
                using (RegistryKey ApplicationsKey = ProductLocaleKey.OpenSubKey("Applications", true))
                {

                    // CreateSubKey opens the key if it already exists, so repeated installs
                    // overwrite the same values instead of duplicating them.
                    RegistryKey PlexEarthKey = ApplicationsKey.CreateSubKey(ACADApplicationsRegistryKey);
                    {
                        PlexEarthKey.SetValue("DESCRIPTION", PRODUCTNAME, RegistryValueKind.String);
                        // LOADCTRLS is stored as DWORD 2 and MANAGED as DWORD 1.
                        PlexEarthKey.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);

                        // Relies on TARGETDIR ending in exactly one separator, as the override
                        // guarantees.
                        PlexEarthKey.SetValue("LOADER", TARGETDIR + ACADAppDll, RegistryValueKind.String);
                        PlexEarthKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    }

                    using (RegistryKey CommandsKey = PlexEarthKey.CreateSubKey("Commands"))
                    {
                        // Registers one command whose value name and data are both the command
                        // string.
                        CommandsKey.SetValue("PlexEarth", "PlexEarth", RegistryValueKind.String);
                    }
                    PlexEarthKey.Close();

                    // Reached only when no write above threw.
                    bResult = true;
                }
            }

            return bResult;
        }

        /// <summary>
        /// Deletes the whole registration subtree, including Commands, in a single call.
        /// </summary>
        private void RemoveApplicationCommandFromAutoCADRegistry(RegistryKey ProductLocaleKey)
        {
            if (SubKeyExists(ProductLocaleKey, "Applications"))
            {
                using (RegistryKey ApplicationsKey = ProductLocaleKey.OpenSubKey("Applications", true))
                {
                    if (SubKeyExists(ApplicationsKey, ACADApplicationsRegistryKey))
                    {
                        // The existence check before this call prevents the exception
                        // DeleteSubKeyTree throws for a missing key.
                        ApplicationsKey.DeleteSubKeyTree(ACADApplicationsRegistryKey);
                    }
                }
            }
        }

        /// <summary>
        /// Linear, case-insensitive comparison against every child name; a null
        /// ParentKey throws.
        /// </summary>
        private bool SubKeyExists(RegistryKey ParentKey, string SubKeyName)
        {
            bool bResult = false;
            // Fetches every child name on each call, so every lookup in the nested scans costs a
            // full enumeration.
            string[] RegistrySubKeys = ParentKey.GetSubKeyNames();
            foreach (string SubKey in RegistrySubKeys)
            {
                // The ignore-case flag makes, for example, "applications" match "Applications".
                if (String.Compare(SubKey, SubKeyName, true) == 0)
                {
                    bResult = true;
                    break;
                }
            }
            return bResult;
        }

        #endregion

        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base Installer
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the empty container the constructor relies on, so Dispose has a non-null object
        /// to release.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
