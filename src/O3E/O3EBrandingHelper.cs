/*
 * Replaces a placeholder token in a string with the branded O3E product name, as a string
 * extension method. The token is read once, by reflection, from the PlaceholderAttribute on
 * WhiteLabelingInformation.O3EProductName, and the default branding is loaded once into a static
 * field.
 */
namespace Replay.Common.Implementation.O3E
{
    using System.Reflection;

    using Replay.Common.WhiteLabeling.Contracts;

    public static class O3EBrandingHelper
    {
        public static string MakeO3ENameBranded(this string message)
        {
            return string.IsNullOrEmpty(_placeholderValue) ? message : message.Replace(_placeholderValue, _whiteLabelingInformation.O3EProductName);
        }

        private static readonly WhiteLabelingInformation _whiteLabelingInformation = WhiteLabelingInformation.GetDefault();

        private static readonly PropertyInfo _o3eField = typeof(WhiteLabelingInformation).GetProperty("O3EProductName");

        /// <summary>
        /// Static fields initialize in declaration order, so each can use the one above it; a
        /// missing property or attribute leaves the token empty and messages pass through
        /// unchanged.
        /// </summary>
        private static readonly PlaceholderAttribute _attribute = _o3eField == null
                                                                  ? null
                                                                  : _o3eField.GetCustomAttribute<PlaceholderAttribute>();

        private static readonly string _placeholderValue = _attribute == null ? string.Empty : _attribute.Name;
    }
}
