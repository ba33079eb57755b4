/*
 * Adds a Tools-menu command for each .sql file in the script folders when the host connects the
 * add-in, and opens that file when the host runs the command. OnConnection walks GetScriptFolders,
 * numbers the files across all folders, keeps each full command name and its path in _scripts, and
 * adds a menu control for it. Exec and QueryStatus answer only names kept there, so before
 * OnConnection they handle nothing. The other lifecycle members do nothing.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO;

using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

#endregion

namespace Prirorex.ForKatmai
{
    /// <summary>
    /// Offers each SQL script in the script folders as a command on the Tools menu that opens the
    /// script in the host.
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        /// <summary>
        /// Maps each full command name (the ProgID, a dot, then ScriptN) to its script's path;
        /// QueryStatus and Exec look names up here.
        /// </summary>
        private readonly Dictionary<string, string> _scripts = new Dictionary<string, string>();

        #region IDTExtensibility2 members

        public void OnConnection(object application,
            ext_ConnectMode connectMode,
            object addInInst,
            ref Array custom)
        {
            _addInInstance = (AddIn)addInInst;
            _applicationObject = (DTE2)_addInInstance.DTE;

            Commands2 commands = (Commands2)_applicationObject.Commands;
            // The Tools popup of the main menu bar, which receives each command's control.
            CommandBar tools = ((CommandBarPopup)((CommandBars)_applicationObject.CommandBars)["MenuBar"].Controls["Tools"]).CommandBar;
            // The count runs across every folder, so names stay unique: with 1.sql in the first
            // folder and a.sql in the next, they become Script1 and Script2.
            int number = 0;

            foreach (string folder in GetScriptFolders())
            {
                // A listed folder that does not exist is skipped and uses up no number.
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                string[] files = Directory.GetFiles(folder, "*.sql");
                // Sorted so the numbers follow the order of the file names rather than the order
                // the file system returns them in.
                Array.Sort(files);
                foreach (string file in files)
                {
                    string name = "Script" + ++number;
                    // Recorded before the host call, so the name still resolves when
                    // AddNamedCommand2 throws below.
                    _scripts[_addInInstance.ProgID + "." + name] = file;

                    try
                    {
                        // The button text is the bare file name and the tooltip is the full path.
                        Command command = commands.AddNamedCommand2(_addInInstance, name, Path.GetFileName(file), file, true);
                        command.AddControl(tools);
                    }
                    catch (ArgumentException)
                    {
                        // The host still holds the command from an earlier connection.
                    }
                }
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        #endregion

        #region IDTCommandTarget members

        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled)
        {
            string file;
            // Other execute options and unknown names leave Handled false, so the host may pass
            // the command on.
            if (ExecuteOption == vsCommandExecOption.vsCommandExecOptionDoDefault && _scripts.TryGetValue(CmdName, out file))
            {
                // SSMS opens a .sql file in a query window.
                _applicationObject.ItemOperations.OpenFile(file);
                Handled = true;
            }
        }

        public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText)
        {
            // For an unknown name StatusOption stays as the caller set it; for a known one it
            // becomes 3, supported plus enabled.
            if (_scripts.ContainsKey(CmdName))
            {
                StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        #endregion

        /// <summary>
        /// The installer's PrirorexAddin folder first, then each folder listed in scriptfolders.txt
        /// beside this assembly, one a row; rows starting with // are comments.
        /// </summary>
        private static IEnumerable<string> GetScriptFolders()
        {
            // Yielded first and unconditionally, even when the folder list is missing;
            // OnConnection skips it if the folder does not exist.
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PrirorexAddin";

            string list = Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), "scriptfolders.txt");
            if (File.Exists(list))
            {
                foreach (string line in File.ReadAllLines(list))
                {
                    string folder = line.Trim();
                    // Blank rows and comment rows yield nothing, and whitespace around a path is
                    // trimmed.
                    if (folder.Length > 0 && !folder.StartsWith("//"))
                    {
                        yield return folder;
                    }
                }
            }
        }
    }
}
