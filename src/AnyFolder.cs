/*
 * Gives one folder-style interface over a plain directory, a zip archive or a listing type loaded
 * from a library named by a path scheme, keeping the chosen backend in fs. Each public operation
 * starts backend selection through InitFromPath on first use if fs is still null, then passes the
 * call on with the path made relative to pathPrefix by PathRelative. Close and Dispose clear fs,
 * so the next operation chooses a backend again from the path it receives.
 */
#region Using directives

using System;
using System.IO;
using System.Windows.Forms;
using FSUtilsNS;
using System.Linq;

#endregion

namespace FSUtilsNS
{
    /**********************************************************************
     * 
     * AnyFolder
     *  
     * Richtige Folder (LocalFolder), Zip-Archive (ZipFolder) und zukünftige
     *    Containerformate einheitlich verwalten
     *    
     **********************************************************************/
    public class AnyFolder : FolderListingBase, IDisposable
    {

        #region VARIABLES

        /// <summary>
        /// Backend that receives every delegated call; while it is null the instance is
        /// uninitialized and most operations initialize it from their own path argument.
        /// </summary>
        public FolderListingBase fs;
        /// <summary>
        /// Root that PathRelative strips from incoming paths: the zip file name for archives, the
        /// folder for the path-based local constructor, empty for library-loaded backends, null for
        /// the shared local instance.
        /// </summary>
        string pathPrefix;

        static AnyFolder _localFolderInstance;
        /// <summary>
        /// Created on first access around LocalFolder.Instance; its pathPrefix stays null, so
        /// PathRelative hands paths to the backend unchanged.
        /// </summary>
        public static AnyFolder LocalFolderInstance
        {
            get
            {
                if (_localFolderInstance == null)
                {
                    _localFolderInstance = new AnyFolder();
                    _localFolderInstance.fs = LocalFolder.Instance;
                }
                return _localFolderInstance;
            }
        }

        #endregion


        #region LIFECYCLE

        /// <summary>
        /// Leaves fs null, so the backend is chosen by the first operation that takes a path.
        /// </summary>
        public AnyFolder()
        {

        }

        /// <summary>
        /// Passes bUseAbsolutePathes as false, so a non-zip path roots the LocalFolder at path and
        /// sets pathPrefix to it.
        /// </summary>
        public AnyFolder(string path, FileMode mode = FileMode.Open)
        {
            InitFromPath(path, mode, FileAccess.ReadWrite, false);
        }

        /// <summary>
        /// Creates the directory if it is missing and roots a LocalFolder there.
        /// </summary>
        public AnyFolder(string path, bool bIsLocalFolder)
        {
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            fs = new LocalFolder(path);
            pathPrefix = path;
        }
        #endregion

        #region QUERIES

        // CLASSIFIERS

