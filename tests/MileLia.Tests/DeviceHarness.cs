using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace MileLia.Tests
{
	[CollectionDefinition("device", DisableParallelization = true)]
	public class DeviceCollection
	{
	}

	/// <summary>
	/// Puts a fresh copy of stubs/device-template behind the device stand-in and waits through
	/// DeviceManager, as a caller would, for the device to come.
	/// </summary>
	public static class DeviceHarness
	{
		[DllImport("iTunesMobileDevice.dll")]
		private static extern void MDStandInUnplug();

		[DllImport("iTunesMobileDevice.dll")]
		private static extern void MDStandInPlug(string stateDir);

		private static readonly AutoResetEvent changed = new AutoResetEvent(false);
		private static bool started;

		public static string StateDir { get; private set; }

		public static string Template
		{
			get { return Path.Combine(Path.GetDirectoryName(typeof(DeviceHarness).Assembly.Location), "device-template"); }
		}

		/// <summary>
		/// A fresh device; edit may change its state folder before it is plugged in.
		/// </summary>
		public static iDeviceInfo Fresh(Action<string> edit = null)
		{
			// The notification proxy's BackgroundWorker would count as the test's own pending work
			// under xunit's context, which waits for it; it runs as it does in a program.
			SynchronizationContext.SetSynchronizationContext(null);
			string dir = Path.Combine(Path.GetTempPath(), "milelia-device-" + Guid.NewGuid().ToString("N"));
			Copy(Template, dir);
			edit?.Invoke(dir);
			StateDir = dir;
			if (!started)
			{
				started = true;
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "milelia-host"));
				Environment.SetEnvironmentVariable("MILELIA_DEVICE", dir);
				DeviceManager.Instance.StatusChanged += (sender, e) => changed.Set();
			}
			else
			{
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					Unplug();
				}
				MDStandInPlug(dir);
			}
			return WaitFor(d => d != null);
		}

		/// <summary>
		/// An edit for Fresh: replaces text in one file of the state folder.
		/// </summary>
		public static Action<string> Replace(string name, string text, string with)
		{
			return dir =>
			{
				string file = Path.Combine(dir, name);
				File.WriteAllText(file, File.ReadAllText(file).Replace(text, with));
			};
		}

		public static void Unplug()
		{
			MDStandInUnplug();
			WaitFor(d => d == null);
		}

		/// <summary>
		/// Waits until the current device meets the condition (null: no device).
		/// </summary>
		public static iDeviceInfo WaitFor(Func<iDeviceInfo, bool> condition)
		{
			condition = condition ?? (d => d == null);
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!condition(DeviceManager.Instance.CurrentDevice))
			{
				Assert.True(DateTime.Now < end, "the device did not change as expected");
				changed.WaitOne(100);
			}
			return DeviceManager.Instance.CurrentDevice;
		}

		public static string StateFile(string name)
		{
			return File.ReadAllText(Path.Combine(StateDir, name));
		}

		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
			{
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			}
			foreach (string dir in Directory.GetDirectories(from))
			{
				Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
			}
		}
	}
}
