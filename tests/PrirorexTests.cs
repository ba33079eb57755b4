/*
 * Checks the installer and the add-in against real files in the user's documents folder and the
 * SSMS add-in folders, with SsmsHost standing in for the studio. HostFilesTest moves anything
 * already at those paths aside in its constructor and restores it in Dispose, which xUnit calls
 * after each test, so each test starts with none of them present. The installer tests follow
 * Install, Uninstall and Rollback through the files they leave. The add-in tests read the lines
 * the host prints.
 */
#region Using

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;

using EnvDTE;
using Prirorex.InstallHelper;
using SsmsHost;
using Xunit;

#endregion

// The tests share the PrirorexAddin folder and the registrations.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirorex.Tests
{
    /// <summary>
    /// Moves the user's own scripts, registrations and folder list aside while a test runs, and
    /// puts them back after, so a test leaves no files behind.
    /// </summary>
    public abstract class HostFilesTest : IDisposable
    {
        protected static readonly string Scripts = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PrirorexAddin";
        private static readonly string Studio = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\SQL Server Management Studio\\";
        protected static readonly string Denali = Studio + "11.0\\Addins\\Prirorex.ForDenali.AddIn";
        protected static readonly string Hekaton = Studio + "12.0\\Addins\\Prirorex.ForHekaton.AddIn";
        /// <summary>
        /// The folder list beside the installer assembly; the registrations are expected to point
        /// to add-in DLLs in this same folder.
        /// </summary>
        protected static readonly string FolderList = Path.Combine(Path.GetDirectoryName(typeof(SetupAddinFile).Assembly.Location), "scriptfolders.txt");
        private static readonly string[] _paths = { Scripts, Denali, Hekaton, FolderList };

        protected HostFilesTest()
        {
            foreach (string path in _paths)
            {
                // Each path is saved under a .saved suffix, whether it is a file or a folder.
                Move(path, path + ".saved");
            }
        }

        public void Dispose()
        {
            foreach (string path in _paths)
            {
                // Whatever the test created at the path is removed first, so the saved copy can
                // move back; if nothing was saved, the path is left empty.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
                Move(path + ".saved", path);
            }
        }

        private static void Move(string from, string to)
        {
            if (File.Exists(from) || Directory.Exists(from))
            {
                // Directory.Move moves a file as well as a folder, so one call serves both kinds
                // of path.
                Directory.Move(from, to);
            }
        }
    }

    public class InstallerTests : HostFilesTest
    {
        [Fact]
        public void InstallWritesRegistrationsScriptsAndFolderListAndKeepsExistingOnes()
        {
            Directory.CreateDirectory(Scripts);
            File.WriteAllText(Path.Combine(Scripts, "1.sql"), "SELECT 'mine';");
            // Install is expected to add 2.sql and 3.sql beside the user's 1.sql without
            // overwriting it.
            new SetupAddinFile().Install(new Hashtable());

            string folder = Path.GetDirectoryName(FolderList);
            Assert.Contains("<Assembly>" + folder + "\\Prirorex.ForDenali.dll</Assembly>", File.ReadAllText(Denali));
            Assert.Contains("<Assembly>" + folder + "\\Prirorex.ForHekaton.dll</Assembly>", File.ReadAllText(Hekaton));
            Assert.All(new[] { Denali, Hekaton }, file => Assert.Contains("encoding=\"utf-8\"", File.ReadAllText(file)));
            Assert.Equal(new[] { "SELECT 'mine';", "SELECT 2;", "SELECT 3;" }, new[] { 1, 2, 3 }.Select(i => File.ReadAllText(Path.Combine(Scripts, i + ".sql"))));
            Assert.StartsWith("// put you script folder here", File.ReadAllText(FolderList));

            // A second install must keep a folder list the user has edited.
            File.WriteAllText(FolderList, "/mine");
            new SetupAddinFile().Install(new Hashtable());
            Assert.Equal("/mine", File.ReadAllText(FolderList));
        }

        [Fact]
        public void UninstallRemovesBothRegistrationsAndASecondOneDoesNotThrow()
        {
            Hashtable state = new Hashtable();
            new SetupAddinFile().Install(state);

            Uninstall(state);
            // The second call checks that uninstalling does not throw when both registrations are
            // already gone.
            Assert.False(File.Exists(Denali) || File.Exists(Hekaton));
            Uninstall(state);
        }

        /// <summary>
        /// Uninstalls as Mono's InstallUtil does, raising OnAfterUninstall itself.
        /// </summary>
        private static void Uninstall(IDictionary state)
        {
            SetupAddinFile installer = new SetupAddinFile();
            installer.Uninstall(state);
            // OnAfterUninstall is protected, so reflection is used to reach it.
            typeof(SetupAddinFile).GetMethod("OnAfterUninstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { state });
        }

        [Fact]
        public void RollbackAfterAFailedInstallRemovesTheRegistrationsWritten()
        {
            // A file where the scripts folder belongs makes the install fail after the registrations.
            File.WriteAllText(Scripts, "");
            Hashtable state = new Hashtable();
            SetupAddinFile installer = new SetupAddinFile();
            // The failure comes after both registrations are written, as the next assert shows;
            // Rollback with the same state must then remove them.
            Assert.ThrowsAny<IOException>(() => installer.Install(state));
            Assert.True(File.Exists(Denali) && File.Exists(Hekaton));

            installer.Rollback(state);
            Assert.False(File.Exists(Denali) || File.Exists(Hekaton));
        }
    }

    public class AddinTests : HostFilesTest
    {
        [Theory]
        [InlineData("2007.100.1600.22", typeof(ForKatmai.Connect))]
        [InlineData("10.50.1600.1", typeof(ForKilimanjaro.Connect))]
        public void TheHostVersionPicksTheImplementationAndAScriptCommandOpensItsScript(string version, Type implementation)
        {
            // Install supplies 1.sql to 3.sql, so Script2 is 2.sql.
            new SetupAddinFile().Install(new Hashtable());
            ForSQL08Transfer.Connect addIn = new ForSQL08Transfer.Connect();
            Host host = new Host(version, "Prirorex.ForSQL08Transfer.Connect");

            host.Run(addIn, "Prirorex.ForSQL08Transfer.Connect.Script2");

            // The host version string decides which implementation the add-in keeps in its
            // _transfer field.
            Assert.IsType(implementation, typeof(ForSQL08Transfer.Connect).GetField("_transfer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addIn));
            // Skip(6) passes over the two lines, command and menu item, that each of the three
            // scripts prints at connection; status 3 is supported plus enabled.
            Assert.Equal(new[]
            {
                "opened " + Path.Combine(Scripts, "2.sql") + ": SELECT 2;",
                "Prirorex.ForSQL08Transfer.Connect.Script2: status 3, handled True",
            }, host.Output.Skip(6));
        }

        [Fact]
        public void BeforeOnConnectionExecAndQueryStatusLeaveHandledAndStatusAsTheyWere()
        {
            ForSQL08Transfer.Connect addIn = new ForSQL08Transfer.Connect();
            object none = null;
            bool handled = false;
            // A status the add-in never sets, so any write to it would show.
            vsCommandStatus status = vsCommandStatus.vsCommandStatusLatched;

            // Before OnConnection no script is recorded, so neither call may change its arguments.
            addIn.QueryStatus("Script1", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref none);
            addIn.Exec("Script1", vsCommandExecOption.vsCommandExecOptionDoDefault, ref none, ref none, ref handled);

            Assert.Equal(vsCommandStatus.vsCommandStatusLatched, status);
            Assert.False(handled);
        }

        [Fact]
        public void ListedFoldersFollowPrirorexAddinSkippingCommentsAndMissingFoldersAndOtherNamesStayUnhandled()
        {
            string listed = Path.Combine(Scripts, "listed");
            Directory.CreateDirectory(listed);
            File.WriteAllText(Path.Combine(Scripts, "1.sql"), "SELECT 1;");
            File.WriteAllText(Path.Combine(listed, "a.sql"), "SELECT 'a';");
            // Were the comment read, its folder's script would be Script2 and again Script3.
            File.WriteAllLines(FolderList, new[] { "//" + listed, "", "/no/such/folder", listed });
            // The ProgID Katmai makes the commands Katmai.Script1 for 1.sql and Katmai.Script2 for
            // a.sql; the listed subfolder is not searched from PrirorexAddin itself, since
            // GetFiles lists only the top folder.
            Host host = new Host("10.50.1600.1", "Katmai");

            host.Run(new ForKatmai.Connect(), "Katmai.Script2", "Katmai.Script3", "Other.Script1");

            // Skip(4) passes over the two connection lines of each of the two scripts; Script3 and
            // the name with another prefix find no entry and keep their starting status.
            Assert.Equal(new[]
            {
                "opened " + Path.Combine(listed, "a.sql") + ": SELECT 'a';",
                "Katmai.Script2: status 3, handled True",
                "Katmai.Script3: status vsCommandStatusUnsupported, handled False",
                "Other.Script1: status vsCommandStatusUnsupported, handled False",
            }, host.Output.Skip(4));
        }
    }
}
