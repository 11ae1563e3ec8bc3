/*
 * Finds a device name by scanning INF sections in order for a line keyed DisplayName and returning
 * the text of the first non-empty one. An InfParsingException while reading a section skips only
 * that section.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis.DeviceNameAnalyzers
{
    using System.Collections.Generic;
    using System.Linq;

    using Replay.Common.Contracts.BootCdBuilder.Exceptions;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

    public class DisplayNameAnalyzer : IDeviceNameAnalyzer
    {
        private const string DeviceNameKey = "DisplayName";

        private readonly List<IRawInfSection> _rawInfSections;

        public DisplayNameAnalyzer(IEnumerable<IRawInfSection> rawInfSections)
        {
            // Copies the sequence once, so a lazily built input is enumerated only at
            // construction.
            _rawInfSections = new List<IRawInfSection>(rawInfSections);
        }

        public string DefineDeviceName()
        {
            foreach (var section in _rawInfSections)
            {
                try
                {
                    // SingleOrDefault throws InvalidOperationException when a section holds two
                    // DisplayName lines, and that exception is not caught here.
                    IRawInfLine displayNameLine =
                        section.Lines.SingleOrDefault(line => line.Key == DeviceNameKey);
                    if (displayNameLine != null && !string.IsNullOrEmpty(displayNameLine.Text))
                    {
                        return displayNameLine.Text;
                    }
                }
                catch (InfParsingException)
                {
                }
            }
            // Reached when no section has a non-empty DisplayName, including when there are no
            // sections.
            return string.Empty;

        }
    }
}
