/*
 * Installs the components of a project from local zip archives into a game folder, then checks the
 * written files against a JSON file list by size and SHA-256 hash. InstallVersion starts a
 * background task that pauses downloads and runs InstallComponentFull or InstallComponentInc for
 * each component in order, then resumes downloads. Callers poll the singleton's State and
 * PercentDone. PercentDone runs from 0 to 50 during extraction, driven by Archive_ExtractProgress,
 * and from 50 to 100 during hashing, driven by Hashing. All of these share the extracted,
 * validated and uncompressedSize counters and the cancellation token source.
 */
using Core.Logger;
using Downloader;
using Ionic.Zip;
using Launcher.Components;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
    /// <summary>
    /// One entry of a component's JSON file list: a path relative to the install folder, the
    /// expected SHA-256 hash string, the expected size in bytes, and a Status that the installer
    /// reads as "New", "Changed" or "Deleted".
    /// </summary>
    public class FileForPatch
    {
        public string Filename { get; set; }
        public string CRC { get; set; }
        public long Size { get; set; }
        public string Status { get; set; }
        public bool Flags { get; set; }
    }

    public class InstallManager
    {
        /// <summary>
        /// Bytes of completed archive entries, added after each entry finishes so the next entry's
        /// bytes-written events are offset by it.
        /// </summary>
        private long extracted = 0;
        /// <summary>
        /// Bytes of files already hashed during validation, used as the offset for hashing
        /// progress.
        /// </summary>
        private long validated = 0;
        /// <summary>
        /// Total uncompressed size of the current archive. Both progress formulas divide by it.
        /// </summary>
        private long uncompressedSize = 0;
        private static InstallManager instance;
        public double PercentDone { get; private set; }
        public InstallerState State { get; private set; }
        /// <summary>
        /// Created lazily on first access. Every caller shares this one instance and its progress
        /// state.
        /// </summary>
        public static InstallManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new InstallManager();
                return instance;
            }
        }

        private InstallManager() { }

        /// <summary>
        /// Replaced by each InstallVersion call. cancellationToken reads through it, so the install
        /// methods and Cancel depend on InstallVersion having created it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationToken cancellationToken => cancellationTokenSource.Token;

        /// <summary>
        /// Cancel current installation process
        /// </summary>
        public void Cancel()
        {
            // Terminal states and repeated requests are ignored. Cancel only signals the token;
            // the component loop, the deletion loop, the validation loops and the extraction
            // callback notice it and stop.
            if (State == InstallerState.Cancelled || State == InstallerState.Complete || State == InstallerState.Error)
                return;
            if (cancellationTokenSource == null || cancellationToken.IsCancellationRequested)
                return;
            cancellationTokenSource.Cancel();
        }


        /// <summary>
        /// Install project components
        /// </summary>
        public void InstallVersion(int ProjectId, ProjectComponents ProjComp, string GameFolder)
        {
            // State is set before the task starts, so a caller that polls right after this call
            // sees Preparing. The method returns without waiting for the install.
            State = InstallerState.Preparing;
            cancellationTokenSource = new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    // приостановим все загрузки
                    DownloadManager.Instance.PauseAll();

                    // The total is also reassigned for each archive, so a value left over from an
                    // earlier run does not carry into this one.
                    uncompressedSize = 0;

                    foreach (Component component in ProjComp.components)
                    {
                        // uncompressedSize is set per archive, so progress is counted per component.
                        extracted = 0;
                        validated = 0;
                        if (cancellationToken.IsCancellationRequested)
                        {
                            State = InstallerState.Cancelled;
                            return;
                        }
                        bool Success = true;
                        // A component whose Type is neither "full" nor "inc" keeps Success as true
                        // and is skipped without error.
                        switch (component.Type)
                        {
                            case "full":
                                Success = await InstallComponentFull(component, ProjectId, GameFolder);
                                break;
                            case "inc":
                                Success = await InstallComponentInc(component, ProjectId, GameFolder);
                                break;
                        }
                        // Cancellation is checked before the result, so a component that returned
                        // false because it was cancelled ends as Cancelled and not Error.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            State = InstallerState.Cancelled;
                            return;
                        }
                        // The first failing component marks the whole set as Error and stops the
                        // loop, so later components are not installed.
                        if (!Success)
                        {
                            ProjComp.State = ComponentState.Error;
                            State = InstallerState.Error;
                            return;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns for cancel and
                    // error, so paused downloads always resume.
                    DownloadManager.Instance.ResumeAll();
                }

                // Reached only when every component finished without a cancel or an error return.
                State = InstallerState.Complete;
            });
        }

        /// <summary>
        /// Applies a patch archive over an existing install without clearing the folder. It
        /// overwrites the entries, removes files listed as "Deleted", then validates only the "New"
        /// and "Changed" entries. Returns false on cancel, a missing archive, a bad list, a
        /// validation failure or any exception.
        /// </summary>
        public async Task<bool> InstallComponentInc(Component component, int ProjectId, string InstallFolder)
        {
            if (cancellationToken.IsCancellationRequested)
                return false;
            LogService.Instance.Info("Trying to apply incremental patch " + component.buildDistrib.comment);
            try
            {
                // Reports progress stages to the server. The same stage names are sent again with
                // "success" or "error" at each step.
                RestApi.API.StatInstallStage(ProjectId, "install", "pending", "", "extracting", -1, -1);
                _belraDex.Public.BuildItem manifest = await RestApi.API.GetComponentBuildItem(component.Build);
                List<FileForPatch> filelist;
                // When no build item is returned, nothing is extracted or checked and the method
                // falls through to return true.
                if (manifest != null)
                {
                    try
                    {
                        // The file list is taken from the component's buildDistrib JSON. A parse
                        // error is logged and fails the component.
                        filelist = JsonConvert.DeserializeObject<List<FileForPatch>>(component.buildDistrib.json);
                    }
                    catch (Exception e)
                    {
                        LogService.Instance.Warning(e.Message);
                        return false;
                    }

                    // Extraction and deletion run on a thread-pool thread. A false result from
                    // that block ends the method before validation.
                    if (!await Task.Run(() =>
                    {
                        State = InstallerState.Installing;
                        string FullArchiveName = Path.Combine(Settings.InstallersFolder, component.FileName + ".zip");
                        if (!File.Exists(FullArchiveName))
                        {
                            LogService.Instance.Warning("File '" + FullArchiveName + "' is missing. Cannot install patch.");
                            return false;
                        }
                        if (File.Exists(FullArchiveName))
                        {
                            using (ZipFile Archive = ZipFile.Read(FullArchiveName))
                            {
                                Archive.ExtractProgress += Archive_ExtractProgress;
                                // Sets the denominator for this archive. For example, entries of
                                // 300 and 700 bytes give 1000.
                                uncompressedSize = Archive.Entries.Sum(e => e.UncompressedSize);
                                LogService.Instance.Info("Begin extraction to " + InstallFolder + "...");
                                foreach (var entr in Archive.Entries)
                                {
                                    // Each entry overwrites any existing file of the same name.
                                    // Files not in the archive are left in place.
                                    entr.Extract(InstallFolder, ExtractExistingFileAction.OverwriteSilently);
                                }
                                LogService.Instance.Info("Extraction finished");
                            }
                        }

                        // если после установки какие-то файлы должны быть удалены - удаляем их
                        var todelete = from w in filelist
                                       where w.Status == "Deleted"
                                       select w;
                        // The token is checked between deletions, so a cancel leaves any later
                        // obsolete files on disk.
                        foreach (FileForPatch fp in todelete)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                return false;
                            LogService.Instance.Info("Deleting obsolete file " + fp.Filename);
                            // удаляем и не беспокоимся
                            try
                            {
                                string obsolete = Path.Combine(InstallFolder, fp.Filename);
                                // The path check rejects list entries such as "..\x" that would
                                // resolve outside the install folder. Errors from File.Delete are
                                // swallowed, so a locked file stays and the install still
                                // succeeds.
                                if (!IsInsideFolder(InstallFolder, obsolete))
                                {
                                    LogService.Instance.Warning("Skipping file outside install folder: " + fp.Filename);
                                    continue;
                                }
                                File.Delete(obsolete);
                            }
                            catch { }
                        }

                        RestApi.API.StatInstallStage(ProjectId, "install", "success", "", "extracting", -1, -1);
                        return true;
                    }))
                        return false;

                    State = InstallerState.Validating;

                    RestApi.API.StatInstallStage(ProjectId, "install", "pending", "", "validation", -1, -1);
                    LogService.Instance.Info("Begin validation");
                    bool ValidationSuccess = true;
                    int CurruptedFileCount = 0;
                    foreach (FileForPatch fe in filelist)
                    {
                        string chkfile;
                        // Entries with any other status, including "Deleted", are not checked.
                        if (fe.Status == "New" ||
                            fe.Status == "Changed")
                        {
                            chkfile = Path.Combine(InstallFolder, fe.Filename);
                            if (File.Exists(chkfile))
                            {
                                LogService.Instance.Debug("Validating '" + chkfile + "'...");
                                long filesize = new FileInfo(chkfile).Length;
                                // A size mismatch fails validation, but the file is still hashed
                                // and added to the progress counter.
                                if (filesize != fe.Size)
                                {
                                    LogService.Instance.Warning(string.Format("Validating installation: file '{0}' have wrong size (expected {1}, actual {2})", chkfile, fe.Size, filesize));
                                    ValidationSuccess = false;
                                }
                                using (var hasher = SHA256.Create())
                                {
                                    // Hash progress goes to Hashing. The result must equal the CRC
                                    // string exactly for the file to pass.
                                    var hash = await HashManager.CalcFileHashAsync(hasher, chkfile, new Progress<HashingProgress>(Hashing));
                                    if (hash != (fe.CRC))
                                    {
                                        LogService.Instance.Warning("Validating installation: file '" + chkfile + "' have wrong CRC");
                                        ++CurruptedFileCount;
                                        ValidationSuccess = false;
                                    }
                                    // Added after each file so the next file's hashing progress
                                    // starts from this offset.
                                    validated += filesize;
                                }
                            }
                            else
                            {
                                ++CurruptedFileCount;
                                LogService.Instance.Warning("Validating installation: required file '" + chkfile + "' is missing");
                                ValidationSuccess = false;
                            }
                        }
                    }
                    if (ValidationSuccess)
                    {
                        RestApi.API.StatInstallStage(ProjectId, "install", "success", "", "validation", -1, -1);
                        LogService.Instance.Info("Validation successful");
                    }
                    else
                    {
                        // The count of missing or corrupted files goes into the reported message
                        // and the log, and the component fails.
                        RestApi.API.StatInstallStage(ProjectId, "install", "error", "", $"{CurruptedFileCount} file(s) missed/currupted", -1, -1);
                        LogService.Instance.Warning($"Validation failed! {CurruptedFileCount} file(s) corrupted.");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Installs a component from scratch. It deletes the whole install folder, extracts the
        /// full archive, and then validates every entry in the file list whatever its status.
        /// Returns false on cancel, a missing archive, a failed folder delete, a bad list, a
        /// validation failure or any exception.
        /// </summary>
        public async Task<bool> InstallComponentFull(Component component, int ProjectId, string InstallFolder)
        {
            if (cancellationToken.IsCancellationRequested)
                return false;
            try
            {
                RestApi.API.StatInstallStage(ProjectId, "install", "pending", "", "extracting", -1, -1);
                _belraDex.Public.BuildItem manifest = await RestApi.API.GetComponentBuildItem(component.Build);
                if (manifest != null)
                {
                    List<FileForPatch> filelist;
                    try
                    {
                        // Unlike the incremental path, the file list here comes from the fetched
                        // build item's json.
                        filelist = JsonConvert.DeserializeObject<List<FileForPatch>>(manifest.json);
                    }
                    catch (Exception e)
                    {
                        LogService.Instance.Warning(e.Message);
                        return false;
                    }
                    
                    if (!await Task.Run(() =>
                    {
                        string FullArchiveName = Path.Combine(Settings.InstallersFolder, component.FileName + ".zip");
                        // The archive is checked before the folder is deleted, so a missing
                        // archive leaves the existing install untouched.
                        if (!File.Exists(FullArchiveName))
                        {
                            LogService.Instance.Warning("File '" + FullArchiveName + "' is missing. Cannot install.");
                            return false;
                        }
                        try
                        {
                            if (Directory.Exists(InstallFolder))
                            {
                                LogService.Instance.Info("Cleaning up " + InstallFolder);
                                // Recursive delete: anything the user added inside the install
                                // folder is removed as well.
                                Directory.Delete(InstallFolder, true);
                            }
                        }
                        catch (Exception e)
                        {
                            LogService.Instance.Warning(e.Message);
                            return false;
                        }
                        State = InstallerState.Installing;
                        if (File.Exists(FullArchiveName))
                        {
                            using (ZipFile Archive = ZipFile.Read(FullArchiveName))
                            {
                                LogService.Instance.Info("Begin extraction to " + InstallFolder + "...");
                                Archive.ExtractProgress += Archive_ExtractProgress;
                                uncompressedSize = Archive.Entries.Sum(e => e.UncompressedSize);
                                // ExtractAll fires ExtractProgress for each entry, so progress and
                                // cancellation work as they do for per-entry extraction.
                                Archive.ExtractAll(InstallFolder, ExtractExistingFileAction.OverwriteSilently);
                                LogService.Instance.Info("Extraction finished");
                            }
                        }
                        else
                            return false;

                        RestApi.API.StatInstallStage(ProjectId, "install", "success", "", "extracting", -1, -1);
                        return true;
                    }))
                        return false;

                    State = InstallerState.Validating;

                    LogService.Instance.Info("Begin validation");
                    RestApi.API.StatInstallStage(ProjectId, "install", "pending", "", "validation", -1, -1);
                    bool ValidationSuccess = true;
                    int CurruptedFileCount = 0;
                    // Every listed file must exist with the right size and hash. Files on disk
                    // that are not in the list are not checked.
                    foreach (FileForPatch fe in filelist)
                    {
                        string chkfile = Path.Combine(InstallFolder, fe.Filename);
                        if (File.Exists(chkfile))
                        {
                            // The token is checked only before an existing file is hashed. Missing
                            // files are counted without a check.
                            if (cancellationToken.IsCancellationRequested)
                                return false;

                            LogService.Instance.Debug("Validating '" + chkfile + "'...");
                            long filesize = new FileInfo(chkfile).Length;
                            if (filesize != fe.Size)
                            {
                                LogService.Instance.Warning(string.Format("Validating installation: file '{0}' have wrong size (expected {1}, actual {2})", chkfile, fe.Size, filesize));
                                ++CurruptedFileCount;
                                ValidationSuccess = false;
                            }
                            using (var hasher = SHA256.Create())
                            {
                                var hash = await HashManager.CalcFileHashAsync(hasher, chkfile, new Progress<HashingProgress>(Hashing));
                                if (hash != (fe.CRC))
                                {
                                    LogService.Instance.Warning("Validating installation: file '" + chkfile + "' have wrong CRC");
                                    ++CurruptedFileCount;
                                    ValidationSuccess = false;
                                }
                                validated += filesize;
                            }
                        }
                        else
                        {
                            ++CurruptedFileCount;
                            LogService.Instance.Warning("Validating installation: required file '" + chkfile + "' is missing");
                            ValidationSuccess = false;
                        }
                    }
                    if (ValidationSuccess)
                    {
                        RestApi.API.StatInstallStage(ProjectId, "install", "success", "", "validation", -1, -1);
                        LogService.Instance.Info("Validation successful");
                    }
                    else
                    {
                        RestApi.API.StatInstallStage(ProjectId, "install", "error", "", $"{CurruptedFileCount} file(s) missed/currupted", -1, -1);
                        LogService.Instance.Warning($"Validation failed! {CurruptedFileCount} file(s) corrupted.");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogService.Instance.Warning(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sums the uncompressed sizes of every component archive found in the installers folder.
        /// Missing archives add nothing, so the result is 0 when none exist.
        /// </summary>
        public long GetExtractedSize(ProjectComponents ProjComp)
        {
            long result = 0;
            foreach (Component component in ProjComp.components)
            {
                string FullArchiveName = Path.Combine(Settings.InstallersFolder, component.FileName + ".zip");
                if (File.Exists(FullArchiveName))
                {
                    using (ZipFile Archive = ZipFile.Read(FullArchiveName))
                    {
                        result += Archive.Entries.Sum(e => e.UncompressedSize);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves both paths and tests for a prefix match without regard to case. The trailing
        /// separator matters: with root "C:\Game\", the path "C:\GameOld\a.dat" is rejected, though
        /// without the separator it would match "C:\Game". An empty base resolves to the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void Hashing(HashingProgress progress)
        {
            // Maps hashing into the 50–100 range. For example, with uncompressedSize 1000,
            // validated 600 and Position 200: 800 / 1000 * 50 + 50 = 90.
            PercentDone = ((double)(validated + progress.Position) / uncompressedSize * 50d) + 50d;
        }

        /// <summary>
        /// Handles the zip library's extraction events. When cancellation is requested, it sets
        /// e.Cancel so the library stops extracting, and skips the progress update.
        /// </summary>
        void Archive_ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                e.Cancel = true;
                return;
            }

            if (e.EventType == ZipProgressEventType.Extracting_EntryBytesWritten)
            {
                // Maps extraction into the 0–50 range. For example, with extracted 400,
                // BytesTransferred 100 and uncompressedSize 1000: 500 / 1000 * 50 = 25.
                PercentDone = ((double)(extracted + e.BytesTransferred) / uncompressedSize) * 50d;
            }

            if (e.EventType == ZipProgressEventType.Extracting_BeforeExtractEntry)
            {
                LogService.Instance.Debug("Extracting " + e.CurrentEntry.FileName + " ...");
            }

            if (e.EventType == ZipProgressEventType.Extracting_AfterExtractEntry)
            {
                // Fires once per finished entry and adds its full size, so the offset is correct
                // when the next entry starts.
                extracted += e.CurrentEntry.UncompressedSize;
            }
        }
    }
}
