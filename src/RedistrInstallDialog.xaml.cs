/*
 * Runs a list of installer programs in turn once the window has rendered, then closes itself.
 * Items are sorted by their order value. Each item needs an existing executable inside the base
 * folder and a working directory inside it too. Each process is awaited on a worker thread, so the
 * window stays responsive while a progress line updates. Any skipped or failed item clears the
 * public Success flag, but the remaining items still run.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Windows;
using _belraDex.Public;
using Core.Logger;
using Launcher.Properties;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для RedistrInstallDialog.xaml
    /// </summary>
    public partial class RedistrInstallDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private List<RedistItem> RedistList;
        private string BasePath;

        public bool Success = false;

        public RedistrInstallDialog(RedistResponse redist, string basePath)
        {
            InitializeComponent();
            BasePath = basePath;
            // OrderBy is stable, so items that share an order value keep their response order.
            RedistList = redist.redist.OrderBy(o => o.order).ToList();
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            // The format arguments are step number, step count and name, e.g. 2, 5 and the item
            // name for the second of five items.
            string Progresstext = Properties.Resources.ResourceManager.GetString("Redist.Progress");
            int CurrentStep = 0;
            int StepCount = RedistList.Count;
            Success = true;
            foreach (RedistItem item in RedistList)
            {
                CurrentStep++;
                if (!IsInsideBasePath(item.path))
                {
                    LogService.Instance.Warning($"Error installing '{item.name}': Path is outside the install folder!");
                    Success = false;
                    continue;
                }
                if (!File.Exists(Path.Combine(BasePath, item.path)))
                {
                    LogService.Instance.Warning($"Error installing '{item.name}': File not found!");
                    Success = false;
                    continue;
                }
                try
                {
                    LogService.Instance.Info($"Moving to install redistributable: {item.name}");
                    // Show the install progress
                    ProgressText.Text = String.Format(Progresstext, CurrentStep, StepCount, item.name);

                    // An empty cwd resolves to the base folder and passes. A null one makes
                    // Path.Combine inside the check throw, so the check returns false and the item
                    // is skipped.
                    if (!IsInsideBasePath(item.cwd))
                    {
                        LogService.Instance.Warning($"Error installing '{item.name}': Working directory is outside the install folder!");
                        Success = false;
                        continue;
                    }

                    // Prepare the process
                    var procInfo = new ProcessStartInfo(Path.Combine(BasePath, item.path))
                    {
                        WorkingDirectory = Path.Combine(BasePath, item.cwd),
                        Arguments = item.arg
                    };

                    LogService.Instance.Info($"Executing '{procInfo.FileName}' with args '{item.arg}'");
                    // Start the process
                    using var proc = new Process
                    {
                        StartInfo = procInfo
                    };
                    proc.Start();
                    // WaitForExit blocks, so it runs on the thread pool; the await resumes on the
                    // UI thread, where ProgressText is set for the next item.
                    await Task.Run(proc.WaitForExit);

                    // Exit codes 0, 1638 and 3010 count as success; any other code marks failure,
                    // but later items still run.
                    if (proc.ExitCode != 0  && proc.ExitCode != 1638 && proc.ExitCode != 3010) // and if it is not 1638 or 3010
                    {
                        LogService.Instance.Warning($"Error installing '{item.name}': ErrorCode {proc.ExitCode}");
                        Success = false;
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Instance.Warning($"Error installing '{item.name}': {ex.Message}");
                    Success = false;
                    continue;
                }
            }
            this.Close();
        }

        /// <summary>
        /// Resolves the base folder (the current directory when empty) and the combined path to
        /// absolute form, then trims trailing separators. It accepts the base itself, or a path
        /// under it followed by a separator, ignoring case. With base C:\Game, "redist\vc.exe"
        /// passes, and "..\x.exe" becomes C:\x.exe and fails. A rooted C:\Game2\a.exe fails for
        /// lack of the separator, and invalid paths throw and give false.
        /// </summary>
        private bool IsInsideBasePath(string relativePath)
        {
            try
            {
                char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                string baseFull = Path.GetFullPath(String.IsNullOrEmpty(BasePath) ? "." : BasePath).TrimEnd(separators);
                string full = Path.GetFullPath(Path.Combine(String.IsNullOrEmpty(BasePath) ? "." : BasePath, relativePath)).TrimEnd(separators);
                return full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
