namespace Replay.Common.Implementation.Storage
{
    #region

    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Runtime.InteropServices;

    using Replay.Common.Contracts.Storage; // For VdsException

    using Replay.Localization;
    using Replay.Localization.Base.Contracts;

    #endregion

    public static class VdsErrors
    {
        public static bool IsVdsError(int errorCode)
        {
            var uErrorCode = (uint)errorCode;
            return Enum.GetName(typeof(VdsErrorCodes), uErrorCode) != null;
        }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Hresult", Justification = "This error code is a special type of error code represented by the HRESULT typedef in C.  The name stands.")]
        public static string HresultToString(int errorCode)
        {
            var uErrorCode = (uint)errorCode;
            if (IsVdsError(errorCode))
            {
                return ((VdsErrorCodes)uErrorCode).ToString();
            }
            if (errorCode == 0)
            {
                return null;
            }
            var message = new Win32Exception(errorCode).Message;
            return string.IsNullOrEmpty(message) ? string.Format(CultureInfo.InvariantCulture, "HRESULT 0x{0:x}", uErrorCode) : message;
        }
        
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "I think it makes the code clearer, and this isn't performance critical code")]
        public static VdsException CreateVdsException(Exception exception)
        {
            if (exception is Microsoft.Storage.Vds.VdsException)
            {
                return CreateVdsException((Microsoft.Storage.Vds.VdsException)exception);
            }
            if (exception is COMException)
            {
                return CreateVdsException((COMException)exception);
            }
            return CreateVdsException(exception.Message, 0, exception);
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "This method is only to be used for exceptions reported by the VDS wrapper")]
        public static VdsException CreateVdsException(Microsoft.Storage.Vds.VdsException vdsException)
        {
            if (vdsException.InnerException is COMException)
            {
                return CreateVdsException(vdsException.Message, ((COMException)vdsException.InnerException).ErrorCode, vdsException);
            }
            return new VdsException(vdsException.Message, vdsException);
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "This method is only to be used for COM exceptions reported by the VDS wrapper")]
        public static VdsException CreateVdsException(COMException comException)
        {
            return new VdsException(comException.Message, comException.ErrorCode, comException);
        }

        public static VdsException CreateVdsException(string message, int errorCode, Exception innerException)
        {
            if (string.IsNullOrEmpty(message))
            {
                message = HresultToString(errorCode);
            }
            else
            {
                message = SafeFormatter.Format(
                    StorageLocalization.Culture,
                    StorageLocalization.VdsExceptionMessageString,
                    message,
                    HresultToString(errorCode));
            }
            return new VdsException(message, errorCode, innerException);
        }
    }
}
