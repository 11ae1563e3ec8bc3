// Stand-in for the fault types of VMware's vim25 SOAP client (VimApi): plain classes; a fault
// raised by a call reaches the caller as a SoapException whose detail names the fault's type.
namespace VimApi
{
    public class MethodFault : DynamicData
    {
        public LocalizedMethodFault faultCause;
        public LocalizableMessage[] faultMessage;
    }

    public class LocalizedMethodFault : DynamicData
    {
        public MethodFault fault;
        public string localizedMessage;
    }

    public class VimFault : MethodFault
    {
    }

    public class FileFault : VimFault
    {
        public string file;
    }

    public class FileAlreadyExists : FileFault
    {
    }

    public class FileNotFound : FileFault
    {
    }

    public class InvalidState : VimFault
    {
    }

    public class InvalidPowerState : InvalidState
    {
        public VirtualMachinePowerState requestedState;
        public bool requestedStateSpecified;
        public VirtualMachinePowerState existingState;
    }

    public class InvalidLogin : VimFault
    {
    }

    public class NotAuthenticated : MethodFault
    {
    }

    public class ManagedObjectNotFound : MethodFault
    {
        public ManagedObjectReference obj;
    }

    public class DuplicateName : VimFault
    {
        public string name;
    }
}
