/*
 * Reads an Azure management error body, given as XML, into a WindowsAzureErrorResponse. It
 * searches the whole document for the Code and Message elements in the Windows Azure XML
 * namespace. The code text is mapped to the WindowsAzureErrorCode enum, and the message text is
 * kept verbatim.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Errors
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Errors;

    public static class WindowsAzureErrorResponseParser
    {
        private const string Code = "Code";
        private const string Message = "Message";

        public static WindowsAzureErrorResponse Parse(string xmlContent)
        {
            XDocument xDocument = XDocument.Parse(xmlContent);
            XName codeName = XName.Get(Code, "http://schemas.microsoft.com/windowsazure");
            XName messageName = XName.Get(Message, "http://schemas.microsoft.com/windowsazure");

            // XDocument.Parse throws on malformed XML, and Single() throws when an element is
            // missing or appears more than once. Either way an unexpected error body surfaces as
            // an exception instead of a partial result.
            XElement codeElement = xDocument.Descendants(codeName).Single();
            XElement messageElement = xDocument.Descendants(messageName).Single();

            return new WindowsAzureErrorResponse
            {
                ErrorCode = ParseEnumValue(codeElement.Value),
                ErrorMessage = messageElement.Value,
            };
        }

        /// <summary>
        /// Matches the code text against WindowsAzureErrorCode member names, ignoring case. Text
        /// that cannot be parsed maps to NotExtracted instead of failing the whole parse.
        /// </summary>
        private static WindowsAzureErrorCode ParseEnumValue(string value)
        {
            WindowsAzureErrorCode errorCode;
            bool success = Enum.TryParse(value, true, out errorCode);

            if (!success)
            {
                return WindowsAzureErrorCode.NotExtracted;
            }

            return errorCode;
        }
    }
}
