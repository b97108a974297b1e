/*
 * Finds the directory that holds the SDK assembly by trying three sources in turn. The first is
 * install-directory values in the registry, the second is the folder of the executable registered
 * as the TR5 open command, and the last is a fixed list of Program Files folders. Every candidate
 * must pass Check, which needs both the directory and the SDK assembly to exist. The first match
 * wins, and null means no source produced one. Progress goes to OutputDebugString, where a
 * debugger or debug-output viewer can show it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ElroZo.Addin.Trim
{
	internal class SdkFinder
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern void OutputDebugString(string message);

		public static string FindInstalledPath()
		{
			var installDir = GetRegistryInstall();
			if (installDir == null)
			{
				installDir = GetTR5Install();
			}

			if (installDir == null)
			{
				installDir = GetProgramFilesInstall();
			}

			return installDir;
		}

		private static bool Check(String dir)
		{
			OutputDebugString("Checking for SDK at " + dir);
			return Directory.Exists(dir) && File.Exists(Path.Combine(dir, "HP.HPTRIM.SDK.dll"));
		}

		private static String GetRegistryInstall()
		{
			// Machine-wide keys are tried before per-user keys, and within each hive the paths are
			// tried in listed order, so at most eight keys are opened.
			var hives = new[] { Registry.LocalMachine, Registry.CurrentUser };
			var hpPaths = new[]
			{
				"SOFTWARE\\Micro Focus\\Content Manager\\MSISettings",                                   // HPERM v9
				"SOFTWARE\\Hewlett-Packard\\HP TRIM\\MSISettings",                 // HPRM v7
				"SOFTWARE\\Wow6432Node\\Micro Focus\\Content Manager\\MSISettings",					// HPERM v9 on x64 OS
				"SOFTWARE\\Wow6432Node\\Hewlett-Packard\\HP TRIM\\MSISettings"     // HPRM v7 on x64 OS
			};

			foreach (var hive in hives)
			{
				foreach (var path in hpPaths)
				{
					// A read that throws, such as on a denied key, is logged and the search moves
					// on to the next path instead of stopping.
					try
					{
						using (var installKey = hive.OpenSubKey(path))
						{
							// A missing key yields null through ?., and a missing or non-string
							// value yields null through as, so both cases reach continue.
							var installDir = installKey?.GetValue("INSTALLDIR") as string;
							if (String.IsNullOrEmpty(installDir) || !Check(installDir)) continue;
							OutputDebugString("SDK directory found in registry at " + installKey.Name);
							return installDir;
						}
					}
					catch (Exception ex)
					{
						OutputDebugString("Could not read application directory from registry: " + ex.Message);
					}
				}
			}

			return null;
		}

		private static String GetProgramFilesInstall()
		{
			String[] paths32 =
			{
				"C:\\Program Files (x86)\\Micro Focus\\Content Manager",					// HPERM v9 on x64 OS
				"C:\\Program Files (x86)\\Hewlett Packard Enterprise\\Content Manager",		// HPERM v9 on x64 OS
                "C:\\Program Files (x86)\\Hewlett Packard Enterprise\\Records Manager",     // HPERM v9 on x64 OS
				"C:\\Program Files (x86)\\Hewlett-Packard\\HP Records Manager",             // HPRM v8 on x64 OS
				"C:\\Program Files (x86)\\Hewlett-Packard\\HP TRIM"                         // HPRM v7 or earlier on x64 OS
			};

			String[] paths =
			{
				"C:\\Program Files\\Micro Focus\\Content Manager",					        // HPERM v9
				"C:\\Program Files\\Hewlett Packard Enterprise\\Content Manager",		    // HPERM v9
                "C:\\Program Files\\Hewlett Packard Enterprise\\Records Manager",           // HPERM v9
				"C:\\Program Files\\Hewlett-Packard\\HP Records Manager",                   // HPERM v8
				"C:\\Program Files\\Hewlett-Packard\\HP TRIM"                               // HPERM v7 or earlier
			};


			// IntPtr.Size is 8 only in a 64-bit process; there the x86 folders are checked before
			// the native ones, while a 32-bit process checks only the native list.
			if (IntPtr.Size == 8) // 64-bit
			{
				OutputDebugString("Checking 32-bit application install on 64-bit architecture");
				// 32-bit apps always installed to x86 Program Files on x64 OS
				foreach (var dir in paths32)
				{
					if (Check(dir))
					{
						return dir;
					}
				}
			}

			OutputDebugString("Checking native application install");
			foreach (var dir in paths)
			{
				if (Check(dir))
				{
					return dir;
				}
			}

			return null;
		}


		private static string GetTR5Install()
		{
			var hives = new[] { Registry.LocalMachine, Registry.CurrentUser };

			foreach (var hive in hives)
			{
				try
				{
					using (var installKey = hive.OpenSubKey("SOFTWARE\\Classes\\TR5\\shell\\open\\command"))
					{
						// The empty name reads the key's default value, which holds the command
						// line.
						var command = installKey?.GetValue("") as string;
						if (!string.IsNullOrEmpty(command))
						{
							// For the command "C:\App\x.exe" "%1", ".exe" is found at index 9, so
							// adding 4 gives 13. The substring with its leading quote trimmed is
							// C:\App\x.exe, and GetDirectoryName turns it into C:\App. The check
							// exeIndex > 0 requires at least one character before ".exe".
							var exeIndex = command.ToLower().IndexOf(".exe");
							if (exeIndex > 0)
							{
								exeIndex += 4;
								command = Path.GetDirectoryName(command.Substring(0, exeIndex).TrimStart('"'));
								if (Check(command))
								{
									OutputDebugString("SDK directory found in registry at " + installKey.Name);
									return command;
								}
							}
							
						}
					}
				}
				catch (Exception ex)
				{
					// Failures are caught per hive, so an error in the machine hive still lets the
					// user hive be tried.
					OutputDebugString("Could not read application directory from registry: " + ex.Message);
				}
			}

			return null;
		}
	}
}
