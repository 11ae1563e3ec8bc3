/*
 * Wraps one INF line from the SetupApi wrapper. Every property and method reads from the wrapped
 * InfLine on each call instead of caching, then calls ThrowIfError to turn a wrapper error into an
 * exception.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    using System.Diagnostics.CodeAnalysis;
    using SetupApiWrapper;

    public class RawInfLine : RawInfItemBase, IRawInfLine
    {
        public RawInfLine(InfLine infLine)
            : base(infLine)
        {
        }

        public string Text
        {
            get
            {
                string result = GetInfItem<InfLine>().GetLineText();
                ThrowIfError();
                return result;
            }
        }

        public string Key
        {
            get
            {
                // The key is read as string field 0; analyzers treat a null key as a line without
                // one.
                return GetStringFieldValue(0);
            }
        }

        public int FieldCount
        {
            get
            {
                int result = GetInfItem<InfLine>().GetFieldCount();
                ThrowIfError();
                return result;
            }
        }

        /// <summary>
        /// Field indexes go straight to the wrapper; Key is the same call with index 0.
        /// </summary>
        public string GetStringFieldValue(int field)
        {
            string result = GetInfItem<InfLine>().GetString(field);
            ThrowIfError();
            return result;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "integer", Justification = "What's wrong?")]
        public int GetIntegerFieldValue(int field)
        {
            int result = GetInfItem<InfLine>().GetInteger(field);
            ThrowIfError();
            return result;
        }
    }
}
