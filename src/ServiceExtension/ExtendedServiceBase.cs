using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Replay.Common.Implementation.Win32Api;

namespace Replay.Common.Implementation.ServiceExtension
{
    /// <summary>
    /// Service base that reaches into private ServiceBase fields by reflection so it can accept the
    /// pre-shutdown control and report its own state to the SCM.
    /// </summary>
    public class ExtendedServiceBase : ServiceBase
    {
        /// <summary>
        /// SERVICE_CONTROL_PRESHUTDOWN; ServiceBase has no handler for it, so it arrives through
        /// OnCustomCommand.
        /// </summary>
        public const int ServiceControlPreShutdown = 0x0000000f;

        protected static readonly TimeSpan StatusUpdateInterval = new TimeSpan(0, 0, 5);
        protected static readonly TimeSpan RequestTimeOnStatusUpdate = new TimeSpan(0, 0, 20);

        /// <summary>
        /// Reads the private handle ServiceBase uses for SetServiceStatus; throws if the framework
        /// has no field of that name.
        /// </summary>
        private IntPtr StatusHandle
        {
            get
            {
                const string statusThresholdFieldName = "statusHandle";
                FieldInfo field = typeof(ServiceBase).GetField(statusThresholdFieldName, BindingFlags.Instance | BindingFlags.NonPublic);

                if (field == null)
                {
                    throw new InvalidOperationException("Unable to get service status handle.");
                }

                return (IntPtr)field.GetValue(this);
            }
        }

        // This function sets the preshutdown control enabled for the service.
        public void EnablePreShutdownControl()
        {
            if (!IsPreShutdownSupported())
            {
                return;
            }

            // Starts from the status ServiceBase already holds, so only the accepted-controls mask
            // changes and the other fields stay as reported.
            object status = GetReflectedServiceStatus();

            FieldInfo cascadeField = status.GetType().GetField("controlsAccepted");
            int controlsAccepted = (int)cascadeField.GetValue(status);

            // SERVICE_ACCEPT_PRESHUTDOWN
            controlsAccepted |= 256;
            cascadeField.SetValue(status, controlsAccepted);

            // 64 bytes is enough for the seven 32-bit fields of the status structure.
            IntPtr pStatus = Marshal.AllocHGlobal(64);

            try
            {
                Marshal.StructureToPtr(status, pStatus, false);
                // The SCM is told first; the reflected copy is stored back only after the call
                // succeeds, so a failure leaves ServiceBase's view unchanged.
                if (!NativeMethods.SetServiceStatus(StatusHandle, pStatus))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // ServiceBase keeps the struct by value, so the modified copy must be written back
                // or the next status report would drop the flag.
                SetReflectedServiceStatus(status);
            }
            finally
            {
                // Freed on both success and failure paths.
                Marshal.FreeHGlobal(pStatus);
            }
        }

        /// <summary>
        /// Instructs Windows SCM to change the service state
        /// </summary>
        /// <param name="stateCode">The new value for the current service state field.</param>
        /// <remarks>
        /// It's mandatory to provide the input values for the service status structure, so service would 
        /// reply to queries if requested.
        /// </remarks>
        public void SetServiceState(int stateCode)
        {
            // The current status supplies all other fields; only currentState is replaced.
            object status = GetReflectedServiceStatus();

            // Change only currentState value of status.
            // Keep all other values like ServiceBase do
            FieldInfo stateCodeField = status.GetType().GetField("currentState");

            if (stateCodeField == null)
            {
                throw new InvalidOperationException("Unable to get current state field info.");
            }

            stateCodeField.SetValue(status, stateCode);

            IntPtr pStatus = Marshal.AllocHGlobal(64);

            try
            {
                Marshal.StructureToPtr(status, pStatus, false);

                // Report before storing, as in EnablePreShutdownControl, so a failed call does not
                // change the stored status.
                if (!NativeMethods.SetServiceStatus(StatusHandle, pStatus))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                SetReflectedServiceStatus(status);
            }
            finally
            {
                Marshal.FreeHGlobal(pStatus);
            }
        }

        protected override void OnCustomCommand(int command)
        {
            // OnPreShutdown runs before the base handler, which still sees the command.
            if (command == ServiceControlPreShutdown)
            {
                OnPreShutdown();
            }

            base.OnCustomCommand(command);
        }

        // This function gets the current status of the service.
        // Structure type is ServiceStatus from System.ServiceProcess.ServiceBase private class.
        // All values for \struct are initialized already except for currentState member.
        private object GetReflectedServiceStatus()
        {
            // status is ServiceBase private data member
            // cannot use ServiceBase.ServiceHandle property because it has "LinkDemand"
            // demand for System.Security.Permissions.SecurityPermission -> attempt to access denied
            const string statusFieldName = "status";

            FieldInfo fi = typeof(ServiceBase).GetField(statusFieldName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (fi == null)
            {
                throw new InvalidOperationException("Unable to get service status.");
            }

            return fi.GetValue(this);
        }

        /// <summary>
        /// Writes the struct copy back into ServiceBase's private status field; needed because the
        /// getter returns a boxed copy.
        /// </summary>
        private void SetReflectedServiceStatus(object value)
        {
            // status is ServiceBase private data member
            // cannot use ServiceBase.ServiceHandle property because it has "LinkDemand"
            // demand for System.Security.Permissions.SecurityPermission -> attempt to access denied
            const string statusFieldName = "status";

            FieldInfo fi = typeof(ServiceBase).GetField(statusFieldName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (fi == null)
            {
                throw new InvalidOperationException("Unable to get service status.");
            }

             fi.SetValue(this, value);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "This method is to be overriden")]
        protected virtual void OnPreShutdown()
        {
            // To be overriden if necessary.
        }

        /// <summary>
        /// Determines whether the current operating system supports all features
        /// required for <see cref="EnablePreShutdownControl"/>.
        /// </summary>
        /// <returns>
        /// True if the current operating system supports all features for
        /// <see cref="EnablePreShutdownControl"/>; false otherwise.
        /// </returns>
        public static bool IsPreShutdownSupported()
        {
            // Pre-shutdown notifications need major version 6 or later; on older systems
            // EnablePreShutdownControl returns without doing anything.
            return Environment.OSVersion.Version.Major >= 6; // Windows Vista or newer.
        }
    }
}
