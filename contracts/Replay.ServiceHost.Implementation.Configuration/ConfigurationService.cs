/*
 * Keeps each named setting as a DataContract XML file in one directory, returning a
 * caller-supplied default while no file exists. Reads and writes share one lock, so this instance
 * never reads a file while it is being rewritten.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.ServiceHost.Implementation.Configuration
{
    /// <summary>
    /// Keeps each setting as a DataContract XML file, &lt;directory&gt;/&lt;setting name&gt;.xml.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private readonly object _lock = new object();
        private readonly string _directory;

        public ConfigurationService(string directory)
        {
            _directory = directory;
        }

        public T ReadSingleSettingOrDefault<T>(string settingName, Func<T> defaultValue)
        {
            string path = GetSettingPath(settingName);
            lock (_lock)
            {
                if (!File.Exists(path))
                {
                    // The default is built on each such read and is not written back, so the file
                    // stays absent.
                    return defaultValue();
                }

                using (var stream = File.OpenRead(path))
                {
                    // The file is read as T, so it must hold the type it was written as.
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
                }
            }
        }

        public void WriteSingleSetting<T>(string settingName, T value)
        {
            string path = GetSettingPath(settingName);
            lock (_lock)
            {
                // Creates the directory on first write; when it already exists this does nothing.
                Directory.CreateDirectory(_directory);
                // File.Create truncates an existing file, so the new value replaces the old one.
                using (var stream = File.Create(path))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(stream, value);
                }
            }
        }

        private string GetSettingPath(string settingName)
        {
            // For example, directory "cfg" and name "Mail" give "cfg/Mail.xml" (with the
            // platform's separator).
            return Path.Combine(_directory, settingName + ".xml");
        }
    }
}
