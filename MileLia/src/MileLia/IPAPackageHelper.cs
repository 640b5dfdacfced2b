/*
 * Reads zip packages with SharpZipLib to collect their plist properties, flags and byte totals,
 * and copies their contents to a connected device. ReadPackageInfo and GetIPAInfo walk the
 * archive's entries once, filling a ZipEntryItem or IPAInfo as matching entries appear and
 * stopping early once enough is known. TransferPackageToDevice copies the entries outside a
 * looked-up prefix into a new folder on the media file system. It also leaves the prefixed
 * entries, sorted, in the ZipEntryItem's pending queue with their byte total in GetEndTime, and
 * RestorePackageArchive drains that queue into an app folder, or rebuilds it when it is empty.
 * Each archive-opening method except ReadEntryStream switches the process-wide
 * ZipConstants.DefaultCodePage to UTF-8 so entry names decode as UTF-8, and restores the old value
 * in a finally block; other threads reading archives meanwhile see the switch.
 */
namespace MileLia
{
    using ICSharpCode.SharpZipLib.Core;
    using ICSharpCode.SharpZipLib.Zip;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using MileLia;
    using MileLia.CFLib;
    using MileLia.EventHandler;
    using Packaging;

    /// <summary>
    /// IPA Package helper
    /// </summary>
    public class IPAPackageHelper
    {
        #region methods of getting packaging info

