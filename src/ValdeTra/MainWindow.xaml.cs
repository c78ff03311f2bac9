/*
 * Applies a staged update to an install folder after the launcher process exits, then restarts the
 * launcher. On load it reads three paths from the command line and waits for the launcher to
 * close. It then reads apply.json from staging, copies each listed file into the install folder,
 * deletes each listed obsolete file, and updates the progress bar. Every manifest path is resolved
 * through GetSafePath before use, and any exception halts the sequence and is shown in the window.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace ValdeTra;

public partial class MainWindow : Window
{
	/// <summary>
	/// Filled from apply.json during ApplyUpdateAsync; null until then.
	/// </summary>
	private UpdateApplyManifest? _manifest;
	private string _installPath = string.Empty;
	private string _stagingPath = string.Empty;
	private string _launcherExecutable = string.Empty;

	public MainWindow()
	{
		InitializeComponent();
		// Work starts once the window has loaded, so the status text shows while it runs.
		Loaded += MainWindow_Loaded;
	}

	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		// When parsing or applying fails, the message stays in the window and the application does
		// not shut down.
		try
		{
			ParseArguments();
			await ApplyUpdateAsync();
		}
		catch (Exception ex)
		{
			StatusText.Text = "Update failed";
			DetailText.Text = ex.Message;
		}
	}

	private void ParseArguments()
	{
		var arguments = Environment.GetCommandLineArgs();

		// Index 0 is the program's own path. Flags match case-insensitively and take the next
		// argument as their value. A flag with no following argument is skipped, and a repeated
		// flag keeps its last value.
		for (var index = 1; index < arguments.Length; index++)
		{
			switch (arguments[index].ToLowerInvariant())
			{
				case "--install" when index + 1 < arguments.Length:
					_installPath = arguments[++index];
					break;

				case "--staging" when index + 1 < arguments.Length:
					_stagingPath = arguments[++index];
					break;

				case "--launcher" when index + 1 < arguments.Length:
					_launcherExecutable = arguments[++index];
					break;
			}
		}

		if (string.IsNullOrWhiteSpace(_installPath)
			|| string.IsNullOrWhiteSpace(_stagingPath)
			|| string.IsNullOrWhiteSpace(_launcherExecutable))
		{
			throw new InvalidOperationException("Updater startup arguments are incomplete.");
		}
	}

	private async Task ApplyUpdateAsync()
	{
		StatusText.Text = "Waiting for launcher to close...";
		// Files are written only once no process with the launcher's name remains.
		await WaitForLauncherToExitAsync();

		var manifestPath = Path.Combine(_stagingPath, "apply.json");

		if (!File.Exists(manifestPath))
		{
			throw new FileNotFoundException("Update apply manifest was not found.", manifestPath);
		}

		var json = await File.ReadAllTextAsync(manifestPath);

		_manifest = JsonSerializer.Deserialize<UpdateApplyManifest>(
			json,
			new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			});

		if (_manifest == null)
		{
			throw new InvalidOperationException("Update apply manifest is invalid.");
		}

		// Both lists count toward progress, and an empty manifest counts as 1 so the division
		// below never divides by zero. For example, with 3 files and 1 delete, each step adds 25
		// percent.
		var totalOperations = _manifest.Files.Count + _manifest.Delete.Count;
		if (totalOperations <= 0)
		{
			totalOperations = 1;
		}

		var completedOperations = 0;

		foreach (var relativePath in _manifest.Files)
		{
			StatusText.Text = "Installing update...";
			DetailText.Text = relativePath;

			var source = GetSafePath(_stagingPath, relativePath);
			var destination = GetSafePath(_installPath, relativePath);

			if (!File.Exists(source))
			{
				throw new FileNotFoundException("Downloaded update file is missing.", source);
			}

			var destinationDirectory = Path.GetDirectoryName(destination);

			if (!string.IsNullOrWhiteSpace(destinationDirectory))
			{
				Directory.CreateDirectory(destinationDirectory);
			}

			File.Copy(source, destination, true);

			completedOperations++;
			UpdateProgressBar.Value = (double)completedOperations / totalOperations * 100.0;
		}

		// Deletes run after all copies, and a listed file that is already absent still counts
		// toward progress.
		foreach (var relativePath in _manifest.Delete)
		{
			StatusText.Text = "Removing obsolete files...";
			DetailText.Text = relativePath;

			var target = GetSafePath(_installPath, relativePath);

			if (File.Exists(target))
			{
				File.Delete(target);
			}

			completedOperations++;
			UpdateProgressBar.Value = (double)completedOperations / totalOperations * 100.0;
		}

		StatusText.Text = "Update complete";
		DetailText.Text = "Restarting Zendedex Games Launcher...";
		UpdateProgressBar.Value = 100;

		await Task.Delay(700);

		// The launcher restarts before staging cleanup, so a failed or locked delete cannot block
		// the restart.
		Process.Start(new ProcessStartInfo
		{
			FileName = _launcherExecutable,
			WorkingDirectory = _installPath,
			UseShellExecute = true
		});

		try
		{
			Directory.Delete(_stagingPath, true);
		}
		catch
		{
			// The staging folder is temporary and may remain locked briefly.
		}

		Application.Current.Shutdown();
	}

	private async Task WaitForLauncherToExitAsync()
	{
		// The process is looked up by file name without extension, for example "Launcher" for
		// "Launcher.exe".
		var launcherProcessName = Path.GetFileNameWithoutExtension(_launcherExecutable);

		// Polls up to 60 times at 500 ms, about 30 seconds, before throwing.
		for (var attempt = 0; attempt < 60; attempt++)
		{
			var processes = Process.GetProcessesByName(launcherProcessName);

			if (processes.Length == 0)
			{
				return;
			}

			foreach (var process in processes)
			{
				// Only the process handles are released; the processes keep running.
				process.Dispose();
			}

			await Task.Delay(500);
		}

		throw new InvalidOperationException("The Zendedex Games Launcher did not close in time.");
	}

	private static string GetSafePath(string root, string relativePath)
	{
		if (string.IsNullOrWhiteSpace(relativePath)
			|| Path.IsPathRooted(relativePath))
		{
			throw new InvalidOperationException("The update contains an invalid file path.");
		}

		var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
		// The trailing separator makes the prefix check exact. With root C:\App, a path resolving
		// to C:\App2\x fails, and so does "..\x", which resolves to C:\x.
		var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
			+ Path.DirectorySeparatorChar;

		// GetFullPath collapses ".." segments, so the check below sees the final location.
		var fullPath = Path.GetFullPath(Path.Combine(root, normalized));

		if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException("The update attempted to access a path outside the launcher directory.");
		}

		return fullPath;
	}
}
