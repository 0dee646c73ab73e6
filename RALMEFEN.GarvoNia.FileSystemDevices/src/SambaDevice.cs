/*
 * Finds a serial port whose PnP identifier matches a fixed vendor and product pattern and wraps it
 * in a ComCommunication. It drives the bossac.exe that sits beside this assembly. Both bossac
 * operations run on a thread-pool task and close the port first so bossac can open it. Afterwards
 * ResetDevice reopens the port and writes a fixed command string. FirmwareUpgrade feeds bossac's
 * output streams to the monitor and treats a nonzero exit code as failure. Exceptions in both
 * operations are logged, not rethrown, and Dispose closes the port.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using NLog;
using RALMEFEN.Communication;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
	public class SambaDevice : IDisposable
	{
		private readonly ComCommunication _com;
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Matches a PNPDeviceID containing VID_03EB followed somewhere later by PID_6124, ignoring
		/// case.
		/// </summary>
		private static readonly Regex AtmelBootLoaderDeviceIdentifier = new Regex(@".*VID_03EB(.*)PID_6124.*",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);
		public SambaDevice(ComCommunication com)
		{
			_com = com;
		}
		public SambaDevice(string comPort)
		{
			_com = new ComCommunication(new ComPortConnection(comPort));
		}

		/// <summary>
		/// Takes the first port whose PNPDeviceID matches and stops scanning, and returns null when
		/// no port matched.
		/// </summary>
		public static SambaDevice DetectSambaDevice()
		{
			var result = "";
			var name = "";
			var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT PNPDeviceID, DeviceID, Caption FROM Win32_SerialPort");
			foreach (ManagementObject queryObj in searcher.Get())
			{
				var pnpDeviceId = queryObj["PNPDeviceID"];
				if (!AtmelBootLoaderDeviceIdentifier.IsMatch(pnpDeviceId.ToString()))
				{
					continue;
				}
				result = queryObj["DeviceID"].ToString();
				name = queryObj["Caption"].ToString();
				break;
			}
			if (string.IsNullOrEmpty(result))
			{
				Logger.Info("No COM Ports detected. Ensure the device is plugged properly.");
				return null;
			}
			Logger.Debug("Found SAM-BA device on com port " + result + " with name " + name);
			Console.WriteLine("Found SAM-BA device on com port " + result + " with name " + name);
			return new SambaDevice(result);
		}

		public void Dispose()
		{
			_com.Close();
		}

		/// <summary>
		/// Opens the port only if it is closed, which is the state bossac leaves it in, and then
		/// writes the fixed command string.
		/// </summary>
		private void ResetDevice()
		{
			if (!_com.IsOpen)
			{
				_com.Open();
			}

			_com.Write("W400E1400,A500000D#");
		}

		/// <summary>
		/// Runs bossac with only -b and the port, then resets the device whatever bossac's exit
		/// code was, unlike FirmwareUpgrade.
		/// </summary>
		public async Task BootToExistingFirmware()
		{
			await Task.Run(() =>
			{
				try
				{
					// Ensures the application runs from the binary directory.
					var file = Path.GetDirectoryName(Assembly.GetAssembly(typeof(SambaDevice)).Location) + @"\bossac.exe";
					Logger.Debug("Running bossa exe from location " + file);
					_com.Close();
					// The port name comes from the wrapped connection, so this cast requires the
					// instance to have been built on a ComPortConnection.
					var port = ((ComPortConnection)_com.Connection).Connection;
					Logger.Debug("Bossac using serial port " + port);
					var bossac = new System.Diagnostics.Process
					{
						StartInfo = 
						{
							WindowStyle= System.Diagnostics.ProcessWindowStyle.Hidden,
							UseShellExecute = false,
							FileName = file,
							Arguments = $@"-b -p {port}",
							RedirectStandardOutput = true,
							RedirectStandardError = true,
							CreateNoWindow = true
						}
					};
					
					Logger.Debug("Starting bossa process");
					bossac.Start();
					Logger.Debug("Waiting for set boot to true to finish");
					bossac.WaitForExit();
					ResetDevice();
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
				}
			});
		}

		public async Task FirmwareUpgrade(string firmwareFilePath, FirmwareUpgradeStatusMonitor upgradeMonitor)
		{
			await Task.Run(() =>
			{
				try
				{
					// Ensures the application runs from the binary directory.
					var file = Path.GetDirectoryName(Assembly.GetAssembly(typeof(SambaDevice)).Location) + @"\bossac.exe";
					Logger.Debug("Running bossa exe from location " + file + ". fw file : " + firmwareFilePath);
					_com.Close();
					var port = ((ComPortConnection)_com.Connection).Connection;
					Logger.Debug("Bossac using serial port " + port);
					// ArgumentList passes each item separately, so a firmware path containing
					// spaces reaches bossac as one argument without manual quoting.
					var bossac = new System.Diagnostics.Process
					{
						StartInfo =
						{
							UseShellExecute = false,
							WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
							FileName = file,
							ArgumentList = { "-e", "-w", "-v", "-b", "-p", port, firmwareFilePath },
							RedirectStandardOutput = true, 
							RedirectStandardError = true,
							CreateNoWindow = true
						}
					};
					upgradeMonitor.Progress(15, "Erasing flash");
					Logger.Debug("Starting bossa process");
					bossac.Start();
					// The monitor receives stdout with the 20 and 90 bounds; the earlier 15 and
					// the final 100 are reported directly here.
					upgradeMonitor.Track(bossac.StandardOutput, 20, 90);
					upgradeMonitor.TrackError(bossac.StandardError);
					Logger.Debug("Waiting for FW upgrade to finish");
					bossac.WaitForExit();
					// A nonzero exit throws into the catch below, which skips the reset and
					// reports progress 100 with "ERROR! - bossac exited with code N", so the
					// monitor sees an end state either way.
					if (bossac.ExitCode != 0)
					{
						throw new InvalidOperationException("bossac exited with code " + bossac.ExitCode);
					}
					Logger.Debug("Upgrade finished, rebooting device");
                    Thread.Sleep(1000);
					// The device is reset only when bossac exited successfully.
					ResetDevice();
					Logger.Debug("Upgrade complete");
					upgradeMonitor.Progress(100, "Upgrade Complete");
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
					upgradeMonitor.Progress(100, "ERROR! - " + ex.Message);
				}
			});
		}
	}
}