        /// <summary>
        /// Fills a new ZipEntryItem in a single pass. The comment entry can set IsHidden and the
        /// comment, the first entry under the looked-up prefix sets IsChecked, and the first entry
        /// ending with the plist suffix supplies Description and Properties. Any exception,
        /// including an archive that cannot be opened, is swallowed and the partly filled item is
        /// returned. Callers must therefore cope with null Properties, which RestorePackageArchive
        /// does by throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ZipEntryItem ReadPackageInfo(string packagePath)
        {
            // The item exists before the archive is opened, so it is returned even when opening
            // fails.
            ZipEntryItem packageInfo = new ZipEntryItem(packagePath);
            // The old value is saved so the finally block can put it back whether the scan
            // succeeds, fails or breaks out early.
            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            // Ensures only the first matching plist entry is parsed; later ones are ignored.
            bool plistFound = false;
            try
            {
                try
                {
                    using (ZipFile zipFile = new ZipFile(packagePath))
                    {
                        foreach (ZipEntry entry in zipFile)
                        {
                            // This is an exact-name match, not a suffix match, and only this entry
                            // feeds ReadCommentEntry, which may set IsHidden before the checks
                            // below run.
                            if (entry.Name == ResourceStrings.StringLookup.GetString(15692))
                            {
                                ReadCommentEntry(packageInfo, zipFile, entry);
                            }
                            // Only the first prefixed entry flips IsChecked; later prefixed
                            // entries fall through to the plist test.
                            if (!packageInfo.GetIsChecked() && entry.Name.StartsWith(ResourceStrings.StringLookup.GetString(13812)))
                            {
                                packageInfo.SetIsChecked(true);
                                // While no plist has been read yet, that first prefixed entry
                                // skips the plist test and ReadEntryIfNotHidden, and the scan
                                // moves on.
                                if (!plistFound)
                                {
                                    continue;
                                }
                                // With IsChecked, IsHidden and Properties all known there is
                                // nothing left to learn, so the scan ends.
                                if (packageInfo.GetIsHidden())
                                {
                                    break;
                                }
                            }
                            if (!plistFound && entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(15712), StringComparison.OrdinalIgnoreCase))
                            {
                                plistFound = true;
                                packageInfo.SetDescription(entry.Name);
                                // The 'as' cast gives null when the parsed plist is not a
                                // Dictionary<object, object>, yet plistFound stays true, so no
                                // later plist is tried.
                                packageInfo.SetProperties(CFConverter.ManagedPropertyListFromXMLData(ReadEntryToMemory(zipFile, entry)) as Dictionary<object, object>);
                                // Breaks only when a prefixed entry and a non-empty comment have
                                // both been seen already; otherwise later entries still need
                                // scanning.
                                if (!packageInfo.GetIsChecked() || !packageInfo.GetIsHidden())
                                {
                                    continue;
                                }
                                break;
                            }
                            // Entries that took neither a continue nor a break above end up here.
                            ReadEntryIfNotHidden(packageInfo, zipFile, entry);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Runs even when the archive fails to open, so the shared code page is never left
                // at UTF-8 after this method returns.
                ZipConstants.DefaultCodePage = oldCodePage;
            }
            return packageInfo;
        }

        /// <summary>
        /// Reads the whole of an entry whose lower-cased name ends with the looked-up suffix, but
        /// only while IsHidden is false. Exceptions are swallowed so one unreadable entry does not
        /// end ReadPackageInfo's scan.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadEntryIfNotHidden(ZipEntryItem packageInfo, ZipFile zipFile, ZipEntry entry)
        {
            try
            {
                if (!packageInfo.GetIsHidden() && entry.Name.ToLower().EndsWith(ResourceStrings.StringLookup.GetString(15746)))
                {
                    // ReadEntryToMemory hands back a MemoryStream rewound to 0 when it holds data,
                    // so the single Read below returns every byte.
                    Stream entryStream = ReadEntryToMemory(zipFile, entry);
                    byte[] entryData = new byte[entryStream.Length];
                    entryStream.Read(entryData, 0, entryData.Length);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region methods of copying packaging

        /// <summary>
        /// Restore entry point for callers that use the StoryRuningProgressHandler pair; the
        /// app-operation handler is passed as null, so only progressArgs.CompleteSize is reported.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool InstallPackageWithProgress(string packagePath, ZipEntryItem packageInfo, iPhoneDevice device, StoryRuningProgressHandler progressHandler, StoryRuningProgressEventArgs progressArgs)
        {
            return RestorePackageArchive(packagePath, packageInfo, device, progressHandler, progressArgs, null);
        }

        /// <summary>
        /// Restore entry point for callers that use the AppOperationProgress event; the handler
        /// pair is null, so progress is reported only as a percentage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool InstallPackageWithAppProgress(string packagePath, ZipEntryItem packageInfo, iPhoneDevice device, EventHandler<AppOperationProgressEventArgs> AppOperationProgress)
        {
            return RestorePackageArchive(packagePath, packageInfo, device, null, null, AppOperationProgress);
        }

        /// <summary>
        /// Copies each queued prefixed entry into an app folder made through
        /// device.VendFolderManager, with the prefix stripped from its path. It reuses the queue
        /// and byte totals that TransferPackageToDevice left in packageInfo and rebuilds them only
        /// when needed. Returns false when the folder cannot be made, the device disconnects, more
        /// than ten entries fail or the archive cannot be opened. Up to ten failed entries still
        /// give true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RestorePackageArchive(string packagePath, ZipEntryItem packageInfo, iPhoneDevice device, StoryRuningProgressHandler progressHandler, StoryRuningProgressEventArgs progressArgs, EventHandler<AppOperationProgressEventArgs> appOperationProgress)
        {
            // Properties come from the plist read by ReadPackageInfo or TransferPackageToDevice;
            // without them there is no app id, so this throws before any device folder is created.
            if (packageInfo.GetProperties() == null)
            {
                throw new ArgumentNullException();
            }

            // A missing key gives an empty id, and a value that is not a string gives null through
            // the 'as' cast; either is passed to CreateAppVendFolder unchanged.
            string appId = packageInfo.GetProperties().ContainsKey(ResourceStrings.StringLookup.GetString(13480)) ? packageInfo.GetProperties()[ResourceStrings.StringLookup.GetString(13480)] as string : string.Empty;
            string vendFolderPath = string.Empty;
            // The returned ApplicationFileSystem belongs to this method and is disposed in the
            // finally block below on every path past the null check.
            ApplicationFileSystem appFileSystem = device.VendFolderManager.CreateAppVendFolder(appId, out vendFolderPath);
            if (appFileSystem == null)
            {
                return false;
            }

            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            bool restored = true;
            try
            {
                try
                {
                    // Stays null without a handler, which also turns off the percentage reports in
                    // the copy loop.
                    AppOperationProgressEventArgs appProgressArgs = null;
                    if (appOperationProgress != null)
                    {
                        appProgressArgs = new AppOperationProgressEventArgs(AppOperationStatus.Start, AppOperationStep.Restore.ToString(), 0);
                    }

                    using (ZipFile zipFile = new ZipFile(packagePath))
                    {
                        // A GetEndTime of -1 or an empty queue means no usable plan exists, so the
                        // queue and byte total are rebuilt. Otherwise the queue left by
                        // TransferPackageToDevice, or by an interrupted earlier run, is drained as
                        // it is and GetEndTime keeps its value.
                        if (packageInfo.GetEndTime() == -1d || packageInfo.GetPendingEntries().Count == 0)
                        {
                            // GetEndTime is reused as the total uncompressed size, in bytes, of
                            // the prefixed file entries and is zeroed before summing. For example,
                            // prefixed files of 300 and 700 bytes plus a directory entry give
                            // 1000.
                            packageInfo.SetEndTime(0d);
                            List<ZipEntry> archiveEntries = new List<ZipEntry>();
                            foreach (ZipEntry entry in zipFile)
                            {
                                if (entry.Name.StartsWith(ResourceStrings.StringLookup.GetString(13812)))
                                {
                                    packageInfo.SetIsChecked(true);
                                    if (entry.IsFile && entry.Size > 0L)
                                    {
                                        packageInfo.SetEndTime(packageInfo.GetEndTime() + entry.Size);
                                    }

                                    // Directory entries are queued as well, so the loop below can
                                    // create them in the container.
                                    archiveEntries.Add(entry);
                                }
                            }

                            if (archiveEntries.Count > 0)
                            {
                                // Name order usually places a directory entry ahead of the longer
                                // names that begin with it, so folders tend to be created before
                                // the files inside them.
                                archiveEntries.Sort((x, y) => x.Name.CompareTo(y.Name));
                                archiveEntries.ForEach(item => packageInfo.GetPendingEntries().Enqueue(item));
                            }
                        }

                        // GetStartTime is reused for the bytes of non-prefixed content. If
                        // TransferPackageToDevice did not set it, it is estimated as the archive
                        // length minus GetEndTime. That estimate goes negative when the prefixed
                        // content is larger uncompressed than the whole compressed file, and the
                        // progressBase test below then keeps the default.
                        if (packageInfo.GetStartTime() <= 0d)
                        {
                            packageInfo.SetStartTime(new FileInfo(packagePath).Length - packageInfo.GetEndTime());
                        }

                        double copiedBytes = 0d;
                        double lastRatio = 0d;
                        string relativePath = string.Empty;

                        // progressBase feeds CompleteSize below. With both totals above 1 it is
                        // startTime / (startTime + endTime) * 54 + 60, rounded, so startTime 30 MB
                        // and endTime 60 MB give 30/90*54 + 60 = 78. Otherwise it stays 80.
                        long progressBase = 80L;
                        if (progressHandler != null && progressArgs != null && packageInfo.GetEndTime() > 1d && packageInfo.GetStartTime() > 1d)
                        {
                            progressBase = (long)Math.Round((packageInfo.GetStartTime() / (packageInfo.GetStartTime() + packageInfo.GetEndTime()) * 54d + 60d));
                        }

                        int errorCount = 0;
                        // Each entry is dequeued before any work on it, so an entry that throws is
                        // dropped from the queue and not retried in this call.
                        while (packageInfo.GetPendingEntries().Count > 0)
                        {
                            try
                            {
                                ZipEntry pendingEntry = packageInfo.GetPendingEntries().Dequeue();

                                if (pendingEntry == null)
                                {
                                    continue;
                                }

                                // Entry names containing a '..' segment are skipped and never
                                // written into the container.
                                if (HasParentSegment(pendingEntry.Name))
                                {
                                    continue;
                                }

                                if (pendingEntry.IsDirectory)
                                {
                                    // Removes the prefix and the one character after it, leaving a
                                    // path relative to the container; when nothing remains, no
                                    // directory is created.
                                    string directoryPath = pendingEntry.Name.Remove(0, ResourceStrings.StringLookup.GetString(13812).Length + 1);
                                    if (!string.IsNullOrEmpty(directoryPath) && !appFileSystem.Exists(directoryPath))
                                    {
                                        appFileSystem.CreateDirectory(directoryPath);
                                    }

                                    continue;
                                }

                                if (!pendingEntry.IsFile)
                                {
                                    continue;
                                }

                                relativePath = pendingEntry.Name.Remove(0, ResourceStrings.StringLookup.GetString(13812).Length + 1);
                                // These two looked-up relative paths are never copied into the
                                // container.
                                if (relativePath == ResourceStrings.StringLookup.GetString(15760) || relativePath == ResourceStrings.StringLookup.GetString(15860))
                                {
                                    continue;
                                }

                                // Applies only when device.VersionNumber is 5000 or more. The path
                                // is rewritten by swapping one looked-up fragment for another,
                                // before the existence check and the write both use it.
                                if (device.VersionNumber >= 5000 && relativePath.Contains(ResourceStrings.StringLookup.GetString(15952)))
                                {
                                    relativePath = relativePath.Replace(ResourceStrings.StringLookup.GetString(16006), ResourceStrings.StringLookup.GetString(16044));
                                }

                                // Files that already exist in the container at their full size
                                // are skipped. This makes a resumed run continue instead of
                                // overwriting, and copies a file that was cut short again.
                                if (appFileSystem.Exists(relativePath) && appFileSystem.FileSize(relativePath) == pendingEntry.Size)
                                {
                                    continue;
                                }

                                // A 256 KiB (0x40000-byte) buffer is allocated once for each
                                // copied file.
                                byte[] buffer = new byte[0x40000];
                                using (Stream inputStream = zipFile.GetInputStream(pendingEntry))
                                {
                                    // Opens the target through the container's file system, so the
                                    // possibly rewritten relative path lands inside the app
                                    // folder.
                                    Stream outputStream = DeviceIo.DeviceFileStream.OpenWrite(appFileSystem, relativePath);
                                    using (outputStream)
                                    {
                                        // Copying stops if the device disconnects. A partially
                                        // written file is left behind; the restore then stops and
                                        // fails, and a later run copies the file again.
                                        while (appFileSystem.IsConnected)
                                        {
                                            int readCount = inputStream.Read(buffer, 0, 0x40000);
                                            if (readCount <= 0)
                                            {
                                                break;
                                            }

                                            outputStream.Write(buffer, 0, readCount);
                                            // copiedBytes counts only bytes copied during this
                                            // call and skipped files add nothing, while GetEndTime
                                            // is the full total, so a resumed run's ratio restarts
                                            // from 0.
                                            copiedBytes += (double)readCount;
                                            double ratio = copiedBytes / packageInfo.GetEndTime();
                                            // Reports fire only when the ratio has grown by at
                                            // least 0.01 since the last one, giving roughly a
                                            // hundred reports over a full copy.
                                            if (ratio - lastRatio >= 0.01)
                                            {
                                                lastRatio = ratio;
                                                if (progressHandler != null && progressArgs != null)
                                                {
                                                    progressArgs.Message = AppOperationStep.Restore.ToString();
                                                    // CompleteSize is updated only while it is at most
                                                    // 98. With progressBase 78 and ratio 0.1 it becomes
                                                    // (long)(78 + 7.8) = 85, and once it passes 98 it
                                                    // stops changing, though the handler is still
                                                    // called.
                                                    if (progressArgs.CompleteSize <= 98L)
                                                    {
                                                        progressArgs.CompleteSize = (long)((double)progressBase + ((double)progressBase * ratio));
                                                    }

                                                    progressHandler(null, progressArgs);
                                                }

                                                if (appOperationProgress != null && appProgressArgs != null)
                                                {
                                                    appProgressArgs.Status = AppOperationStatus.Running;
                                                    appProgressArgs.CurrentOperationStep = AppOperationStep.Restore;
                                                    // The percentage is the ratio times 100, truncated,
                                                    // so ratio 0.347 gives 34; it stops being updated
                                                    // once it exceeds 100.
                                                    if (appProgressArgs.Percentage <= 100)
                                                    {
                                                        appProgressArgs.Percentage = (int)(ratio * 100.0);
                                                    }

                                                    appOperationProgress(null, appProgressArgs);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Checked after each file because the copy loop above ends quietly
                                // on a disconnect, and the next file would otherwise be attempted.
                                if (!appFileSystem.IsConnected)
                                {
                                    restored = false;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // Individual entry failures are tolerated up to ten times; the
                                // eleventh failure stops the loop and the method returns false.
                                errorCount++;
                                if (errorCount > 10)
                                {
                                    restored = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the per-entry handler, such as an archive that cannot be
                    // opened, are written to the trace through the looked-up format string and
                    // make the result false.
                    System.Diagnostics.Trace.WriteLine(string.Format(ResourceStrings.StringLookup.GetString(16070), ex.Message));
                    restored = false;
                }
            }
            finally
            {
                // Restored before the container is disposed, on success and failure alike.
                ZipConstants.DefaultCodePage = oldCodePage;
                appFileSystem.Dispose();
            }

            return restored;
        }

        /// <summary>
        /// Reads only the first line of the entry. A non-empty line marks the package hidden and is
        /// stored as the comment, while an empty entry or a blank first line leaves both unchanged.
        /// The reader disposes the memory stream, and errors are swallowed so ReadPackageInfo's
        /// scan carries on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadCommentEntry(ZipEntryItem packageInfo, ZipFile zipFile, ZipEntry entry)
        {
            try
            {
                using (StreamReader reader = new StreamReader(ReadEntryToMemory(zipFile, entry)))
                {
                    string line = reader.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        packageInfo.SetIsHidden(true);
                        packageInfo.SetComment(line);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the whole entry as the item's content, in an array sized from the in-memory
        /// stream's length. An error is swallowed, leaving the content as the failing step left it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadContentEntry(ZipEntryItem packageInfo, ZipFile zipFile, ZipEntry entry)
        {
            try
            {
                using (Stream entryStream = ReadEntryToMemory(zipFile, entry))
                {
                    packageInfo.SetContent(new byte[entryStream.Length]);
                    entryStream.Read(packageInfo.GetContent(), 0, packageInfo.GetContent().Length);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates a randomly named folder on device.MediaFileSystem and copies every archive entry
        /// outside the looked-up prefix into it, measuring progress against GetStartTime. Prefixed
        /// entries are not copied here; they are sorted into the returned packageInfo's pending
        /// queue, with their byte total in GetEndTime, for RestorePackageArchive. Returns false
        /// when folders cannot be made, any entry throws, or the device disconnects before the
        /// queue empties.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TransferPackageToDevice(string packagePath, iPhoneDevice device, StoryRuningProgressHandler progressHandler, StoryRuningProgressEventArgs progressArgs, EventHandler<AppOperationProgressEventArgs> AppOperationProgress, out ZipEntryItem packageInfo, out string ipaFolderOnIos)
        {
            bool success = false;
            packageInfo = new ZipEntryItem(packagePath);
            // Starts as the looked-up base folder and is extended below. It is assigned on every
            // path, so a caller gets the base or the full folder path even when the method returns
            // false.
            ipaFolderOnIos = ResourceStrings.StringLookup.GetString(14508);
            // Built from six random bytes, so repeated calls are very unlikely to reuse a folder.
            string randomName = GenerateRandomFolderName();
            if (!device.MediaFileSystem.Exists(ipaFolderOnIos))
            {
                if (!(success = device.MediaFileSystem.CreateDirectory(ipaFolderOnIos)))
                {
                    return false;
                }
            }

            // Entry names are later appended straight onto this path, with no separator added in
            // this method.
            ipaFolderOnIos = ipaFolderOnIos + randomName + ResourceStrings.StringLookup.GetString(16130);
            if (!device.MediaFileSystem.Exists(ipaFolderOnIos))
            {
                if (!(success = device.MediaFileSystem.CreateDirectory(ipaFolderOnIos)))
                {
                    // A failed create gets a second attempt only on a jailbroken device. A
                    // looked-up directory is deleted recursively on device.RootFileSystem, another
                    // looked-up directory is created on the media file system, and then the target
                    // is tried again; any failed step returns false.
                    if (!device.IsJailbreaked)
                    {
                        return false;
                    }

                    if (!(success = device.RootFileSystem.DeleteDirectory(ResourceStrings.StringLookup.GetString(16144), true)))
                    {
                        return false;
                    }

                    if (success = device.MediaFileSystem.CreateDirectory(ResourceStrings.StringLookup.GetString(16226)))
                    {
                        success = device.MediaFileSystem.CreateDirectory(ipaFolderOnIos);
                    }

                    if (!success)
                    {
                        return false;
                    }
                }
            }

            // The same UTF-8 code page switch as the other readers, undone in the finally block.
            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            try
            {
                try
                {
                    AppOperationProgressEventArgs appProgressArgs = null;
                    if (AppOperationProgress != null)
                    {
                        appProgressArgs = new AppOperationProgressEventArgs(AppOperationStatus.Start, AppOperationStep.Transfer.ToString(), 0);
                    }

                    using (ZipFile zipFile = new ZipFile(packagePath))
                    {
                        // These locals are captured by the anonymous delegates below.
                        string folderOnDevice = ipaFolderOnIos;
                        ZipEntryItem transferInfo = packageInfo;
                        Queue<ZipEntry> waitingForTransfers = new Queue<ZipEntry>();
                        List<ZipEntry> otherEntries = new List<ZipEntry>();
                        List<ZipEntry> archiveEntries = new List<ZipEntry>();
                        bool plistFound = false;
                        foreach (ZipEntry entry in zipFile)
                        {
                            // Any entry ending with this looked-up suffix, case ignored, sets
                            // IsBusy. The flag switches folder creation from parent folders made
                            // on demand to making every directory entry up front.
                            if (entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(16256), StringComparison.InvariantCultureIgnoreCase))
                            {
                                packageInfo.SetIsBusy(true);
                            }

                            // The plist test runs before the '..' filter, so even an entry skipped
                            // there can supply Description and Properties.
                            if (!plistFound && entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(15712), StringComparison.OrdinalIgnoreCase))
                            {
                                plistFound = true;
                                packageInfo.SetDescription(entry.Name);
                                packageInfo.SetProperties(CFConverter.ManagedPropertyListFromXMLData(ReadEntryToMemory(zipFile, entry)) as Dictionary<object, object>);
                            }

                            if (HasParentSegment(entry.Name))
                            {
                                continue;
                            }

                            if (entry.Name.StartsWith(ResourceStrings.StringLookup.GetString(13812)))
                            {
                                packageInfo.SetIsChecked(true);
                                // Prefixed file sizes add up in GetEndTime and all others in
                                // GetStartTime, both starting from what new ZipEntryItem set. For
                                // example, a 4000-byte prefixed file adds 4000 to GetEndTime and a
                                // 1000-byte other file adds 1000 to GetStartTime.
                                if (entry.IsFile && entry.Size > 0L)
                                {
                                    packageInfo.SetEndTime(packageInfo.GetEndTime() + entry.Size);
                                }

                                archiveEntries.Add(entry);
                            }
                            else
                            {
                                if (entry.IsFile && entry.Size > 0L)
                                {
                                    packageInfo.SetStartTime(packageInfo.GetStartTime() + entry.Size);
                                }

                                otherEntries.Add(entry);
                            }
                        }

                        // Only the non-prefixed entries are copied here. Name order keeps entries
                        // that share a parent together, which lets the lastDirectory test below
                        // skip repeated CreateDirectory calls.
                        otherEntries.Sort((x, y) => x.Name.CompareTo(y.Name));
                        if (archiveEntries.Count > 0)
                        {
                            archiveEntries.Sort((x, y) => x.Name.CompareTo(y.Name));
                            // Fills packageInfo's pending queue. Because that queue is then
                            // non-empty, RestorePackageArchive drains it instead of rescanning the
                            // archive.
                            archiveEntries.ForEach(delegate(ZipEntry item)
                            {
                                transferInfo.GetPendingEntries().Enqueue(item);
                            });
                        }

                        otherEntries.ForEach(delegate(ZipEntry item)
                        {
                            // With IsBusy set, every non-file entry becomes a folder on the device
                            // now, before any file is copied.
                            if (transferInfo.GetIsBusy() && !item.IsFile)
                            {
                                string folderName = folderOnDevice + item.Name;
                                if (!string.IsNullOrEmpty(folderName))
                                {
                                    device.MediaFileSystem.CreateDirectory(folderName);
                                }
                            }

                            // Directory entries are queued too; in the loop they only reach the
                            // parent-folder step.
                            waitingForTransfers.Enqueue(item);
                        });

                        double transferredBytes = (double)0d;
                        packageInfo.GetDescription();

                        bool failed = false;
                        double lastRatio = 0d;
                        byte[] buffer = new byte[0x40000];
                        string lastDirectory = string.Empty;
                        // The loop ends at the first exception, when the queue is empty, or when
                        // the device reports it is disconnected.
                        while (!failed && (waitingForTransfers.Count > 0) && device.IsConnected)
                        {
                            ZipEntry pendingEntry = waitingForTransfers.Dequeue();
                            if (pendingEntry == null)
                            {
                                continue;
                            }

                            try
                            {
                                // Without IsBusy, each entry's parent folder is created on demand.
                                // GetParentPath gives the text before the last separator, and
                                // lastDirectory holds the previous one, so a run of files in one
                                // folder triggers a single CreateDirectory call. Only the direct
                                // parent is created, so deeper folders depend on earlier entries
                                // having been handled first.
                                if (!packageInfo.GetIsBusy())
                                {
                                    string parentPath = GetParentPath(pendingEntry.Name);
                                    if (!(string.IsNullOrEmpty(parentPath) || (parentPath == lastDirectory)))
                                    {
                                        device.MediaFileSystem.CreateDirectory(folderOnDevice + parentPath);
                                        lastDirectory = parentPath;
                                    }
                                }

                                if (pendingEntry.IsFile && !string.IsNullOrEmpty(pendingEntry.Name))
                                {
                                    string targetPath = folderOnDevice + pendingEntry.Name;
                                    Stream inputStream = zipFile.GetInputStream(pendingEntry);
                                    using (inputStream)
                                    {
                                        Stream outputStream = DeviceIo.DeviceFileStream.OpenWrite(device.MediaFileSystem, targetPath);
                                        using (outputStream)
                                        {
                                            // IsConnected is checked on every chunk. A disconnect
                                            // ends the current file quietly, and the outer loop's
                                            // device.IsConnected test then stops the transfer.
                                            while (device.MediaFileSystem.IsConnected)
                                            {
                                                int readCount = inputStream.Read(buffer, 0, 0x40000);
                                                if (readCount <= 0)
                                                {
                                                    break;
                                                }

                                                outputStream.Write(buffer, 0, readCount);
                                                // Stops copying once more bytes have been written
                                                // than the entry's recorded size.
                                                if (outputStream.Length > pendingEntry.Size)
                                                {
                                                    break;
                                                }

                                                transferredBytes += (double)readCount;
                                                // Measured against GetStartTime, the total of the
                                                // non-prefixed file sizes, because only those files
                                                // are copied here.
                                                double ratio = transferredBytes / packageInfo.GetStartTime();
                                                if (ratio - lastRatio >= 0.01)
                                                {
                                                    lastRatio = ratio;
                                                    if (progressHandler != null && progressArgs != null)
                                                    {
                                                        progressArgs.Message = AppOperationStep.Transfer.ToString();
                                                        // For this step CompleteSize runs from 4 to 57 and
                                                        // is only raised while it is at most 56; ratio 0.5
                                                        // gives (long)(4 + 26.5) = 30.
                                                        if (progressArgs.CompleteSize <= 56L)
                                                        {
                                                            progressArgs.CompleteSize = (long)(4d + (53d * ratio));
                                                        }

                                                        progressHandler(null, progressArgs);
                                                    }

                                                    if (AppOperationProgress != null && appProgressArgs != null)
                                                    {
                                                        appProgressArgs.Status = AppOperationStatus.Running;
                                                        appProgressArgs.CurrentOperationStep = AppOperationStep.Transfer;
                                                        if (appProgressArgs.Percentage <= 100)
                                                        {
                                                            appProgressArgs.Percentage = (int)(ratio * 100.0);
                                                        }

                                                        AppOperationProgress(null, appProgressArgs);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // RestorePackageArchive tolerates up to ten entry failures, but
                                // here the first failing entry ends the transfer and makes the
                                // result false.
                                failed = true;
                                break;
                            }
                        }

                        // Success means every queued entry was dequeued and the device is still
                        // there. A disconnect or an exception leaves entries behind or a file cut
                        // short, and yields false.
                        success = waitingForTransfers.Count == 0 && device.MediaFileSystem.IsConnected;
                    }
                }
                catch (Exception)
                {
                    // Errors while opening or scanning the archive also give false, and the folder
                    // created above remains on the device.
                    success = false;
                }
            }
            finally
            {
                ZipConstants.DefaultCodePage = oldCodePage;
            }

            return success;
        }

        /// <summary>
        /// Splits on both '/' and '\\' and reports whether any segment is exactly "..". "a/../b"
        /// and "a\\..\\b" give true; "a..b/c", ".../x", null and empty give false.
        /// </summary>
        private static bool HasParentSegment(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (string segment in name.Split('/', '\\'))
            {
                if (segment == "..")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the text before the last looked-up separator. It returns empty when the
        /// separator is missing, the path is a single character, or the separator is the final
        /// character. A directory name ending in the separator therefore yields empty, and parents
        /// come only from names with text after their last separator.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetParentPath(string path)
        {
            if (path.Contains(ResourceStrings.StringLookup.GetString(88)) && (path.Length > 1))
            {
                int separatorIndex = path.LastIndexOf(ResourceStrings.StringLookup.GetString(88));
                if ((separatorIndex + 1) < path.Length)
                {
                    return path.Substring(0, separatorIndex);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills six bytes from the cryptographic random generator and formats them with
        /// BitConverter.ToString, which writes two uppercase hex digits per byte joined by hyphens.
        /// The looked-up text is then removed from that string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GenerateRandomFolderName()
        {
            byte[] bytes = new byte[6];
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace(ResourceStrings.StringLookup.GetString(16270), string.Empty);
        }
        #endregion

        #region methods of package verifying
        /// <summary>
        /// Reports whether the archive has an explicit directory entry whose name starts with the
        /// looked-up prefix. File entries are ignored, so an archive that stores only files under
        /// the prefix gives false, as does any error opening or reading it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool HasPayloadDirectory(string packagePath)
        {
            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            bool found = false;
            try
            {
                try
                {
                    using (ZipFile zipFile = new ZipFile(packagePath))
                    {
                        foreach (ZipEntry entry in zipFile)
                        {
                            if (!entry.IsDirectory)
                            {
                                continue;
                            }

                            if (entry.Name.StartsWith(ResourceStrings.StringLookup.GetString(13812)))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                ZipConstants.DefaultCodePage = oldCodePage;
            }

            return found;
        }

        /// <summary>
        /// Reads a big-endian 16-bit length from the two bytes at offset 60, then that many bytes
        /// as an XML plist. The first item in the array under the looked-up key is loaded as an
        /// X509 certificate, and the first extension matching either looked-up OID sets
        /// SigningType; otherwise it is left unchanged. Streams shorter than 62 bytes or not
        /// seekable are ignored, and any exception, such as a missing key, a null plist or a bad
        /// certificate, is swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadSigningType(Stream stream, IPAInfo info)
        {
            string submissionOid = ResourceStrings.StringLookup.GetString(16276);
            string developmentOid = ResourceStrings.StringLookup.GetString(16328);
            if ((stream.Length >= 62L) && stream.CanSeek)
            {
                try
                {
                    stream.Position = 60L;
                    byte[] lengthBytes = new byte[2];
                    int readCount = stream.Read(lengthBytes, 0, 2);
                    if (readCount == 2)
                    {
                        short rawLength = BitConverter.ToInt16(lengthBytes, 0);
                        // The length is stored most significant byte first; NetworkToHostOrder
                        // swaps it on little-endian hosts, so bytes 0x01 0x2C give 300.
                        short plistLength = IPAddress.NetworkToHostOrder(rawLength);
                        byte[] plistData = new byte[plistLength];
                        // With the MemoryStream from ReadEntryToMemory, a single Read returns
                        // every available byte up to plistLength.
                        stream.Read(plistData, 0, plistLength);
                        Dictionary<object, object> plist = CFConverter.ManagedPropertyListFromXMLData(plistData) as Dictionary<object, object>;
                        if (plist.ContainsKey(ResourceStrings.StringLookup.GetString(16380)))
                        {
                            object[] certificates = plist[ResourceStrings.StringLookup.GetString(16380)] as object[];
                            if (certificates.Length >= 1)
                            {
                                byte[] certificateData = certificates[0] as byte[];
                                X509Certificate2 certificate = new X509Certificate2(certificateData);
                                X509ExtensionEnumerator extensions = certificate.Extensions.GetEnumerator();
                                while (extensions.MoveNext())
                                {
                                    X509Extension extension = extensions.Current;
                                    // The first matching extension wins, so extension order
                                    // decides when a certificate carries both OIDs.
                                    if (extension.Oid.Value == submissionOid)
                                    {
                                        info.SigningType = iOSSoftwareSigningType.SubmissionSigning;
                                        break;
                                    }
                                    else if (extension.Oid.Value == developmentOid)
                                    {
                                        info.SigningType = iOSSoftwareSigningType.DevelopmentSigning;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the IPA info.
        /// </summary>
        /// <param name="ipaPath">The ipa path.</param>
        /// <returns>IPAInfo.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPAInfo GetIPAInfo(string ipaPath)
        {
            // Defaults are set before the scan, so a package that cannot be opened still yields an
            // IPAInfo with its Path, UnKnow signing and no plist data.
            IPAInfo info = new IPAInfo
            {
                IsPxlPackage = false,
                Path = ipaPath,
                HasMobileProvision = false,
                Dsid = string.Empty,
                SigningType = iOSSoftwareSigningType.UnKnow
            };

            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            try
            {
                try
                {
                    // Entries are visited in directory order, and fields are filled as matching
                    // entries appear until the early exit below.
                    using (ZipFile zipFile = new ZipFile(ipaPath))
                    {
                        bool keyEntryFound = false;
                        foreach (ZipEntry entry in zipFile)
                        {
                            // An exact-name match that sets IsPxlPackage and also counts as the
                            // key entry for the early exit.
                            if (entry.Name == ResourceStrings.StringLookup.GetString(15692))
                            {
                                info.IsPxlPackage = true;
                                keyEntryFound = true;
                            }

                            if (entry.Name.StartsWith(ResourceStrings.StringLookup.GetString(13812)))
                            {
                                info.ContainArchive = true;
                            }

                            // An entry matching the metadata name is not considered for the
                            // artwork, plist or provision checks in the else branch.
                            if (entry.Name == ResourceStrings.StringLookup.GetString(16426))
                            {
                                info.iTunesMetaDataInfo = CFConverter.ManagedPropertyListFromXMLData(ReadEntryToMemory(zipFile, entry)) as Dictionary<object, object>;
                            }
                            else
                            {
                                if (entry.Name == ResourceStrings.StringLookup.GetString(16470))
                                {
                                    try
                                    {
                                        // A Bitmap that cannot be built from the entry is ignored,
                                        // leaving iTunesArtwork as it was.
                                        info.iTunesArtwork = new Bitmap(ReadEntryToMemory(zipFile, entry));
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (info.PlistInfo == null && entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(15712), StringComparison.OrdinalIgnoreCase))
                                {
                                    // Only the first plist, the app's own, is read; nested
                                    // bundles' plists come after it. The extra value is the entry
                                    // path up to, but not including, the last '/'.
                                    info.SetExtraValue(entry.Name.Substring(0, entry.Name.LastIndexOf('/')));
                                    info.PlistInfo = CFConverter.ManagedPropertyListFromXMLData(ReadEntryToMemory(zipFile, entry)) as Dictionary<object, object>;
                                }
                                else if (entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(16500)))
                                {
                                    // Every entry with this suffix sets HasMobileProvision and
                                    // rereads SigningType, so the last one holding a recognised
                                    // certificate decides. It is reached only for entries that are
                                    // not the first plist.
                                    info.HasMobileProvision = true;
                                    ReadSigningType(ReadEntryToMemory(zipFile, entry), info);
                                }
                            }

                            try
                            {
                                // For non-PXL packages, an entry whose lower-cased name ends with
                                // the looked-up suffix is read in full and counts as the key
                                // entry. Errors here are ignored and leave the flag unset.
                                if (!info.IsPxlPackage && entry.Name.ToLower().EndsWith(ResourceStrings.StringLookup.GetString(15746)))
                                {
                                    Stream entryStream = ReadEntryToMemory(zipFile, entry);
                                    byte[] entryData = new byte[entryStream.Length];
                                    entryStream.Read(entryData, 0, entryData.Length);
                                    keyEntryFound = true;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            // The scan stops only after PlistInfo, iTunesMetaDataInfo and a key
                            // entry have all been seen; if any is missing, every entry is visited.
                            // Entries after the stopping point, such as a provision file, are
                            // never read.
                            if (info.PlistInfo != null)
                            {
                                if (info.iTunesMetaDataInfo == null)
                                {
                                    continue;
                                }

                                if (keyEntryFound)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                ZipConstants.DefaultCodePage = oldCodePage;
            }

            return info;
        }

        /// <summary>
        /// Reads local entries in stream order with ZipInputStream rather than through ZipFile, and
        /// parses only the first file whose name ends with the plist suffix, case ignored. Every
        /// other IPAInfo field stays at its default, and errors leave PlistInfo null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IPAInfo ReadPlistFromArchive(string packagePath)
        {
            IPAInfo info = new IPAInfo();
            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            try
            {
                try
                {
                    using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(packagePath)))
                    {
                        byte[] buffer = new byte[0x1000];
                        ZipEntry entry;
                        while ((entry = zipStream.GetNextEntry()) != null)
                        {
                            if (entry.IsFile && entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(15712), StringComparison.OrdinalIgnoreCase))
                            {
                                MemoryStream plistStream = new MemoryStream();
                                // Copies until the current entry's data is exhausted, since
                                // ZipInputStream ends each entry's data at its boundary.
                                StreamUtils.Copy(zipStream, plistStream, buffer);
                                if (plistStream.Length > 0L)
                                {
                                    plistStream.Position = 0L;
                                }

                                info.PlistInfo = CFConverter.ManagedPropertyListFromXMLData(plistStream) as Dictionary<object, object>;
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                ZipConstants.DefaultCodePage = oldCodePage;
            }

            return info;
        }

        /// <summary>
        /// Returns a MemoryStream holding the first file entry whose name ends with nameSuffix,
        /// using a case-sensitive EndsWith. It returns null when nothing matches or the file cannot
        /// be opened. Copying stops when a read returns nothing or once the buffered length exceeds
        /// entry.Size, and on error the bytes copied so far are kept. This method leaves the code
        /// page as it is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Stream ReadEntryStream(string packagePath, string nameSuffix)
        {
            MemoryStream result = null;
            try
            {
                using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(packagePath)))
                {
                    ZipEntry entry;
                    while ((entry = zipStream.GetNextEntry()) != null)
                    {
                        if (!entry.IsFile || !entry.Name.EndsWith(nameSuffix))
                        {
                            continue;
                        }

                        result = new MemoryStream();
                        byte[] buffer = new byte[0x1000];
                        do
                        {
                            int readCount = zipStream.Read(buffer, 0, buffer.Length);
                            if (readCount <= 0)
                            {
                                break;
                            }

                            result.Write(buffer, 0, readCount);
                        }
                        while (result.Length <= entry.Size);
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Only a non-empty result is rewound; a null result is returned as null.
            if (result != null && result.Length > 0L)
            {
                result.Position = 0L;
            }

            return result;
        }

        /// <summary>
        /// Decompresses one entry into a new MemoryStream in 4 KB chunks, until the input returns
        /// no bytes or the buffered length exceeds entry.Size. A null entry gives null, and an
        /// empty entry gives an empty stream. Errors are swallowed and the bytes copied so far are
        /// returned; the rewind is then skipped, leaving the position at the end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Stream ReadEntryToMemory(ZipFile zipFile, ZipEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            MemoryStream result = new MemoryStream();
            try
            {
                using (Stream inputStream = zipFile.GetInputStream(entry))
                {
                    byte[] buffer = new byte[0x1000];
                    do
                    {
                        int readCount = inputStream.Read(buffer, 0, buffer.Length);
                        if (readCount <= 0)
                        {
                            break;
                        }

                        result.Write(buffer, 0, readCount);
                    }
                    while (result.Length <= entry.Size);
                }

                // Rewinding lets callers parse or read from the start; an empty stream is already
                // at 0.
                if (result.Length > 0L)
                {
                    result.Position = 0L;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        ///  Check package is copyright version or trial version
        /// </summary>
        /// <param name="packageFile"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckPackageCopyRight(string packageFile)
        {
            // True when at least two non-directory entries end with either looked-up suffix, with
            // counting stopped at the second. Names are not lower-cased first, unlike in
            // ReadEntryIfNotHidden. There is no catch, so an archive that cannot be opened throws
            // to the caller once the finally block has restored the code page.
            bool isCopyright = false;
            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            try
            {
                using (ZipFile zipFile = new ZipFile(packageFile))
                {
                    int fileCount = 0;
                    foreach (ZipEntry entry in zipFile)
                    {
                        if (!entry.IsDirectory)
                        {
                            if (entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(15746)) || entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(16552)))
                            {
                                fileCount++;
                                if (fileCount == 2)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    isCopyright = (fileCount == 2);
                }
            }
            finally
            {
                ZipConstants.DefaultCodePage = oldCodePage;
            }

            return isCopyright;
        }

        /// <summary>
        /// check whether it is a pxl/ipa package or an invalid package
        /// </summary>
        /// <param name="packageFile"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CheckAppPackageRight(string packageFile)
        {
            // Returns 2 when the archive holds the exact entry found by GetEntry, or otherwise
            // when at least two non-directory entries end with either looked-up suffix. Every
            // other case gives 0, and no other value is produced. As in CheckPackageCopyRight,
            // errors opening or reading the archive reach the caller.
            int isCopyright = 0;
            int oldCodePage = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
            try
            {
                using (ZipFile zipFile = new ZipFile(packageFile))
                {
                    ZipEntry zipEntry = zipFile.GetEntry(ResourceStrings.StringLookup.GetString(15692));// PXL archive
                    if (zipEntry != null)
                    {
                        isCopyright = 2;
                    }
                    else
                    {
                        int fileCount = 0;
                        foreach (ZipEntry entry in zipFile)
                        {
                            if (!entry.IsDirectory)
                            {
                                if (entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(15746)) || entry.Name.EndsWith(ResourceStrings.StringLookup.GetString(16552)))
                                {
                                    fileCount++;
                                    if (fileCount == 2)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        // The same two-file count as CheckPackageCopyRight, mapped to 2 or 0.
                        isCopyright = (fileCount == 2) ? 2 : 0;
                    }
                }
            }
            finally
            {
                ZipConstants.DefaultCodePage = oldCodePage;
            }

            return isCopyright;
        }

        public IPAPackageHelper()
        {
        }
    }
}
