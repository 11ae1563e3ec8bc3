/*
 * Opens an INF file through the SetupApi wrapper and eagerly builds a RawInfSection for every
 * section it lists. Sections are enumerated by index until the wrapper reports no more items, and
 * every section shares the same open InfFile handle.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using SetupApiWrapper;

    public class RawInfFile : RawInfItemBase, IRawInfFile, IDisposable
    {
        /// <summary>
        /// EnumSection returns this value once the index runs past the last section, which ends the
        /// loop.
        /// </summary>
        private const uint NoMoreItemsError = 0x80070103;

        private readonly List<IRawInfSection> _sections = new List<IRawInfSection>();

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Don't worry, the parent class will dispose it.")]
        public RawInfFile(string filePath)
            : base(new InfFile(filePath))
        {
            // Open reports failure through this ref value, which is checked right away so no
            // sections are read from a file that did not open.
            uint errorCode = 0;
            GetInfItem<InfFile>().Open(ref errorCode);
            ThrowIfError((int)errorCode);
            CollectSections();
        }

        public IEnumerable<IRawInfSection> Sections
        {
            get
            {
                return _sections;
            }
        }

        private void CollectSections()
        {
            InfFile rawInfFile = GetInfItem<InfFile>();
            uint errorCode = 0;
            string sectionName = null;

            // Despite its name, errorCode is the section index passed to EnumSection, starting at
            // 0.
            while (rawInfFile.EnumSection(errorCode, ref sectionName) != NoMoreItemsError)
            {
                ThrowIfError();
                RawInfSection rawInfSection = new RawInfSection(sectionName, rawInfFile);
                _sections.Add(rawInfSection);
                // Advances to the next section index.
                errorCode++;
            }
        }
    }
}
