// Stand-in for the engine's InputControlPath: "<Layout>/control[/child]" paths, found on devices and read out.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
	public static class InputControlPath
	{
		[Flags]
		public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

		/// <summary>"Up Arrow" for "&lt;Keyboard&gt;/upArrow", with " [Keyboard]" unless the device is omitted.</summary>
		public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
		{
			if (string.IsNullOrEmpty(path)) return "";
			if (!Split(path, out string layout, out string control)) return path;
			var parts = new List<string>();
			foreach (string p in control.Split('/')) parts.Add(DisplayName(p));
			string text = string.Join("/", parts);
			return (options & HumanReadableStringOptions.OmitDevice) != 0 || layout.Length == 0 ? text : text + " [" + layout + "]";
		}

		/// <summary>The control a path names on this device, null when it names another device or no control.</summary>
		public static InputControl TryFindControl(InputControl control, string path)
		{
			InputDevice device = control?.device;
			if (device == null || !Split(path, out string layout, out string child)) return null;
			if (layout.Length > 0 && !device.IsLayout(layout)) return null;
			return child.Length == 0 ? device : device.Child(child);
		}

		/// <summary>Every control a path names on the enabled devices.</summary>
		internal static IEnumerable<InputControl> Controls(string path)
		{
			foreach (InputDevice d in InputSystem.devices)
			{
				if (!d.enabled) continue;
				InputControl c = TryFindControl(d, path);
				if (c != null) yield return c;
			}
		}

		/// <summary>Whether a control lies on or under a path: "&lt;Keyboard&gt;" holds every key.</summary>
		internal static bool Matches(string path, InputControl control)
		{
			if (!Split(path, out string layout, out string child)) return false;
			if (layout.Length > 0 && !control.device.IsLayout(layout)) return false;
			return child.Length == 0 || control.device.Child(child) == control;
		}

		static bool Split(string path, out string layout, out string control)
		{
			layout = control = "";
			if (path.StartsWith("<", StringComparison.Ordinal))
			{
				int close = path.IndexOf('>');
				if (close < 0) return false;
				layout = path.Substring(1, close - 1);
				path = path.Substring(close + 1);
			}
			control = path.TrimStart('/');
			return true;
		}

		/// <summary>"upArrow" reads "Up Arrow", "e" reads "E", "f10" reads "F10".</summary>
		internal static string DisplayName(string name)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char ch = name[i];
				if (i == 0) sb.Append(char.ToUpperInvariant(ch));
				else if (char.IsUpper(ch)) sb.Append(' ').Append(ch);
				else sb.Append(ch);
			}
			return sb.ToString();
		}
	}
}
