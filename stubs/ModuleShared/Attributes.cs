/*
 * Stands in for the control panel SDK's attributes that describe a plugin's web methods and
 * settings to the panel. They take what the plugin gives them; nothing here reads them.
 */
using System;

namespace ModuleShared
{
	public class RequiresPermissionsAttribute : Attribute
	{
		public RequiresPermissionsAttribute(object permission)
		{
		}
	}

	public class JSONMethodAttribute : Attribute
	{
	}

	public class EnumDisplayNameAttribute : Attribute
	{
		public EnumDisplayNameAttribute(string displayName, string description, string tag)
		{
		}
	}

	public class WebSettingAttribute : Attribute
	{
		public WebSettingAttribute(string name, string description, bool hidden, string suffix, string inputType, string placeholder, bool readOnly, string category, string tag, string group, string[] options, int order)
		{
		}
	}

	public class RestartRequiredAttribute : Attribute
	{
	}

	public class StringSelectionSourceAttribute : Attribute
	{
		public StringSelectionSourceAttribute(Type sourceType, string memberName, bool raw, bool unordered)
		{
		}
	}

	public class ProvisionSettingAttribute : Attribute
	{
		public ProvisionSettingAttribute(string name, string inputType, string defaultValue)
		{
		}
	}

	public static class SelectionSources
	{
		public static string[] IPSelectionSource => new[] { "0.0.0.0", "127.0.0.1" };
	}
}
