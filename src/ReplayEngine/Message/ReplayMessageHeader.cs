namespace Replay.Common.Implementation.ReplayEngine.Message
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>The headers on messages between Source and Target.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct ReplayMessageHeader
    {
        /// <summary>The expected magic number.</summary>
        public const uint ExpectedMagicNumber = 0xcdf11e5b;

        /// <summary>The expected MajorVersion.</summary>
        public const ushort ExpectedMajorVersion = 0;

        /// <summary>The expected MinorVersion.</summary>
        public const ushort ExpectedMinorVersion = 4;

        /// <summary>The major version number.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort MajorVersion;

        /// <summary>The minor version number.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort MinorVersion;

        /// <summary>The magic number.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint MagicNumber;

        /// <summary>The command type.</summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint Type;

        /// <summary>
        /// If a response, contains the replay API command status code
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint Status;
    }
}
