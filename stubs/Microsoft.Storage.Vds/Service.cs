// Stand-in for Microsoft.Storage.Vds.Service (IVdsService) of the VDS interop library: an in-memory
// service whose providers and disks without a pack a test adds with Add and AddUnallocated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Storage.Vds
{
    public class Service : IDisposable
    {
        private readonly List<Provider> _providers = new List<Provider>();
        private readonly List<Disk> _unallocatedDisks = new List<Disk>();

        public string Version { get; set; } = "1.0";

        public uint Flags { get; set; }

        public Collection<Provider> Providers => new Collection<Provider>(_providers);

        public Collection<Disk> UnallocatedDisks => new Collection<Disk>(_unallocatedDisks);

        public void Add(Provider provider)
        {
            provider.Service = this;
            _providers.Add(provider);
        }

        public void AddUnallocated(Disk disk)
        {
            disk.Pack = null;
            _unallocatedDisks.Add(disk);
        }

        /// <summary>
        /// Does nothing here, whereas the real call makes VDS refresh its view of disks and
        /// volumes.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Returns at once, whereas the real call blocks until the service has finished starting
        /// up.
        /// </summary>
        public void WaitForServiceReady()
        {
        }

        /// <summary>count letters from firstLetter on; a letter is used when a volume has it.</summary>
        public DriveLetterProperties[] QueryDriveLetters(char firstLetter, uint count)
        {
            var used = new HashSet<char>(AllVolumes().Select(v => char.ToUpperInvariant(v.DriveLetter)));
            return Enumerable.Range(0, (int)count)
                .Select(i => (char)(firstLetter + i))
                .Select(letter => new DriveLetterProperties { Letter = letter, Used = used.Contains(char.ToUpperInvariant(letter)) ? 1 : 0 })
                .ToArray();
        }

        public void Dispose()
        {
        }

        internal IEnumerable<Pack> AllPacks()
        {
            return _providers.OfType<SoftwareProvider>().SelectMany(p => p.PackList);
        }

        internal IEnumerable<Volume> AllVolumes()
        {
            return AllPacks().SelectMany(p => p.VolumeList);
        }

        internal Disk FindDisk(Guid diskId)
        {
            return _unallocatedDisks.Concat(AllPacks().SelectMany(p => p.DiskList)).FirstOrDefault(d => d.Id == diskId)
                ?? throw new VdsException("No disk " + diskId);
        }

        internal void RemoveUnallocated(Disk disk)
        {
            _unallocatedDisks.Remove(disk);
        }
    }
}
