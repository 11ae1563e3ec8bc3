/*
 * Derives a device name from the INF manufacturer chain. It reads the Manufacturer section, takes
 * the section named by each non-empty line, and returns the key of the first line in that models
 * section with a non-null key. Section names are compared case-insensitively, and a missing link
 * anywhere in the chain falls through to an empty string.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis.DeviceNameAnalyzers
{
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

    public class ManufacturerAnalyzer : IDeviceNameAnalyzer
    {
        private const string ManufacturerSection = "Manufacturer";

        private readonly List<IRawInfSection> _rawInfSections;

        public ManufacturerAnalyzer(IEnumerable<IRawInfSection> rawInfSections)
        {
            _rawInfSections = new List<IRawInfSection> (rawInfSections);
        }

        public string DefineDeviceName()
        {
            IRawInfSection manufacturerSection = GetSection(ManufacturerSection);
            if (manufacturerSection == null)
            {
                return string.Empty;
            }
            foreach (IRawInfLine line in manufacturerSection.Lines)
            {
                if (string.IsNullOrEmpty(line.Text))
                {
                    continue;
                }
                // Only the text before the first comma names the models section, so
                // "Vendor,NTamd64" looks up the section "Vendor".
                string manufacturerSectionName = line.Text.Split(',')[0];
                IRawInfSection currentManufacturerSection = GetSection(manufacturerSectionName);
                if (currentManufacturerSection != null && currentManufacturerSection.Lines.Any())
                {
                    foreach (IRawInfLine modelsLine in currentManufacturerSection.Lines)
                    {
                        // The key is field 0 of the line, and the first non-null key in the first
                        // usable models section wins.
                        string key = modelsLine.Key;
                        if (key != null)
                        {
                            return key;
                        }
                    }
                }
            }
            return string.Empty;
        }

        private IRawInfSection GetSection(string sectionName)
        {
            // Upper-casing both sides makes "manufacturer" match "Manufacturer"; SingleOrDefault
            // throws if two sections differ only by case.
            return _rawInfSections.SingleOrDefault(section => section.Name.ToUpperInvariant() == sectionName.ToUpperInvariant());
        }
    }
}
