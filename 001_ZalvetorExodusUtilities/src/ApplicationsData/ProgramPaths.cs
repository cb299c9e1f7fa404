using System;
using System.IO;

namespace Zalvetor.Exodus.Utilities.ApplicationsData
{
    /// <summary>
    /// Paths of an application, rooted on the per-user or system locations of the machine.
    /// </summary>
    public class ProgramPaths
    {
        public ProgramPaths(string companyName, string productName)
        {
            ApplicationFolderName = Path.Combine(companyName, productName);
        }

        /// <summary>
        /// The company folder, then the product folder.
        /// </summary>
        public string ApplicationFolderName { get; }

        protected string GetProgramFilesFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        /// <summary>
        /// Returns the application folder within the folder shared by all users
        /// </summary>
        protected virtual string GetCommonPersistentFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationFolderName);
        }

        /// <summary>
        /// Returns the path of the folder where requested update files are to be downloaded to
        /// </summary>
        public virtual string PathUpdateDownloadFolder => Path.Combine(GetCommonPersistentFolder(), "Updates");

        /// <summary>
        /// Returns the path of the debug folder where user logs should be located
        /// </summary>
        public virtual string PathDebugFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationFolderName, "debug");

        /// <summary>
        /// Returns the application folder under default 'Program Files' folder.
        /// </summary>
        public virtual string GetExodusProgramFilesPath()
        {
            return Path.Combine(GetProgramFilesFolder(), ApplicationFolderName);
        }
    }
}
