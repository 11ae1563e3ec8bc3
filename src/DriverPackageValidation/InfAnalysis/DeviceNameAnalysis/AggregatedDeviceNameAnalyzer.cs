/*
 * Combines several device-name analyzers into one by asking each in the order it was added and
 * returning the first non-empty name. If none yields a name, the result is an empty string.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Replay.Common.Contracts.BootCdBuilder.Exceptions;

    /// <summary>
    /// Implements the same interface as its members, so callers cannot tell it apart from a single
    /// analyzer.
    /// </summary>
    public class AggregatedDeviceNameAnalyzer : IDeviceNameAnalyzer
    {
        private readonly ICollection<IDeviceNameAnalyzer> _analyzers;

        public AggregatedDeviceNameAnalyzer()
        {
            _analyzers = new Collection<IDeviceNameAnalyzer>();
        }

        public void AddAnalyzer(IDeviceNameAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException("analyzer");
            }
            _analyzers.Add(analyzer);
        }

        public string DefineDeviceName()
        {
            // An InfParsingException from any analyzer ends the whole search, so later analyzers
            // are not tried and the result is empty.
            try
            {
                foreach (IDeviceNameAnalyzer analyzer in _analyzers)
                {
                    string result = analyzer.DefineDeviceName();
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
            }
            catch (InfParsingException)
            {
            }
            return string.Empty;
        }
    }
}
