/*
 * Acts as an add-in entry point that picks one of two inner Connect implementations when the host
 * connects, based on whether the host's DTE version string starts with "2007". After that it
 * forwards every lifecycle and command call to that inner object. _transfer is the only state
 * shared between calls. Until OnConnection assigns it, the other lifecycle methods do nothing.
 * Command calls reach the inner object only if it also implements IDTCommandTarget.
 */
#region Using

using System;

using Extensibility;
using EnvDTE;
using EnvDTE80;

#endregion

namespace Prirorex.ForSQL08Transfer
{
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        /// <summary>
        /// Holds the inner add-in chosen in OnConnection; every forwarding method below reads it.
        /// </summary>
        private IDTExtensibility2 _transfer = null;

        #region Constructor

        public Connect()
        {
        }

        #endregion

        #region IDTExtensibility2 members

        public void OnConnection(object application,
            ext_ConnectMode connectMode,
            object addInInst,
            ref Array custom)
        {
            _addInInstance = (AddIn)addInInst;
            _applicationObject = (DTE2)_addInInstance.DTE;

            // Any version string that does not start with "2007" takes the ForKilimanjaro branch,
            // including unexpected values.
            if (_applicationObject.Version.StartsWith("2007"))
            {
                _transfer = new Prirorex.ForKatmai.Connect();
            }
            else
            {
                _transfer = new Prirorex.ForKilimanjaro.Connect();
            }

            // Passes the host's arguments straight through, with custom by reference, so the inner
            // add-in receives exactly what the host supplied.
            _transfer.OnConnection(application, connectMode, addInInst, ref custom);
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            // Covers calls that arrive before OnConnection has set _transfer.
            if (_transfer != null)
            {
                _transfer.OnDisconnection(disconnectMode, ref custom);
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
            if (_transfer != null)
            {
                _transfer.OnAddInsUpdate(ref custom);
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            if (_transfer != null)
            {
                _transfer.OnStartupComplete(ref custom);
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            if (_transfer != null)
            {
                _transfer.OnBeginShutdown(ref custom);
            }
        }

        #endregion

        #region IDTCommandTarget members

        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled)
        {
            // The as cast yields null instead of throwing when the inner add-in lacks command
            // support; Handled and VariantOut then stay as the host passed them.
            IDTCommandTarget target = _transfer as IDTCommandTarget;
            if (target != null)
            {
                target.Exec(CmdName, ExecuteOption, ref VariantIn, ref VariantOut, ref Handled);
            }
        }

        public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText)
        {
            // As in Exec, when there is no command target, StatusOption and CommandText are left
            // unchanged.
            IDTCommandTarget target = _transfer as IDTCommandTarget;
            if (target != null)
            {
                target.QueryStatus(CmdName, NeededText, ref StatusOption, ref CommandText);

            }
        }

        #endregion
    }
}
