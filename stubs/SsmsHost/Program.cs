// A stand-in for SQL Server Management Studio, which can't run here: it loads the add-in as the
// studio does and answers only the members the add-in calls. It is no part of Prirorex.

#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Castle.DynamicProxy;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

#endregion

namespace SsmsHost
{
    /// <summary>
    /// The host's objects, each a proxy that this one interceptor answers.
    /// </summary>
    public class Host : IInterceptor
    {
        private readonly ProxyGenerator _generator = new ProxyGenerator();
        private readonly Dictionary<object, string> _buttonTexts = new Dictionary<object, string>();
        private readonly Dictionary<string, Func<IInvocation, object>> _members;

        public readonly DTE2 Dte;
        public readonly AddIn AddIn;

        /// <summary>
        /// Every line printed, for the tests.
        /// </summary>
        public readonly List<string> Output = new List<string>();

        public Host(string version, string progId)
        {
            Dte = Make<DTE2>();
            AddIn = Make<AddIn>();
            _members = new Dictionary<string, Func<IInvocation, object>>
            {
                { "AddIn.get_DTE", call => Dte },
                { "AddIn.get_ProgID", call => progId },
                { "DTE2.get_Version", call => version },
                { "DTE2.get_Commands", call => Make<Commands2>() },
                { "DTE2.get_CommandBars", call => Make<CommandBars>() },
                { "DTE2.get_ItemOperations", call => Make<ItemOperations>() },
                { "_CommandBars.get_Item", call => Make<CommandBar>() },
                { "CommandBar.get_Controls", call => Make<CommandBarControls>() },
                { "CommandBarControls.get_Item", call => Make<CommandBarPopup>() },
                { "CommandBarPopup.get_CommandBar", call => Make<CommandBar>() },
                { "Commands2.AddNamedCommand2", call => AddNamedCommand2(progId + "." + call.Arguments[1], (string)call.Arguments[2], call.Arguments[3]) },
                { "Command.AddControl", call => Print("menu item Tools > " + _buttonTexts[call.Proxy]) },
                { "ItemOperations.OpenFile", call => Print("opened " + call.Arguments[0] + ": " + File.ReadAllText((string)call.Arguments[0])) },
            };
        }

        /// <summary>
        /// Connects the add-in at startup, runs each command as a menu click does, then shuts down.
        /// </summary>
        public void Run(object addIn, params string[] commands)
        {
            IDTExtensibility2 extension = (IDTExtensibility2)addIn;
            Array custom = new object[0];
            extension.OnConnection(Dte, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
            extension.OnStartupComplete(ref custom);

            foreach (string command in commands)
            {
                vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                object text = null, variantIn = null, variantOut = null;
                bool handled = false;
                ((IDTCommandTarget)addIn).QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
                ((IDTCommandTarget)addIn).Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
                Print(command + ": status " + status + ", handled " + handled);
            }

            extension.OnBeginShutdown(ref custom);
            extension.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        public void Intercept(IInvocation call)
        {
            Func<IInvocation, object> answer;
            string member = call.Method.DeclaringType.Name + "." + call.Method.Name;
            if (!_members.TryGetValue(member, out answer))
            {
                throw new NotSupportedException(member);
            }
            call.ReturnValue = answer(call);
        }

        private Command AddNamedCommand2(string name, string buttonText, object tooltip)
        {
            Print("command " + name + ": " + buttonText + " (" + tooltip + ")");
            Command command = Make<Command>();
            _buttonTexts[command] = buttonText;
            return command;
        }

        private T Make<T>()
        {
            return (T)_generator.CreateInterfaceProxyWithoutTarget(typeof(T), this);
        }

        /// <summary>
        /// Prints the line; null stands for what a void member returns.
        /// </summary>
        private object Print(string line)
        {
            Output.Add(line);
            Console.WriteLine(line);
            return null;
        }
    }

    public static class Program
    {
        /// <summary>
        /// SsmsHost VERSION ADDIN [COMMAND]: ADDIN is a .AddIn registration, as SSMS 2012 and 2014
        /// read them, or a ProgID whose class is in the assembly of its namespace, as SSMS 2008
        /// creates it.
        /// </summary>
        public static void Main(string[] args)
        {
            string progId = args[1];
            object addIn;

            if (progId.EndsWith(".AddIn", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> registration = XElement.Load(progId).Descendants().ToDictionary(e => e.Name.LocalName, e => e.Value);
                progId = registration["FullClassName"];
                addIn = Activator.CreateInstanceFrom(registration["Assembly"], progId).Unwrap();
            }
            else
            {
                addIn = Activator.CreateInstance(Type.GetType(progId + ", " + progId.Remove(progId.LastIndexOf('.')), true));
            }

            new Host(args[0], progId).Run(addIn, args.Skip(2).ToArray());
        }
    }
}
