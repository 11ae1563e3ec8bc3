using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Replay.Localization.Base.Contracts
{
    /// <summary>
    /// The display text of an enum value: its [Display] name (looked up in the attribute's
    /// resource class), else its [Description], else the member name.
    /// </summary>
    public static class LocalizedEnumExtensions
    {
        public static string ToLocalizedString(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return value.ToString();
            }

            var display = (DisplayAttribute)Attribute.GetCustomAttribute(field, typeof(DisplayAttribute));
            if (display != null)
            {
                return display.GetName();
            }

            var description = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description != null ? description.Description : value.ToString();
        }
    }
}
