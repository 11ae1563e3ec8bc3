namespace Replay.Common.Implementation.Storage
{
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.Runtime.InteropServices;
   using System.Security.Cryptography;
   using System.Text.RegularExpressions;
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Contracts.Win32Api.NativeTypes;
   using Replay.Logging;

   /// <summary>
   /// Base for physical-disk descriptions. All state is gathered once, in the constructor, through
   /// CollectDiskInformation, so later reads of geometry, layout and identity never go back to the
   /// device.
   /// </summary>
   public abstract class DiskInfoBase : IDiskInfo
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      #region Constructors

      /// <summary>
      ///   Initializes a new instance of the <see cref="DiskInfoBase" /> class.
      /// </summary>
      /// <param name="deviceName">
      ///   Name of the volume device.
      /// </param>
      /// <param name="win32">
      ///   An object to use for issuing Win32 API calls.
      /// </param>
      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "This allows derived classes to initialize their data structures without having to repeate code in constructors")]
      protected DiskInfoBase(string deviceName, IWin32 win32)
      {
         // Name and Win32 must be assigned before CollectDiskInformation runs, because it and any
         // override read both of them.
         Name = deviceName;
         Win32 = win32;
         // Virtual call from the constructor: an override runs before the derived constructor
         // body, so derived fields set there are not yet initialized.
         CollectDiskInformation();
      }

      #endregion

      #region Properties

      /// <inheritdoc />
      public abstract bool IsDynamic { get; set; }

      #endregion

      #region IDiskInfo Members

      /// <inheritdoc />
      public Guid Id { get; protected set; }

      public string Name { get; protected set; }

      public uint Number { get; protected set; }

      /// <inheritdoc />
      public ulong Capacity
      {
         get
         {
            return DiskGeometryInfo.Capacity;
         }
      }

      /// <inheritdoc />
      public ulong BytesPerSector
      {
         get
         {
            return DiskGeometryInfo.BytesPerSector;
         }
      }

      /// <inheritdoc />
      public MediaType MediaType { get; protected set; }

      /// <inheritdoc />
      public PartitionStyle PartitionStyle { get; protected set; }

      /// <inheritdoc />
      public DiskLayoutInfo DiskLayoutInfo { get; protected set; }

      /// <inheritdoc />
      public DiskGeometryInfo DiskGeometryInfo { get; protected set; }

      /// <inheritdoc />
      public Replay.Common.Contracts.Metadata.Storage.StorageBusType BusType { get; set; }

      /// <inheritdoc />
      public uint Signature { get; private set; }

      /// <inheritdoc />
      public bool IsReadOnly
      {
         get
         {
            // Queried on every read rather than cached, so the value follows the disk's current
            // attributes.
            return Win32.GetDiskAttributes(Name).HasFlag(DiskAttributes.DISK_ATTRIBUTE_READ_ONLY);
         }
      }

      /// <inheritdoc />
      public bool IsOnline
      {
         get
         {
            return !Win32.GetDiskAttributes(Name).HasFlag(DiskAttributes.DISK_ATTRIBUTE_OFFLINE);
         }
      }

      #endregion

      #region Protected Properties

      /// <summary>
      ///   Object to use for issuing Win32 API calls.
      /// </summary>
      protected IWin32 Win32 { get; set; }

      #endregion

      #region Overridden Methods

      /// <summary>
      ///   Collects the volume information.
      /// </summary>
      /// <remarks>
      ///   This function is marked as virtual and not as protected + abstract, so that derived classes may use an easily identifiable function, for when they need custom collection rules.
      ///   If you create your own collection function, please make sure that when Win32 method fails, you should throw <see cref="Win32ApiFailedException" />.
      /// </remarks>
      [SuppressMessage(
         "Microsoft.Naming",
         "CA2204:Literals should be spelled correctly",
         MessageId = "CollectDiskInformation",
         Justification = "It's a debug message; I want actual method names in it")]
      protected virtual void CollectDiskInformation()
      {
         try
         {
            // Geometry comes first: MediaType is taken from it and Capacity and BytesPerSector
            // read it for the rest of the object's life.
            DiskGeometryInfo = this.Win32.GetDiskGeometryInformation(this.Name);
            MediaType = DiskGeometryInfo.MediaType;
            // Throws ArgumentException, not Win32ApiFailedException, when Name has no
            // PhysicalDrive number, so that failure escapes the catch below.
            Number = ExtractDiskNumber();

            DiskLayoutInfo = Win32.GetDiskLayoutInformationEx(Name);
            // A null layout is treated as a raw disk; Id and Signature are left at their defaults
            // in that case.
            if (DiskLayoutInfo != null)
            {
               if (DiskLayoutInfo.PartitionStyle == PartitionStyle.Mbr)
               {
                  // The cast is not checked; a layout reporting Mbr is expected to be a
                  // DiskLayoutInfoMbr.
                  Signature = (DiskLayoutInfo as DiskLayoutInfoMbr).Signature;
                  Id = CalculateIdMbr(Signature);
               }
               else if (DiskLayoutInfo.PartitionStyle == PartitionStyle.Gpt)
               {
                  Id = CalculateIdGpt((DiskLayoutInfo as DiskLayoutInfoGpt).DiskId);
               }

               // Styles other than Mbr and Gpt are copied as reported but leave Id empty.
               PartitionStyle = DiskLayoutInfo.PartitionStyle;
            }
            else
            {
               PartitionStyle = PartitionStyle.Raw;
               DiskLayoutInfo = new DiskLayoutInfo();
               DiskLayoutInfo.PartitionStyle = PartitionStyle.Raw;
            }

            BusType = Win32.GetDeviceControllerBusType(Name);
         }
         catch (Win32ApiFailedException ex)
         {
            // Are you trying to get information about the device before it's available? The collection procedure should be tolerant for failures, because they can bring the whole RS down.
            _logger.TraceException(ex, "CollectDiskInformation has thrown an exception");
            // On failure the object stays usable with unknown media, zeroed geometry (Capacity and
            // BytesPerSector read 0) and an empty layout; properties set earlier in the try keep
            // their values.
            MediaType = MediaType.MediaTypeUnknown;
            DiskGeometryInfo = default(DiskGeometryInfo);
            DiskLayoutInfo = new DiskLayoutInfo();
         }
      }

      #endregion

      #region Internal Methods

      /// <summary>
      /// MBR disks have only a 32-bit signature, so it is hashed with MD5 to fill all 16 bytes of a
      /// Guid. The same signature always yields the same Id.
      /// </summary>
      protected static Guid CalculateIdMbr(uint diskSignature)
      {
         using (var md5 = MD5.Create())
         {
            // BitConverter uses the machine's byte order, which on Windows is little-endian.
            byte[] buffer = BitConverter.GetBytes(diskSignature);
            var hash = md5.ComputeHash(buffer);
            var newGuid = new Guid(hash);

            return newGuid;
         }
      }

      /// <summary>
      /// GPT disks already carry a Guid, which is used unchanged as the Id.
      /// </summary>
      protected static Guid CalculateIdGpt(Guid diskId)
      {
         return diskId;
      }

      protected virtual uint ExtractDiskNumber()
      {
         uint num = 0;

         // Matches anywhere in the name, ignoring case; for example "\\.\PhysicalDrive3" gives 3.
         Regex regEx = new Regex(@"PhysicalDrive(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
         var match = regEx.Match(Name);

         // TryParse also fails when the digits overflow a uint.
         if (!match.Success || !uint.TryParse(match.Groups[1].Value, out num))
         {
            throw new ArgumentException(StorageLocalization.InvalidDiskNameFormat);
         }

         return num;
      }

      #endregion
   }
}
