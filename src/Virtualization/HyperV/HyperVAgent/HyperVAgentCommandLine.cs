namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
	using Replay.Localization.Base.Contracts;
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;
	using System.Text;

	/// <summary>
	/// Command Line is passed in some formal way between AppCtrl and Agent.
	/// </summary>
	public class HyperVAgentCommandLine
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="HyperVAgentCommandLine"/> class.
		/// </summary>
		public HyperVAgentCommandLine()
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HyperVAgentCommandLine"/> class.
		/// </summary>
		/// <param name="commandLine">Command line parameters.</param>
		public HyperVAgentCommandLine(string[] commandLine)
		{
			this.ParseCommandLine(commandLine);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets port that Hyper-V Agent listens on.
		/// </summary>
		public uint Port { get; set; }

		/// <summary>
		/// Gets or sets port that Hyper-V Agent must use to find available.
		/// </summary>
		public uint FindPortFrom { get; set; }

		#endregion

		/// <summary>
		/// Returns command line for powershell command.
		/// </summary>
		/// <returns>Returns command line for powershell command.</returns>
		public override string ToString()
		{
			// Every public instance property becomes a "/Name "value"" switch, so adding a
			// property changes the command line in both directions.
			Type t = this.GetType();
			PropertyInfo[] properties = t.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			StringBuilder agentCmd = new StringBuilder();
			foreach (PropertyInfo propInfo in properties)
			{
				string name = propInfo.Name;
				// A null property value would throw here; the current uint properties always have
				// a value.
				string value = propInfo.GetValue(this, null).ToString();
				// The value is quoted and the parser strips the quotes, so a value with spaces
				// survives when the shell keeps it as one argument.
				agentCmd.AppendFormat(CultureInfo.InvariantCulture, "/{0} \"{1}\" ", name, value);
			}

			return agentCmd.ToString();
		}

		/// <summary>
		/// Parses command Line and stores values into class instance.
		/// </summary>
		/// <param name="commandLine">Command line parameters.</param>
		private void ParseCommandLine(string[] commandLine)
		{
			// Both switch names and values are upper-cased before matching, so switches match in
			// any case and string properties receive upper-case values.
			commandLine = commandLine.Select(x => x.ToUpperInvariant()).ToArray();

			Type t = this.GetType();
			PropertyInfo[] properties = t.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo propInfo in properties)
			{
				string name = propInfo.Name;
				string parName = string.Format(CultureInfo.InvariantCulture, "/{0}", name);
				int parIndex = Array.IndexOf(commandLine, parName.ToUpperInvariant());

				// An absent switch leaves the property at its default, zero for the uint ports.
				if (parIndex == -1)
				{
					// Command Line does not have this parameter.
					continue;
				}

				if (parIndex == commandLine.Length - 1)
				{
					// Nothing after the parameter.
					throw new InvalidOperationException(SafeFormatter.Format(
						VirtualizationLocalization.Culture,
						VirtualizationLocalization.ValueForParameterIsNotSpecified,
						parName));
				}

				// Get the value.
				int valueIndex = parIndex + 1;
				string value = commandLine[valueIndex];
				// Only surrounding double quotes are removed; "\"8080\"" becomes "8080".
				value = value.Trim("\"".ToCharArray());

				try
				{
					// Properties of other types are silently skipped.
					if (propInfo.PropertyType == typeof(string))
					{
						propInfo.SetValue(this, value, null);
					}
					else if (propInfo.PropertyType == typeof(uint))
					{
						// Negative, non-numeric or above-uint.MaxValue input throws, which is
						// rewrapped below with the value and property name.
						propInfo.SetValue(this, uint.Parse(value, CultureInfo.InvariantCulture), null);
					}
				}
				catch (Exception exc)
				{
					throw new InvalidOperationException(
						SafeFormatter.Format(
							VirtualizationLocalization.Culture,
							VirtualizationLocalization.FailedToParseValueOfProperty,
							value,
							name),
						exc);
				}
			}

			return;
		}
	}
}
