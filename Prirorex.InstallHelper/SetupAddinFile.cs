/*
 * Registers two SQL Server Management Studio add-ins when installed and removes their
 * registrations on uninstall or rollback. Install writes one .AddIn XML file under the 11.0 Addins
 * folder and one under the 12.0 Addins folder, both in common application data, each pointing at a
 * DLL beside this assembly. It then seeds a PrirorexAddin folder in the user's documents with
 * sample SQL files and writes scriptfolders.txt next to the assembly. Uninstall and rollback
 * delete only the two .AddIn files, so the documents folder and the text file stay behind.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;

namespace Prirorex.InstallHelper
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling such as InstallUtil or a setup custom action find
    /// and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class SetupAddinFile : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Created by InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components = null;

        public SetupAddinFile()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both removals check for the file first, so uninstall succeeds even if a file was already
        /// deleted by hand.
        /// </summary>
        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            RemoveDenaliAddinFile();

            RemoveHekatonAddinFile();

            base.OnAfterUninstall(savedState);
        }

        /// <summary>
        /// Because each removal tolerates a missing file, rollback works wherever Install stopped:
        /// if the 12.0 write failed, only the 11.0 file exists and only it is deleted.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            RemoveDenaliAddinFile();

            RemoveHekatonAddinFile();

            base.Rollback(savedState);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base work runs before any file is written; an exception from a later step ends
            // Install there, and the steps after it are skipped.
            base.Install(stateSaver);

            SetupDenaliAddinFile();

            SetupHekatonAddinFile();

            CreatePrirorexAddinFolder();

            CreateScriptFoldersTextFile();
        }

        private void CreateScriptFoldersTextFile()
        {
            // The file sits beside the installer assembly, not in the documents folder, and is
            // written only when absent, so a user's edited list survives reinstalling.
            string location = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "scriptfolders.txt");
            if (!File.Exists(location))
            {
                File.WriteAllText(location, "// put you script folder here,single folder single row. example as:\r\nC:\\Users\\jdoe\\Documents\\PrirorexTwo", Encoding.UTF8);
            }
        }

        private void CreatePrirorexAddinFolder()
        {
            // Personal resolves to the user's Documents folder, so this depends on which account
            // runs the installer.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PrirorexAddin";

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Runs for i = 1, 2, 3, giving 1.sql containing "SELECT 1;" through 3.sql containing
            // "SELECT 3;"; existing files are left untouched.
            for (int i = 1; i < 4; i++)
            {
                var path = Path.Combine(folder, string.Format("{0}.sql", i));
                var content = string.Format("SELECT {0};", i);

                if (!File.Exists(path))
                {
                    File.WriteAllText(path, content, Encoding.UTF8);
                }
            }
        }

        private void SetupDenaliAddinFile()
        {
            string xml = @"<?xml version=""1.0"" encoding=""{0}"" standalone=""no""?>
                        <Extensibility xmlns=""http://schemas.microsoft.com/AutomationExtensibility"">
	                        <HostApplication>
		                        <Name>Microsoft SQL Server Management Studio</Name>
		                        <Version>*</Version>
	                        </HostApplication>
	                        <Addin>
		                        <FriendlyName>PrirorexAddin</FriendlyName>
		                        <Description>PrirorexAddin for sql 2012</Description>
		                        <Assembly>{1}\Prirorex.ForDenali.dll</Assembly>
		                        <FullClassName>Prirorex.ForDenali.Connect</FullClassName>
		                        <LoadBehavior>1</LoadBehavior>
		                        <CommandPreload>1</CommandPreload>
		                        <CommandLineSafe>0</CommandLineSafe>
	                        </Addin>
                        </Extensibility>";

            // {0} receives UTF-8, the encoding the writer uses, and {1} the folder holding this
            // installer assembly. The add-in DLL is expected beside it: with the installer in
            // C:\App, the Assembly element becomes C:\App\Prirorex.ForDenali.dll.
            xml = string.Format(xml, Encoding.UTF8.BodyName, Path.GetDirectoryName(GetType().Assembly.Location));

            // CreateDirectory builds any missing parent folders and does nothing when the folder
            // already exists.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\SQL Server Management Studio\11.0\Addins";

            System.IO.Directory.CreateDirectory(folder);

            // Passing false overwrites an existing registration, so reinstalling from a new
            // location updates the DLL path; the writer's default UTF-8 matches the declared
            // encoding.
            using (StreamWriter outfile = new StreamWriter(folder + @"\Prirorex.ForDenali.AddIn", false))
            {
                outfile.Write(xml);
            }
        }
        private void RemoveDenaliAddinFile()
        {
            // This path must match the one SetupDenaliAddinFile writes, or uninstall leaves the
            // registration behind.
            string file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\SQL Server Management Studio\\11.0\\Addins\\Prirorex.ForDenali.AddIn";

            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        private void SetupHekatonAddinFile()
        {
            string xml = @"<?xml version=""1.0"" encoding=""{0}"" standalone=""no""?>
                        <Extensibility xmlns=""http://schemas.microsoft.com/AutomationExtensibility"">
	                        <HostApplication>
		                        <Name>Microsoft SQL Server Management Studio</Name>
		                        <Version>*</Version>
	                        </HostApplication>
	                        <Addin>
		                        <FriendlyName>PrirorexAddin</FriendlyName>
		                        <Description>PrirorexAddin for sql 2014</Description>
		                        <Assembly>{1}\Prirorex.ForHekaton.dll</Assembly>
		                        <FullClassName>Prirorex.ForHekaton.Connect</FullClassName>
		                        <LoadBehavior>1</LoadBehavior>
		                        <CommandPreload>1</CommandPreload>
		                        <CommandLineSafe>0</CommandLineSafe>
	                        </Addin>
                        </Extensibility>";

            // Same substitution as the 11.0 file, but pointing at Prirorex.ForHekaton.dll in the
            // installer's folder.
            xml = string.Format(xml, Encoding.UTF8.BodyName, Path.GetDirectoryName(GetType().Assembly.Location));

            // Same layout as the 11.0 registration, under the 12.0 folder instead.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\SQL Server Management Studio\12.0\Addins";

            System.IO.Directory.CreateDirectory(folder);

            using (StreamWriter outfile = new StreamWriter(folder + @"\Prirorex.ForHekaton.AddIn", false))
            {
                outfile.Write(xml);
            }
        }
        private void RemoveHekatonAddinFile()
        {
            // Must match the folder and file name used in SetupHekatonAddinFile.
            string file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\SQL Server Management Studio\\12.0\\Addins\\Prirorex.ForHekaton.AddIn";

            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the managed container is released, and only on an explicit dispose, not from a
            // finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
