using System;
using System.ComponentModel;

namespace D2_Service
{
	internal static class EnumExtensions
	{
		/// <summary>
		/// The value's [Description] text, or its name when it has none.
		/// </summary>
		internal static string GetAttributeDescription(this Enum value)
		{
			var field = value.GetType().GetField(value.ToString());
			var attributes = (DescriptionAttribute[])field?.GetCustomAttributes(typeof(DescriptionAttribute), false);
			return attributes != null && attributes.Length > 0 ? attributes[0].Description : value.ToString();
		}
	}
}
