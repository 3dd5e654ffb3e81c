/*
 * Stands in for the control panel SDK's attributes that describe a plugin's web methods and
 * settings to the panel. They only carry what they are given; nothing here reads them.
 */
using System;

namespace ModuleShared
{
	public class RequiresPermissionsAttribute : Attribute
	{
		public object Permission { get; }

		public RequiresPermissionsAttribute(object permission)
		{
			Permission = permission;
		}
	}

	public class JSONMethodAttribute : Attribute
	{
	}

	public class EnumDisplayNameAttribute : Attribute
	{
		public string DisplayName { get; }
		public string Description { get; }
		public string Tag { get; }

		public EnumDisplayNameAttribute(string displayName, string description, string tag)
		{
			DisplayName = displayName;
			Description = description;
			Tag = tag;
		}
	}

	public class WebSettingAttribute : Attribute
	{
		public string Name { get; }
		public string Description { get; }
		public int Order { get; }

		public WebSettingAttribute(string name, string description, bool hidden, string suffix, string inputType, string placeholder, bool readOnly, string category, string tag, string group, string[] options, int order)
		{
			Name = name;
			Description = description;
			Order = order;
		}
	}

	public class RestartRequiredAttribute : Attribute
	{
	}

	public class StringSelectionSourceAttribute : Attribute
	{
		public Type SourceType { get; }
		public string MemberName { get; }

		public StringSelectionSourceAttribute(Type sourceType, string memberName, bool raw, bool unordered)
		{
			SourceType = sourceType;
			MemberName = memberName;
		}
	}

	public class ProvisionSettingAttribute : Attribute
	{
		public string Name { get; }
		public string InputType { get; }
		public string DefaultValue { get; }

		public ProvisionSettingAttribute(string name, string inputType, string defaultValue)
		{
			Name = name;
			InputType = inputType;
			DefaultValue = defaultValue;
		}
	}

	public static class SelectionSources
	{
		public static string[] IPSelectionSource => new[] { "0.0.0.0", "127.0.0.1" };
	}
}
