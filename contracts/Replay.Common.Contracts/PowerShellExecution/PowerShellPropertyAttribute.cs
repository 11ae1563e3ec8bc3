using System;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Names the PowerShell object property a .NET property is filled from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PowerShellPropertyAttribute : Attribute
    {
        public PowerShellPropertyAttribute(string powerShellPropertyName)
        {
            PowerShellPropertyName = powerShellPropertyName;
        }

        public string PowerShellPropertyName { get; }
    }
}