        public bool IsZip()
        {
            if (fs != null)
            {
                if (fs is ZipFolder)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for any backend other than ZipFolder and LocalFolder, and also when fs is
        /// null.
        /// </summary>
        public bool IsCustomFs()
        {
            if (fs != null)
            {
                if (fs is ZipFolder)
                    return false;
                if (fs is LocalFolder)
                    return false;
            }
            return true;
        }

        public bool IsInitialized { get { return fs != null; } }

        // ATTRIBUTES

        public override string Id
        {
            get
            {
                if (fs == null)
                    return "Not initialized";
                return fs.Id;
            }

        }

        /// <summary>
        /// Reads fs without a null check, so the instance must already be initialized.
        /// </summary>
        public override string FolderName
        {
            get { return fs.FolderName; }

        }

        #endregion


        #region COMMANDS

        /// <summary>
        /// With fs null, the path argument picks the backend before listing; the same lazy pattern
        /// is used by most commands below.
        /// </summary>
        public override string[] GetFileList(string path = "", string pattern = "*", string listOpt = "")
        {
            if (fs == null)
                InitFromPath(path);
            return fs.GetFileList(PathRelative(path), pattern, listOpt);
        }

        public override string[] GetFolderList(string path = "", string pattern = "*", SearchOption searchOption = SearchOption.AllDirectories, string listOpt = "")
        {
            if (fs == null)
                InitFromPath(path);
            return fs.GetFolderList(PathRelative(path), pattern, searchOption, listOpt);
        }

        public override System.IO.Stream Open(string path, System.IO.FileMode mode = System.IO.FileMode.Open, System.IO.FileAccess access = System.IO.FileAccess.ReadWrite)
        {
            if (fs == null)
                InitFromPath(path, mode, access);
            return fs.Open(PathRelative(path), mode, access);
        }

        /// <summary>
        /// Picks the backend in this order: a scheme prefix, then the first zip-named path element
        /// that is not a directory, then a LocalFolder. A LocalFolder or a ZipFolder on the same
        /// zip file is kept rather than replaced.
        /// </summary>
        public void InitFromPath(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.ReadWrite, bool bUseAbsolutePathes = true)
        {
            // scheme prefix detection
            int iPos = path.IndexOf("://");
            if (iPos != -1)
            {
                // split scheme
                string scheme = path.Substring(0, iPos).ToLower();
                // "zip" and "lfs" only strip the prefix and continue with normal detection; any
                // other scheme names a library to load.
                switch (scheme)
                {
                    case "zip":
                        path = path.Substring(iPos + 3);
                        break;
                    case "lfs":
                        path = path.Substring(iPos + 3);
                        break;
                    default:
                        // determine which subtype is needed
                        // and use the FolderListingBase found in the library
                        // (the scheme names a library file, never a path)
                        if (scheme.Length == 0 || scheme.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                            throw new ArgumentException("Unknown media specified: '" + scheme + "'");

                        // Relative name, so File.Exists and LoadFrom resolve it against the
                        // current working directory.
                        string fileName = scheme + ".dll";

                        // check if file exists
                        if (!System.IO.File.Exists(fileName))
                            throw new ArgumentException("Unknown media specified: '" + scheme + "'");

                        // load library
                        var library = System.Reflection.Assembly.LoadFrom(fileName);
                        if (library == null)
                            throw new ArgumentException("Unknown media specified: '" + scheme + "'");

                        // search for (first available) typecast to FolderListingBase
                        // and use it
                        var fsType = (from t in library.GetTypes()
                                      where typeof(FolderListingBase).IsAssignableFrom(t)
                                      select t).FirstOrDefault();
                        // The first type in the library that is assignable to FolderListingBase is
                        // used. It must have a constructor taking the path after "://" as its only
                        // argument.
                        if (fsType == null)
                            throw new ArgumentException("Unknown media specified: '" + scheme + "'");

                        fs = (FolderListingBase)Activator.CreateInstance(fsType, path.Substring(iPos+3));
                        // An empty prefix makes PathRelative strip nothing but a leading separator
                        // from later paths.
                        pathPrefix = "";
                        return;
                }
            }

            // Stays null when absolute paths are requested; the LocalFolder is then built with a
            // null root.
            string filename = null;
            if (!bUseAbsolutePathes)
                filename = path;

            // No path specified
            if (path == null)
            {
                if (fs == null || !(fs is LocalFolder))
                {
                    fs = new LocalFolder(filename);
                    pathPrefix = filename;
                }
                return;
            }

            // try zip file access
            string[] elements = path.Split(new char[] { '\\', '/' });
            // Example: "C:/data/a.zip/sub/f.txt" splits into C:, data, a.zip, sub, f.txt; at i=2
            // the zip name is rebuilt with backslashes as "C:\data\a.zip".
            for (int i = 0; i < elements.Length; i++)
            {
                if (ZipFolder.IsZipExtension(elements[i]))
                {
                    string[] zipElements = new string[i + 1];
                    Array.Copy(elements, zipElements, zipElements.Length);
                    string zipFilename = string.Join("\\", zipElements);

                    // A directory whose name has a zip extension is skipped, so the search goes on
                    // to deeper elements.
                    if (!System.IO.Directory.Exists(zipFilename))
                    { // file is no folder
                        // Opening is skipped when the current ZipFolder already has this exact
                        // file name, so repeated calls reuse the open archive.
                        if (fs == null || !(fs is ZipFolder) || (fs as ZipFolder).zipFilename != zipFilename)
                        {
                            // Init ZIPFolder for path and zipname
                            try
                            {
                                fs = new ZipFolder(zipFilename, mode);
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                // If the archive cannot be found, a later element with a zip
                                // extension is tried; if none succeeds, the LocalFolder fallback
                                // runs.
                                continue;
                            }
                        }
                        pathPrefix = zipFilename;
                        return;
                    }
                }
            }

            // no zip in path... use local folder      
            string directoryname = System.IO.Path.GetDirectoryName(path);
            string filen = System.IO.Path.GetFileName(path);

            if (fs == null || !(fs is LocalFolder))
            {
                fs = new LocalFolder(filename);
                pathPrefix = filename;
            }
        }

        /// <summary>
        /// Only relative names count: drive-rooted paths, UNC paths and names with a zip extension
        /// return false.
        /// </summary>
        public static bool IsLocalFolderName(string path)
        {
            if (path.Length >= 3 && path[1] == ':' && path[2] == '\\')
                return false; // e.g. C:\data\zip\archive.zip
            if (path.StartsWith(@"\\"))
                return false; // e.g. \\server.example\share\...

            if (ZipFolder.IsZipExtension(path))
                return false;

            return true;
        }

        public override bool IsFolderEmpty(string path)
        {
            // Unlike the other commands, this one does not initialize from the path; it throws
            // when no backend is set.
            if (fs == null)
            {
                throw new NullReferenceException();
            }
            return fs.IsFolderEmpty(PathRelative(path));
        }

        public override void CreateFolder(string path)
        {
            if (fs == null)
                InitFromPath(path);
            fs.CreateFolder(PathRelative(path));
        }

        /// <summary>
        /// A FileNotFoundException during backend selection means the folder does not exist;
        /// exceptions from the backend itself are not caught here.
        /// </summary>
        public override bool FolderExists(string path)
        {
            try
            {
                if (fs == null)
                    InitFromPath(path);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            return fs.FolderExists(PathRelative(path));
        }

        public override bool FileExists(string path)
        {
            try
            {
                if (fs == null)
                    InitFromPath(path);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            return fs.FileExists(PathRelative(path));
        }

        public override FileOrFolderAttributes GetAttributes(string file, string attributes = "lastaccesstime,creationtime,lastwritetime,attributes")
        {
            if (fs == null)
            {
                InitFromPath(file);
            }
            return fs.GetAttributes(PathRelative(file), attributes);
        }

        /// <summary>
        /// For a local backend the FileInfo is built from the full path as given, not the relative
        /// one; any other backend gets a FileInfo for NUL.
        /// </summary>
        public FileInfo GetFileInfo(string path)
        {
            if (fs == null)
            {
                InitFromPath(path);
            }
            if (fs is LocalFolder)
                return new FileInfo(path);
            else
                return new FileInfo("NUL");
        }

        public override void SetAttributes(string file, FileOrFolderAttributes attr)
        {
            if (fs == null)
            {
                InitFromPath(file);
            }
            fs.SetAttributes(PathRelative(file), attr);
        }

        public override void DeleteFile(string file)
        {
            if (fs == null)
            {
                InitFromPath(file);
            }
            fs.DeleteFile(PathRelative(file));
        }

        public override void DeleteFolder(string folder)
        {
            if (fs == null)
            {
                InitFromPath(folder);
            }
            fs.DeleteFolder(PathRelative(folder));
        }

        /// <summary>
        /// Does nothing when no backend is set, so there is nothing to flush.
        /// </summary>
        public override void Save()
        {
            if (fs == null)
                return;

            fs.Save();
        }

        /// <summary>
        /// With bMakeRelative true, strips pathPrefix and one separator. Example: prefix
        /// "C:\data\a.zip" and "c:\data\a.zip\sub\f.txt" give "sub\f.txt", because the match
        /// ignores case. With false, paths not under the prefix get the prefix and a backslash put
        /// in front.
        /// </summary>
        public string PathRelative(string path, bool bMakeRelative = true)
        {
            if (pathPrefix == null)
                return path;

            if (!path.StartsWith(pathPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                if (bMakeRelative)
                    return path;

                return pathPrefix + '\\' + path;
            }

            // Covers a path equal to the prefix, which becomes "", and a path whose next character
            // is not a separator; in that case only the prefix characters are cut off.
            if (path.Length == pathPrefix.Length || !FolderListingBase.IsPathSeparator(path[pathPrefix.Length]))
            {
                if (bMakeRelative)
                    return path.Substring(pathPrefix.Length);
                
                return path.Length == pathPrefix.Length ? path : pathPrefix + '\\' + path;
            }

            // if Path starts with Zipfile then remove it, 
            if (bMakeRelative)
                return path.Substring(pathPrefix.Length + 1);

            return path;
        }

        /// <summary>
        /// Copies one file from this container into the temporary folder, or into its subFolder,
        /// and returns the local copy's full path. It returns "" when the folder cannot be set up
        /// or the copy fails.
        /// </summary>
        public string ExtractAsTemporary(ref string tempPath, string fileName, string subFolder = "")
        {
            string extractTempPath = tempPath;
            string relFilename;
            string extractTempFile;

            try
            {
                // Resolves tempPath through the ref parameter, so the caller gets back the folder
                // that was actually used.
                FolderListingBase.GetTempFolder(ref tempPath, null);

                relFilename = PathRelative(fileName);
                string name = Path.GetFileName(relFilename);
                extractTempFile = Path.Combine(tempPath, subFolder, name);

                if (subFolder != "")
                {
                    extractTempPath = Path.Combine(tempPath, subFolder);
                    if (!Directory.Exists(extractTempPath))
                        Directory.CreateDirectory(extractTempPath);
                }
            }
            catch (Exception e)
            {
                // extractTempPath still holds the caller's original tempPath unless the subfolder
                // step was reached, so the message shows the last folder attempted.
                FlexibleMessageBoxNS.FlexibleMessageBox.ShowError("Could not create temporary folder '" + extractTempPath + "': " + e.Message);
                return "";
            }

            // The target is the shared local instance; its null prefix lets extractTempFile pass
            // through as an absolute path.
            if (!FSUtils.CopyFile(this, LocalFolder.Instance, relFilename, extractTempFile))
                return "";

            return extractTempFile;
        }

        public override void Close(bool bSave)
        {
            if (fs != null)
                fs.Close(bSave);
            // Clearing fs makes the next operation choose a backend again from its path.
            fs = null;
        }

        /// <summary>
        /// The archive name is read before Close because Close clears fs. Any error during deletion
        /// is swallowed, and the instance ends uninitialized.
        /// </summary>
        public void DeleteZip()
        {
            string zipFilename = null;
            if (IsZip())
                zipFilename = fs.FolderName;

            if (fs != null)
                Close(false);

            try
            {
                if (zipFilename != null)
                    if (File.Exists(zipFilename))
                        File.Delete(zipFilename);
            }
            catch (Exception)
            {
            }

            fs = null;
        }

        #endregion

        #region Interface implementations

        /// <summary>
        /// Closes without saving, so changes not passed to Save are discarded.
        /// </summary>
        public void Dispose()
        {
            Close(false);
        }

        #endregion
    }
}
