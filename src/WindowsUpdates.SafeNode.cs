/*
 * Recursively vets a Windows Update entry and all its bundled updates, failing the whole tree on
 * any bad node or exceeded limit.
 */
using System;
using System.Management;
using System.Runtime.CompilerServices;

namespace DriverBox;

internal static partial class WindowsUpdates
{
	private static bool SafeNode(dynamic update, int depth, ref int nodes)
	{
		string name;
		string driverClass;
		string hardwareId;
		// Because nodes is passed by ref, the 64 cap counts nodes across all branches, not per
		// level.
		if (depth > 4 || ++nodes > 64)
		{
			return false;
		}
		if ((int)update.Type != 2)
		{
			return false;
		}
		name = Convert.ToString(update.Title);
		driverClass = Convert.ToString(update.DriverClass);
		hardwareId = Convert.ToString(update.DriverHardwareID);
		if (string.IsNullOrWhiteSpace(hardwareId))
		{
			return false;
		}
		if (DriverSafety.IsFirmware(driverClass, name, hardwareId))
		{
			return false;
		}
		dynamic children = update.BundledUpdates;
		try
		{
			if ((int)children.Count > 64)
			{
				return false;
			}
			for (int i = 0; i < (int)children.Count; i++)
			{
				dynamic child = children.Item(i);
				try
				{
					if (!SafeNode(child, depth + 1, ref nodes))
					{
						return false;
					}
				}
				finally
				{
					// This release and the collection's release both sit in finally blocks, so
					// early returns still free the COM objects.
					Release(child);
				}
			}
		}
		finally
		{
			Release(children);
		}
		return true;
	}
}
