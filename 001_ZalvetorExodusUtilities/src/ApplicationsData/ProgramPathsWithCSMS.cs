using System.IO;
using log4net;

namespace Zalvetor.Exodus.Utilities.ApplicationsData
{
    /// <summary>
    /// Paths rooted on fixed D: folders instead of the base class's per-user or system locations.
    /// </summary>
    public class ProgramPathsWithCSMS : ProgramPaths
    {
        private readonly ILog _log;
        public ProgramPathsWithCSMS() : base("Zalvetor", "Exodus")
        {            
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Returns the Safe location directory
        /// </summary>
        // ReSharper disable once ConvertToAutoProperty
        public string SafeLocationDir => "D:\\CPDF";

        /// <summary>
        /// Returns the path of the Exodus folder within a common persistent folder
        /// </summary>
        /// <returns></returns>
        protected override string GetCommonPersistentFolder()
        {
            return Path.Combine(SafeLocationDir, "Exodus");
        }

        /// <summary>
        /// Returns the path of the folder where requested update files are to be downloaded to
        /// </summary>
        public override string PathUpdateDownloadFolder => SafeLocationDir;

        /// <summary>
        /// Returns the path of the debug folder where user logs should be located
        /// </summary>
        public override string PathDebugFolder => "D:\\debug\\";

        /// <summary>
        /// Returns the exodus folder under default 'Program Files' folder.
        /// </summary>
        /// <returns></returns>
        public override string GetExodusProgramFilesPath()
        {
            var programFiles = GetProgramFilesFolder();
            // ApplicationFolderName comes from the base class, which was given "Zalvetor" and
            // "Exodus".
            var programFilesPath = Path.Combine(programFiles, ApplicationFolderName);

            _log.InfoFormat("GetExodusProgramFilesPath: {0}", programFilesPath);

            return programFilesPath;
        }
    }
}
