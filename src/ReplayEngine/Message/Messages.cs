namespace Replay.Common.Implementation.ReplayEngine.Message
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Message Types
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// No message
        /// </summary>
        None = 0,

        /// <summary>
        /// Mount volume
        /// </summary>
        MountVolume = 1200,

        /// <summary>
        /// Read some data
        /// </summary>
        ReadData = 1201,

        /// <summary>
        /// Unmount
        /// </summary>
        UnmountVolume = 1202,

        /// <summary>
        /// Base Roll up
        /// </summary>
        BaseRollup = 1203,

        /// <summary>
        /// Incremental rollup
        /// </summary>
        IncrementalRollup = 1204,

        /// <summary>
        /// write data
        /// </summary>
        WriteData = 1205,

        /// <summary>
        /// send modified blocks
        /// </summary>
        SendModifiedBlocks = 1206,

        /// <summary>
        /// read file system metadata
        /// </summary>
        ReadFileSystemMetadata = 1207
    }

    /// <summary>
    /// Empty Message
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct EmptyMessage
    {
        /// <summary>
        /// Padding
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Padding;
    }

    /// <summary>
    /// Get Modified Blocks message
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct GetModifiedBlocks
    {
        /// <summary>
        /// Number of blocks
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint BlockCount;

        /// <summary>
        /// Whether to restart
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public bool Restart;

        /// <summary>
        /// Padding
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Padding;
    }

    /// <summary>
    /// Mount Volume Image Message
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct MountVolumeImage
    {
        /// <summary>
        /// Volume Number
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint Number;

        /// <summary>
        /// Length of identifier
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint IdLength;

        /// <summary>
        /// Flags
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ushort Flags;

        /// <summary>
        /// Start Number
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint StartNumber;

        /// <summary>
        /// Padding
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Padding;
    }

    /// <summary>
    /// Read File System Metadata Messages
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct ReadFileSystemMetadata
    {
        /// <summary>
        /// Version
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint Version;

        /// <summary>
        /// Size
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint Size;

        /// <summary>
        /// Padding
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Padding;
    }

    /// <summary>
    /// Read Or Write Messages
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nah")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Name is appropriate in this case.")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is how it's declared for P/Invoke")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "The field names come from unmanaged code")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct ReadOrWrite
    {
        /// <summary>
        /// Byte offset into the file
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ulong ByteOffset;

        /// <summary>
        /// Length of the data to read or write.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public uint ByteLength;

        /// <summary>
        /// Padding
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24, ArraySubType = UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public byte[] Padding;
    }

    /// <summary>
    /// Modified Block message
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "I am not going to compare it")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "This is a Win32 API interop struct; I can't change its layout")]
    public struct ModifiedBlock
    {
        /// <summary>
        /// Start
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ulong Start;

        /// <summary>
        /// Size
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a native structure declaration; deal with it")]
        public ulong Size;
    }
}
