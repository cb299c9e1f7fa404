/*
 * Copies the application's database out to a zip archive and replaces it from one, using WPF owner
 * windows and modal message dialogs. Export asks for a target path, zips the database file and
 * reports the outcome. Import first asks the user to confirm; DoImport then picks an archive,
 * extracts it into a fixed temp folder and copies the first .db file found over the database
 * beside the entry assembly, removing the temp folder in a finally block. Failures in either
 * direction are caught and shown to the user, not rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Zalvetor.UFEDPermissionManager.DAL;
using Zalvetor.UFEDPermissionManager.Properties;
using Ionic.Zip;
using log4net;
using Microsoft.Win32;
using Exodus.Controls.Dialogs;

namespace Zalvetor.UFEDPermissionManager
{
    public static class ImportExportHelper
    {
        /// <summary>
        /// Serves as both the dialogs' default extension and the filter pattern, so the filter
        /// string reads "&lt;description&gt;|*.cp".
        /// </summary>
        private const string Extension = "*.cp";

        static readonly ILog _log = LogManager.GetLogger(typeof(ImportExportHelper));

        /// <summary>
        /// Returns true only when the archive was written. A cancelled dialog gives false, and so
        /// does any exception, after its text is appended to the failure message and shown.
        /// </summary>
        internal static bool Export(System.Windows.Window ownerWindow)
        {
            try
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.DefaultExt = Extension;
                saveFileDialog.Filter = string.Format("{0}|{1}", Resources.ImportExportDialogFileFilter, Extension);
                saveFileDialog.Title = Resources.ExportDialog_Title;
                var result = saveFileDialog.ShowDialog(ownerWindow);

                if (result != true)
                {
                    return false;
                }

                string databasePath = DataProvider.GetDatabaseFilename();
                using (ZipFile zip = new ZipFile())
                {
                    // The empty archive directory puts the database at the archive root, which
                    // matters because DoImport searches for *.db only in the top level of the
                    // extraction folder.
                    zip.AddFile(databasePath, String.Empty);
                    zip.Save(saveFileDialog.FileName);
                }

                new MessageDialog(Resources.MessageExport_Complete,
                    Resources.MessageExport_Title,
                    System.Windows.MessageBoxButton.OK).ShowDialog();

                return true;
            }
            catch (Exception ex)
            {
                new MessageDialog(Resources.MessageExport_Failed + ex,
                    Resources.MessageTitle_Error,
                    System.Windows.MessageBoxButton.OK).ShowDialog();
                return false;
            }
        }

        /// <summary>
        /// The confirmation dialog's Closed handler does the work, so nothing is imported unless
        /// the user picks Yes.
        /// </summary>
        public static void Import(System.Windows.Window ownerWindow, Action onImportApproved = null)
        {
            MessageDialog dialog = new MessageDialog(
                Resources.MessageImport_Warning,
                Resources.MessageTitle_Warning, System.Windows.MessageBoxButton.YesNo);

            dialog.Closed += result =>
                                 {
                                     if (result == MessageDialog.ButtonYes)
                                     {
                                         DoImport(ownerWindow);
                                          // The callback runs after DoImport returns, whatever the
                                          // import's outcome, because the returned bool is not
                                          // checked here.
                                          if (onImportApproved != null)
                                          {
                                              onImportApproved();
                                          }
                                     }
                                 };

            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns false when the file dialog is cancelled or any step throws. Errors reach the
        /// outer catch and are reported, while the inner finally still cleans up the temp folder.
        /// </summary>
        private static bool DoImport(System.Windows.Window ownerWindow)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = Extension;
            openFileDialog.Filter = string.Format("{0}|{1}", Resources.ImportExportDialogFileFilter, Extension);
            openFileDialog.Title = Resources.ImportDialog_Title;

            var openFileDialogResult = openFileDialog.ShowDialog(ownerWindow);
            if (openFileDialogResult != true)
                return false;

            try
            {
                // get temp directory
                string unzipPath = Path.Combine(Path.GetTempPath(), "ZalvetorPermissions");

                try
                {
                    _log.InfoFormat("ImportExportHelper.Import: unzipping file '{0}'", unzipPath);
                    using (ZipFile zip = ZipFile.Read(openFileDialog.FileName))
                    {
                        // A leftover folder from an earlier run is removed first, so its stale
                        // files cannot be picked up by the *.db search below.
                        if (Directory.Exists(unzipPath))
                        {
                            _log.InfoFormat("ImportExportHelper.Import: tempPath '{0}' directory already exists. Deleting...", unzipPath);
                            DeleteDirectory(unzipPath);
                        }

                        _log.InfoFormat("ImportExportHelper.Import: Creating directory '{0}'", unzipPath);
                        Directory.CreateDirectory(unzipPath);
                        zip.ExtractAll(unzipPath, ExtractExistingFileAction.OverwriteSilently);

                    }

                    var databaseFilename = DataProvider.GetDatabaseFilename();

                    // First throws when no .db sits at the top level of the extracted archive, and
                    // that lands in the outer catch. With several matches, the first one GetFiles
                    // returns wins.
                    var newDatabaseFile = Directory.GetFiles(unzipPath, "*.db").First();
                    // Resolves the database name against the entry assembly's folder. If the name
                    // is already absolute, Path.Combine returns it unchanged.
                    var existingDatabaseFile =
                        Path.Combine(
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                            databaseFilename);

                    _log.InfoFormat("ImportExportHelper.Import: existing database filename '{0}'", existingDatabaseFile);
                    _log.InfoFormat("ImportExportHelper.Import: new database filename '{0}'", newDatabaseFile);

                    GC.Collect();


                    // The copy overwrites the old file in one call, so when it fails the existing
                    // database stays as it was.
                    _log.InfoFormat("ImportExportHelper.Import: Copying new database '{0}' to existing database path '{1}'", newDatabaseFile, existingDatabaseFile);
                    File.Copy(newDatabaseFile, existingDatabaseFile, true);
                    _log.InfoFormat("ImportExportHelper.Import: Copied! new database '{0}' to existing database path '{1}'", newDatabaseFile, existingDatabaseFile);
                }
                finally
                {
                    if (Directory.Exists(unzipPath))
                    {
                        DeleteDirectory(unzipPath);
                    }
                }


                new MessageDialog(Resources.MessageImport_Complete,
                    Resources.MessageImport_Title,
                    System.Windows.MessageBoxButton.OK).ShowDialog();

                return true;
            }
            catch (Exception ex)
            {
                new MessageDialog(Resources.MessageImport_Failed + ex,
                    Resources.MessageTitle_Error,
                    System.Windows.MessageBoxButton.OK).ShowDialog();

                return false;
            }
        }

        /// <summary>
        /// Clears each file's attributes before deleting it so read-only files do not block
        /// removal, recurses into subfolders, then deletes the emptied folder itself.
        /// </summary>
        private static void DeleteDirectory(string targetDir)
        {
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // Resetting the folder's own attributes lets a read-only directory be deleted too.
            new DirectoryInfo(targetDir) { Attributes = FileAttributes.Normal }.Delete(true);
        }
    }
}
