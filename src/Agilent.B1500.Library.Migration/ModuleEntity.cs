using System;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Management;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.Migration
{
    /// <summary>
    /// The ModuleEntity implements the IModuleEntity interface and represents a directly accessible module.
    /// </summary>
    public class ModuleEntity : IModuleEntity
    {
        #region member variables

        private const string fileExtension      = "xml";
        private const string tempFileExtension  = "tmp";
        private const string backupFileExtension= "bak";

        private ModuleDescriptor        moduleDescriptor=null;  // descriptor record of module
        private ModuleDirectory         moduleDirectory =null;  // directory node of module
        private ModuleCategory          codeModuleCategory=null;// module category of the code module of the module
        private ModuleCategory          dataModuleCategory=null;// module category of the data module of the module
        private ProfileCategory         dataProfileCategory=null;// profile category of the data module of the module
        private Type                    codeModuleType=null;    // type of the code module of the module
        private ModuleDescriptor        backupModuleDescriptor=null;// backup of module descriptor  
        private bool                    phantomModule=false;        // flag to indicate phantom module
        private bool                    forceSave=false;            // flag to indicate force saving mode

        private static bool             reviseCommonProfile=false;  // flag to indicate revise common profile
        private static bool             removeCommonProfile=false;  // flag to indicate remove common profile

        private static string           reservedSpaceFile       = null;   // fully-qualified file name of reserved space
        private static string           reservedSpaceDrive      = null;   // drive letter of reserved space
        private static long             reservedSpaceSize       = 0;      // size in bytes of reserved space
        private static int              reservedSpaceUseCount   = 0;      // number of concurrent use of reserved space

        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool FlushFileBuffers(IntPtr hObject);
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CloseHandle(IntPtr hObject);

        #endregion

        #region (public) constructor and destructor

        /// <summary>
        /// Initializes an object of the ModuleEntity class. 
        /// Use this constructor to create the empty module entity. An empty module entity doesn't have a file in the directory tree, and you can access only the RelationId property.
        /// The ModuleId property is Guid.Empty.
        /// </summary>
        /// <param name="moduleDescriptor">the module descriptor of the module</param>
        /// <param name="moduleDirectory">the module directory of the directory node that the module belongs to</param>
        public ModuleEntity(ModuleDescriptor moduleDescriptor,ModuleDirectory moduleDirectory)
            :this(moduleDescriptor,moduleDirectory,null,null,null,null)
        {
        }

        private System.Guid moduleIdCandidate = Guid.Empty;
        /// <summary>
        /// Initializes an object of the ModuleEntity class with the specified parameters.
        /// Use this constructor to create the non-empty module entity.
        /// </summary>
        /// <param name="moduleDescriptor">the module descriptor of the module</param>
        /// <param name="moduleDirectory">the module directory of the directory node that the module belongs to</param>
        /// <param name="codeModuleCategory">the module category of the code module of the module</param>
        /// <param name="dataModuleCategory">the module category of the data module of the module</param>
        /// <param name="dataProfileCategory">the profile category of the data module of the module</param>
        /// <param name="codeModuleType">the type of the code module</param>
        public ModuleEntity (
                                ModuleDescriptor        moduleDescriptor,
                                ModuleDirectory         moduleDirectory,
                                ModuleCategory          codeModuleCategory,
                                ModuleCategory          dataModuleCategory,
                                ProfileCategory         dataProfileCategory,
                                Type                    codeModuleType
                            )
        {
            // The descriptor and directory are mandatory. The other four arguments are either all
            // supplied or all null. When all are null, initClass resolves them from the code
            // module's assembly.
            if (moduleDescriptor != null && moduleDirectory != null)
            {
                this.moduleDescriptor       = moduleDescriptor;
                this.moduleDirectory        = moduleDirectory;
                this.codeModuleCategory     = codeModuleCategory;
                this.dataModuleCategory     = dataModuleCategory;
                this.dataProfileCategory    = dataProfileCategory;
                this.codeModuleType         = codeModuleType;

                backupModuleDescriptor      = null;
                moduleIdCandidate           = Guid.Empty;
                phantomModule               = false;
                forceSave                   = false;

                initClass();

                // All four must be known after initClass. A data module whose code module cannot
                // be found by RelationId ends here with ArgumentException.
                if (this.codeModuleCategory!= null && this.dataModuleCategory!=null && this.dataProfileCategory!=null && this.codeModuleType != null)
                {
                    // A deleted module cannot be wrapped. The directory event handler is attached
                    // only after all checks pass, so a failed construction leaves no subscription.
                    if (IsDeleted == false)
                    {
                        addDirectoryStateEventHandler();
                    }
                    else
                    {
                        throw new ModuleInaccessibleException();
                    }
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        #endregion

        #region general properties

        /// <summary>
        /// Indicates whether to unload all profiles in the same directory when the system unloads the specified profile.
        /// When you run the system, set this value to true to initialize all profiles of other common directory trees.
        /// By default, this value is false. It is an error to use this property when any module instance exists.
        /// </summary>
        public static bool ReviseCommonProfile
        {
            // Static, so it applies to every entity in the process.
            set { reviseCommonProfile = value; }
            get { return reviseCommonProfile; }
        }

        /// <summary>
        /// Indicates whether to force removal of any profile even though it is a sole profile in the same directory.
        /// By default, this value is false. It is an error to use this property when any module instance exists.
        /// </summary>
        public static bool RemoveCommonProfile
        {
            set { removeCommonProfile = value; }
            get { return removeCommonProfile; }
        }

        #endregion

        #region interface properties

        /// <summary>
        /// Gets the module identifier that uniquely represents the module in the module repository.
        /// If the module doesn't exist in the directory tree, the value is Guid.Empty.
        /// </summary>
        public Guid ModuleId
        {
            get
            {
                verifyInstance();
                return moduleDescriptor.ModuleId;
            }
        }

        /// <summary>
        /// Gets the relative path to the module file from the directory of the directory tree to which the belonging directory node of the module belongs.
        /// The value begins but doesn't end with a directory separator.
        /// </summary>
        public string FilePath
        {
            get
            {
                verifyInstance();
                return moduleDescriptor.FilePath;
            }
        }

        /// <summary>
        /// Gets the name of the module file.
        /// </summary>
        public string FileName
        {
            get
            {
                verifyInstance();
                return moduleDescriptor.FileName;
            }
        }

        /// <summary>
        /// Gets the fully qualified path to the directory of the module".
        /// </summary>
        public string FileFullPath
        {
            get
            {
                verifyInstance();
                return Path.Combine(moduleDirectory.FullPath,FilePath);
            }
        }

        /// <summary>
        /// Gets the fully qualified file name of the module".
        /// </summary>
        public string FileFullName
        {
            get
            {
                verifyInstance();
                return Path.Combine(FileFullPath,FileName);
            }
        }

        /// <summary>
        /// Gets the relationship identifier that represents a related module in an other profile.
        /// </summary>
        public Guid RelationId
        {
            get
            {
                verifyInstance();
                return moduleDescriptor.RelationId;
            }
        }

        /// <summary>
        /// Gets the original identifier if the module in the parent profile that the module was overridden from;
        /// otherwise, gets the Guid.Empty.
        /// </summary>
        public Guid OriginalId
        {
            get
            {
                verifyInstance();
                return moduleDescriptor.OriginalId;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is permanently readonly.
        /// </summary>
        public bool IsPermanent
        {
            get
            {
                verifyInstance();
                return (getProperty() & ModuleProperties.PermanentModule) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is a composite module.
        /// </summary>
        public bool IsComposite
        {
            get
            {
                verifyInstance();
                return (getProperty() & ModuleProperties.CompositeModule) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is an override module of the module in the parent profile.
        /// </summary>
        public bool IsOverride
        {
            get
            {
                verifyInstance();
                return (getProperty() & ModuleProperties.OverrideModule) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is marked for deletion.
        /// </summary>
        public bool IsDelete
        {
            get
            {
                verifyInstance();
                return (getProperty() & ModuleProperties.DeleteModule) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is deleted.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                verifyInstance();
                return (getProperty() & ModuleProperties.DeletedModule) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is changed".
        /// </summary>
        public bool IsChanged
        {
            get
            {
                verifyInstance();
                return (getProperty() & ModuleProperties.ChangedModule) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the module is empty".
        /// </summary>
        public bool IsEmptyModule
        {
            get
            {
                verifyInstance();
                // Empty means either no id yet or a phantom produced by a profile redirect in
                // CreateInstance. Both cases save as a new module.
                return ModuleId == Guid.Empty || phantomModule==true;
            }
        }

        #endregion

        #region private properties

        private bool isCodeModule
        {
            // The module type is compared with that of a freshly created CodeModule. The same
            // applies to DataModule below.
            get { return moduleDescriptor.ModuleType == new CodeModule().ModuleType; }
        }

        private bool isDataModule
        {
            get { return moduleDescriptor.ModuleType == new DataModule().ModuleType; }
        }

        private bool isValidCodeModule
        {
            get { return (IsDeleted == false && IsEmptyModule == false && isCodeModule == true); }
        }

        private bool isValidDataModule
        {
            get { return (IsDeleted == false && IsEmptyModule == false && isDataModule == true); }
        }

        private bool isValidModule
        {
            get { return (IsDeleted == false && IsEmptyModule == false && (isCodeModule == true ||  isDataModule == true)); }
        }

        /// <summary>
        /// Indicates whether to save with force using reserved space.
        /// You can set and retrieve this value only before saving the module.
        /// By default, the this value is false.
        /// </summary>
        public bool ForceSave
        {
            set { forceSave = value; }
            get { return forceSave; }
        }

        /// <summary>
        /// Gets a fully-qualified file name of reserved space.
        /// </summary>
        /// <returns>a fully-qualified file name</returns>
        public static string GetReservedSpaceFile()
        {
            return reservedSpaceFile;
        }

        /// <summary>
        /// Sets a fully-qualified file name of the reserved space.
        /// You can set this value only when the current reserved space is not used.
        /// To expand effectivly, this method should be called again after setting files in reserved space empty if any file exists.
        /// To shrink the current file, shrink the current file after removing files in it, delete it, and then re-create the file.
        /// There is a change to use smaller space if free space is insufficient.
        /// </summary>
        /// <param name="fileFullName">a fully-qualified file name</param>
        /// <param name="fileSize">total size in bytes of the file that already exists or shoud be created</param>
        /// The file to be created should be located in a local drive.
        public static void SetReservedSpaceFile(string fileFullName, long fileSize)
        {
            if (fileFullName != null && fileFullName.Length > 0)
            {
                // The size must be positive and may not shrink below the current reserved size,
                // which starts at 0.
                if (fileSize > 0 && fileSize >= reservedSpaceSize)
                {
                    FileInfo file = new FileInfo(fileFullName);
                    string driveLetter = getDriveLetter(file.FullName);
                    // Without a drive letter, nothing is created or recorded and no error is
                    // raised.
                    if(driveLetter != null && driveLetter.Length > 0)
                    {
                        // Create the file before storing the fields, so a failed creation leaves
                        // the previous settings unchanged.
                        createReservedSpaceFile(file.FullName, fileSize);
                        reservedSpaceFile = file.FullName;
                        reservedSpaceDrive = driveLetter;
                        reservedSpaceSize = fileSize;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        private static string getDriveLetter(string fileFullName)
        {
            string driveLetter = null;
            // The path root is split on the first colon. "C:\" gives "C", while a root without a
            // colon (for example a UNC share) gives one element and null.
            string[] pathRoot = Path.GetPathRoot(fileFullName).Split(":".ToCharArray(), 2);
            if(pathRoot.Length >= 2) { driveLetter = pathRoot[0]; }
            return driveLetter;
        }

        private static void createReservedSpaceFile(string fileFullName, long fileSize)
        {
            // OpenOrCreate plus SetLength grows or truncates an existing file to the given size. A
            // size of 0 empties it.
            using(FileStream stream = new FileStream(fileFullName, FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.SetLength(fileSize);
            }
        }

        /// <summary>
        /// The last concurrent user re-grows the reserved file to its configured size. If the disk
        /// no longer has room, it retries with the reported free space, stepping down 4096 bytes
        /// each time until a size fits or the size reaches zero. For example, with 10000 bytes free
        /// it tries 10000, 5904 and 1808.
        /// </summary>
        private void retainReservedSpace()
        {
            // The lock object is the path string itself, so the count is guarded only while
            // reservedSpaceFile keeps the same string instance.
            lock(reservedSpaceFile)
            {
                // Decrement before testing, so the file is restored only when the count returns to
                // zero. The count is meant to be raised and lowered in pairs by freeReservedSpace
                // and retainReservedSpace.
                reservedSpaceUseCount--;
                if(reservedSpaceUseCount == 0)
                {
                    try
                    {
                        createReservedSpaceFile(reservedSpaceFile, reservedSpaceSize);
                    }
                    catch(IOException)
                    {
                        long freeSpace;
                        for(freeSpace = getFreeSpace(reservedSpaceDrive); freeSpace > 0; freeSpace -= 4096)
                        {
                            try
                            {
                                createReservedSpaceFile(reservedSpaceFile, freeSpace);
                                break;
                            }
                            catch(IOException)
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first concurrent user truncates the reserved file to zero bytes, releasing its disk
        /// space for the save. Later users only raise the count.
        /// </summary>
        private void freeReservedSpace()
        {
            lock(reservedSpaceFile)
            {   
                if(reservedSpaceUseCount == 0) { createReservedSpaceFile(reservedSpaceFile, 0); }
                reservedSpaceUseCount++;
            }
        }

        private long getFreeSpace(string driveLetter)
        {
            ulong freeSpace = 0;
            // An empty or null drive letter yields 0 free bytes, which makes the retry loop in
            // retainReservedSpace do nothing.
            if(driveLetter != null && driveLetter.Length > 0)
            {
                // WMI key for the logical disk. A drive letter of "C" becomes
                // Win32_LogicalDisk.DeviceID='C:'. FreeSpace is reported in bytes as an unsigned
                // 64-bit value.
                string driveName = string.Format("Win32_LogicalDisk.DeviceID='{0}:'", driveLetter);
                using(ManagementObject disk = new ManagementObject(driveName))
                {
                    freeSpace = (ulong)disk["FreeSpace"];
                }
            }
            return Convert.ToInt64(freeSpace);
        }

        #endregion

        #region interface methods

        /// <summary>
        /// Creates a FileInfo object for the module object.
        /// The module must be not empty module, and must exist in the store.
        /// </summary>
        /// <returns>FileInfo object</returns>
        public FileInfo CreateFile()
        {
            FileInfo file = null;
            lock(this)
            {
                verifyInstance();
                if (isValidModule)
                {
                    file = new FileInfo(FileFullName);
                }
            }
            return file;
        }

        /// <summary>
        /// Creates an instance of the module object.
        /// The module must be not deleted module.
        /// The module instance is empty object if the module is empty module.
        /// </summary>
        /// <returns>the IFunctionModule object that the module represents</returns>
        public IFunctionModule CreateInstance()
        {
            IFunctionModule module = null;
            lock(this)
            {
                verifyInstance();
                if (IsDeleted == false)
                {
                    if (isDataModule)
                    {
                        if (IsEmptyModule)
                        {
                            // An empty data module yields a default instance of the code module
                            // type instead of reading a file.
                            module = (IFunctionModule)Activator.CreateInstance(codeModuleType);
                        }
                        else
                        {
                            XmlSerializer serializer = new XmlSerializer(codeModuleType);
                            using (StreamReader reader = new StreamReader(FileFullName))
                            {
                                module = (IFunctionModule)serializer.Deserialize(reader);
                            }
                        }

                        // A data module whose directory lacks its own profile but carries
                        // CommonProfile is redirected to its default profile directory. It is then
                        // flagged as phantom, which makes it empty, so the next save creates a new
                        // file there instead of touching the common one.
                        if (verifyProfileDirectory() == false)
                        {
                            switchProfileDirectoryToDefault();
                            phantomModule = true;
                            initClass();
                        }

                        if (module is IModuleLoadable)
                        {
                            ((IModuleLoadable)module).ModuleEntity = this;
                        }
                    }
                    else if (isCodeModule)
                    {
                        // A code module has no file of its own to load. A transient data entity
                        // (id Guid.Empty, RelationId set to this module's id) is created in the
                        // default profile directory and produces the instance.
                        ModuleEntity moduleEntity = CreateDataModuleEntity();
                        if (moduleEntity != null)
                        {
                            module = moduleEntity.CreateInstance();
                        }
                    }
                }
                else
                {
                    throw new ModuleInaccessibleException();
                }
            }
            return module;
        }

        /// <summary>
        /// Removes the module from the directory set of the module repository, which is week operation.
        /// If the profile category of the module is CommonProfile, and there is no other module in the same directory,
        /// this method call do nothing if the RemoveCommonProfile property is false.
        /// If a removal of the module causes a pending removal of other dependent module,
        /// the module will remain, whilst the other module will be removed without ignoring the value of RemoveCommonProfile property.
        /// A dependent module can remain even thought no dependent module exists,
        /// since a pending removal is not deterministic.
        /// It is an error if the module is a permanent module.
        /// </summary>
        public void Remove()
        {
            remove(false);
        }

        /// <summary>
        /// A remove always sets DeleteModule. It also sets DeletedModule only when no undeleted
        /// module in any directory depends on this one. Otherwise the module stays, marked for a
        /// pending removal.
        /// </summary>
        private void remove(bool force)
        {
            lock(this)
            {
                verifyInstance();
                if (isValidModule)
                {
                    if (IsPermanent == false || force == true)
                    {
                        // In a directory that carries CommonProfile, removal is skipped silently
                        // unless RemoveCommonProfile is set or the call is forced.
                        if (removeCommonProfile == true || moduleDirectory.ProfileCategories.Contains(new Agilent.B1500.Library.ServiceInterface.CommonProfile()) == false || force)
                        {
                            ModuleProperties oldProperty = getProperty();
                            ModuleProperties newProperty = oldProperty;
                            newProperty |= ModuleProperties.DeleteModule;
                            if (isRemovable(ModuleId) == true)     // To avoid removal of an active module.
                            {
                                newProperty |= ModuleProperties.DeletedModule;  
                            }
                            // A module already marked is not saved again.
                            if (newProperty != oldProperty)
                            {
                                setProperty(newProperty);
                                // Only a completed deletion cascades to depended modules. A
                                // pending one just persists the DeleteModule flag.
                                if (IsDeleted == true)
                                {
                                    extendRemoval(ModuleId);
                                }
                                else
                                {
                                    SaveDescriptor();
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
        }

        /// <summary>
        /// Scans every directory under the root. A dependent id with no descriptor in a directory
        /// is ignored there. One dependent without DeletedModule is enough to block removal.
        /// </summary>
        private bool isRemovable(Guid dependedModule)
        {
            bool removable = true;
            foreach (ModuleDirectory directory in moduleDirectory.RootDirectory.GetDirectories())
            {
                GuidCollection dependentModules = directory.DependencyControl.GetDependentModules(dependedModule);
                foreach (Guid dependentModule in dependentModules)
                {
                    ModuleDescriptor descriptor = directory.ModuleControl.GetModule(dependentModule);
                    if (descriptor != null)
                    {
                        ModuleProperties property = descriptor.Properties;
                        if ((property & ModuleProperties.DeletedModule) == 0)
                        {
                            removable = false;
                            break;
                        }
                    }
                }
                if (removable == false) { break; }
            }
            return removable;
        }

        private void extendRemoval(Guid dependentModule)
        {
            // Read the depended modules before saving this descriptor as deleted.
            GuidCollection dependedModules = moduleDirectory.DependencyControl.GetDependedModules(dependentModule);
            SaveDescriptor();
            foreach (Guid dependedModule in dependedModules)
            {
                foreach (ModuleDirectory directory in moduleDirectory.RootDirectory.GetDirectories())
                {
                    ModuleDescriptor descriptor = directory.ModuleControl.GetModule(dependedModule);
                    if (descriptor != null)
                    {
                        ModuleProperties property = descriptor.Properties;
                        // A depended module found in the first directory that has it is skipped
                        // when it is already deleted or carries none of the composite, delete or
                        // changed flags. Otherwise it is force-removed, which still defers when
                        // other modules depend on it.
                        if ((property & ModuleProperties.DeletedModule) != 0 || (property & (ModuleProperties.CompositeModule | ModuleProperties.DeleteModule | ModuleProperties.ChangedModule)) == 0)
                        {
                            break;
                        }
                        else
                        {
                            // The two-argument constructor resolves categories again from the code
                            // module assembly.
                            ModuleEntity moduleEntity = new ModuleEntity(descriptor, directory);
                            moduleEntity.remove(true);
                            moduleEntity.Release();
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the module from the directory tree to which the belonging directory node of the module belongs to other directory tree with the specified profile category.
        /// If a file in the destination file already exists, it is an error.
        /// If there is no suitable destination directory node, a destination directory node is newly created.
        /// It is an error unless the module is a non-empty data module.
        /// The move operation of a module means, in effect, the migration of the profile.
        /// </summary>
        /// <param name="profile">a profile category in which the module is to be created</param>
        public void MoveTo(ProfileCategory profile)
        {
            if (profile != null)
            {
                lock(this)
                {
                    verifyInstance();
                    if (isValidDataModule)
                    {
                        ModuleDirectory directory = getProfileDirectory(profile);
                        // When the target profile directory is the current one, or the module has
                        // no descriptor snapshot, the call returns without doing anything.
                        if (moduleDirectory != directory && backupModuleDescriptor != null)
                        {
                            FileInfo srcFile = CreateFile();
                            if (srcFile.Exists == true)
                            {
                                FileInfo dstFile = new FileInfo(createDstFileFullName(directory.FullPath));
                                Directory.CreateDirectory(dstFile.DirectoryName);
                                if (dstFile.Exists == false)
                                {
                                    // The file is moved first. Each later failure undoes its own
                                    // step in reverse order, ending by moving the file back, so
                                    // the descriptor and the file stay in the same directory.
                                    srcFile.MoveTo(dstFile.FullName);
                                    try
                                    {
                                        ModuleDescriptor descriptor = backupModuleDescriptor.Copy();
                                        // Dependencies are read from the old directory before the
                                        // descriptor is removed from it.
                                        GuidCollection dependedModules = moduleDirectory.DependencyControl.GetDependedModules(descriptor.ModuleId);

                                        directory.ModuleControl.AddModule(descriptor);
                                        try
                                        {
                                            directory.DependencyControl.AddDependencies(descriptor.ModuleId, dependedModules);
                                            moduleDirectory.ModuleControl.RemoveModule(descriptor.ModuleId);

                                            moduleDescriptor = descriptor;
                                            switchDirectory(directory);
                                        }
                                        catch
                                        {
                                            directory.ModuleControl.RemoveModule(descriptor.ModuleId);
                                            throw;
                                        }
                                    }
                                    catch
                                    {
                                        dstFile.MoveTo(FileFullName);
                                        throw;
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException();
                                }
                            }
                            else
                            {
                                throw new FileNotFoundException();
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Copies the module from the directory tree to which the belonging directory node of the module belongs to other directory tree.
        /// Effectively, this method works same as the CopyTo(DirectoryTree directoryTree, false).
        /// </summary>
        /// <param name="directoryTree">a directory tree</param>
        public void CopyTo(ModuleDirectory directoryTree)
        {
            CopyTo(directoryTree,false);
        }

        /// <summary>
        /// Copies the module from the directory tree to which the belonging directory node of the module belongs to other directory tree.
        /// Directory tree should be initialized before calling this method.
        /// If a file in the destination file already exists, it is an error.
        /// It is an error unless the module is a non-empty module even though it has a non-empty module in the same profile.
        /// The result directory tree does not have the profile category of the module when it is CommonProfile and there are no other module in the same directory.
        /// The copy operation of a module means, in effect, the creation of the profile.
        /// Threading may be an issue for this method.
        /// </summary>
        /// <param name="directoryTree">a directory tree</param>
        /// <param name="extended">a flag whether to extended the search space of module</param>
        public void CopyTo(ModuleDirectory directoryTree, bool extended)
        {
            if (directoryTree != null)
            {
                lock(this)
                {
                    verifyInstance();
                    if (isValidModule)
                    {
                        // Copying within the same directory tree is rejected. The destination
                        // directory is the first one in the target tree matching this module's
                        // data profile and category.
                        if (moduleDirectory.RootDirectory != directoryTree.RootDirectory)
                        {
                            ModuleDirectory directory = getProfileDirectory(dataProfileCategory, dataModuleCategory, directoryTree);
                            FileInfo srcFile = CreateFile();
                            if (srcFile.Exists == true)
                            {
                                FileInfo dstFile = new FileInfo(createDstFileFullName(directory.FullPath));
                                Directory.CreateDirectory(dstFile.DirectoryName);
                                if (dstFile.Exists == false)
                                {
                                    srcFile.CopyTo(dstFile.FullName);
                                }
                                else
                                {
                                    throw new InvalidOperationException();
                                }

                                ModuleDescriptor descriptor = backupModuleDescriptor.Copy();
                                GuidCollection dependedModules = moduleDirectory.DependencyControl.GetDependedModules(descriptor.ModuleId);

                                directory.ModuleControl.AddModule(descriptor);
                                try
                                {
                                    directory.DependencyControl.AddDependencies(descriptor.ModuleId, dependedModules);
                                }
                                catch
                                {
                                    directory.ModuleControl.RemoveModule(descriptor.ModuleId);
                                    throw;
                                }

                                // With extended set, each depended module that is not deleted is
                                // copied recursively, again with extended set. A dependency
                                // reached twice finds its destination file already present and
                                // throws.
                                if (extended)
                                {
                                    extendCopy(directoryTree, dependedModules);
                                }
                            }
                            else
                            {
                                throw new FileNotFoundException();
                            }
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        private void extendCopy(ModuleDirectory directoryTree, GuidCollection dependedModules)
        {
            if (directoryTree is ModuleDirectory && dependedModules is GuidCollection && dependedModules.Count > 0)
            {
                foreach (Guid dependedModule in dependedModules)
                {
                    foreach (ModuleDirectory directory in moduleDirectory.RootDirectory.GetDirectories())
                    {
                        ModuleDescriptor descriptor = directory.ModuleControl.GetModule(dependedModule);
                        if (descriptor != null)
                        {
                            ModuleProperties property = descriptor.Properties;
                            if ((property & ModuleProperties.DeletedModule) != 0)
                            {
                                break;
                            }
                            else
                            {
                                ModuleEntity moduleEntity = new ModuleEntity(descriptor, directory);
                                try
                                {
                                    moduleEntity.CopyTo(directoryTree, true);
                                }
                                finally
                                {
                                    moduleEntity.Release();
                                }
                            }
                            break;
                        }
                    }
                }
            }
        }

        private string createDstFileFullName(string fullPath)
        {
            // The destination keeps the module's relative path and file name under the target
            // directory.
            return Path.Combine(Path.Combine(fullPath, FilePath), FileName);
        }

        /// <summary>
        /// Saves the module.
        /// If neither file nor descriptor of current module does not exist, this method creates new file and descriptor.
        /// Otherwise, If the module is an empty module, this method create new file and descriptor with a new identifier for the current module.
        /// If the module is already an overridden module, this method updates the current file and descriptor.
        /// Otherwise, this method creates new file and descriptor with a new identifier of itself, and then marks the original module as an updated module.
        /// Threading may be an issue for this method.
        /// </summary>
        /// <param name="module">an object to be saved corresponding to the module</param>
        public void Save(IFunctionModule module)
        {
            Save(module,null);
        }

        /// <summary>
        /// Saves the module with the dependencies.
        /// Before saving the module, this method makes the remove module operation for the removed dependencies.
        /// This method internally calls the Save(IFunctionModule module, GuidCollection dependencies, false) method.
        /// </summary>
        /// <param name="module">an object to be saved corresponding to the module</param>
        /// <param name="dependencies">an identifier collection of related dependencies</param>
        public void Save(IFunctionModule module, GuidCollection dependencies)
        {
            Save(module, dependencies, false);
        }

        /// <summary>
        /// Saves the module with the dependencies.
        /// The module must be not a composite module, read only module, and a data module.
        /// Before saving the module, this method makes the remove module operation for the removed dependencies.
        /// When the two modules are the identical module, their module identifiers are identical in the interface sense but not necessarily in the reference sense.
        /// </summary>
        /// <param name="module">an object to be saved corresponding to the module</param>
        /// <param name="dependencies">an identifier collection of related dependencies</param>
        /// <param name="compare">a flag to indicate whether this method saves the module after comparing the two modules by content not by reference</param>
        public void Save(IFunctionModule module, GuidCollection dependencies, bool compare)
        {
            // The reserved-space path is taken only when a reserved file was configured. Otherwise
            // ForceSave has no effect.
            if (ForceSave == true && reservedSpaceFile != null)
            {
                saveInReservedSpace(module, dependencies, compare);
            }
            else
            {
                save(module, dependencies, compare);
            }
        }

        private void saveInReservedSpace(IFunctionModule module, GuidCollection dependencies, bool compare)
        {
            // freeReservedSpace and retainReservedSpace always run as a pair around the save. The
            // finally block restores the space even when the save throws.
            freeReservedSpace();
            try
            {
                save(module, dependencies, compare);
            }
            finally
            {
                retainReservedSpace();
            }
        }

        private void save(IFunctionModule module, GuidCollection dependencies, bool compare)
        {
            if (module != null)
            {
                lock(this)
                {
                    verifyInstance();
                    // The object being saved must carry this entity's id, and the entity must be a
                    // data module that is not deleted.
                    if (module.ModuleId == ModuleId && IsDeleted == false && isDataModule == true)
                    {
                        // A new module (empty, or not yet an override) is written under a fresh
                        // file named from moduleIdCandidate. An override module is written to a
                        // .tmp file next to its current file and then swapped in.
                        bool isNewModule = IsEmptyModule || IsOverride == false;
                        string fullImageName = isNewModule == true?
                                                createNewFileFullName() : createTmpFileFullName();
                        byte[] objectImage = createObjectImage(module);

                        // Content comparison only applies to a non-empty, non-override module with
                        // compare set. When the bytes match, fullImageName becomes null, which
                        // skips every descriptor and dependency update below.
                        if(IsEmptyModule||IsOverride||compare==false)
                        {
                            saveObjectImage(objectImage, fullImageName);
                        }
                        else if(compareObjectImage(objectImage) == false)
                        {
                            saveObjectImage(objectImage,fullImageName);
                        }
                        else
                        {
                            fullImageName=null;
                        }

                        if (fullImageName != null)
                        {
                            try
                            {
                                if (isNewModule == false)
                                {
                                    fixObjectImageFile(fullImageName);
                                    // Once the swap is done the .tmp name no longer exists.
                                    // Clearing it keeps the outer catch from deleting anything for
                                    // an override save; for a new module the catch deletes the new
                                    // file.
                                    fullImageName = null;
                                }

                                ModuleDescriptor newDescriptor = null;
                                if (isNewModule == true)
                                {
                                    // The new descriptor takes the candidate GUID as its id and
                                    // file name, and records the current id as OriginalId. For an
                                    // empty module that OriginalId is Guid.Empty.
                                    newDescriptor = moduleDescriptor.Copy();
                                    newDescriptor.ModuleId = moduleIdCandidate;
                                    newDescriptor.OriginalId = moduleDescriptor.ModuleId;
                                    newDescriptor.FileName = createNewFileName();
                                    moduleDirectory.ModuleControl.AddModule(newDescriptor);
                                }
                                else  // update current descriptor
                                {
                                    SaveDescriptor();
                                }

                                try
                                {
                                    // Mark the descriptor this entity was loaded from as changed,
                                    // so it is superseded by the new one. An empty module has no
                                    // backup, and an override module is updated in place, so
                                    // neither is marked.
                                    if (backupModuleDescriptor != null && !IsOverride)
                                    {
                                        ModuleDescriptor backupDescriptor = backupModuleDescriptor.Copy();
                                        backupDescriptor.Properties |= ModuleProperties.ChangedModule;
                                        moduleDirectory.ModuleControl.ChangeModule(backupDescriptor);
                                        backupModuleDescriptor = backupDescriptor;
                                    }
                                    if (newDescriptor != null)
                                    {
                                        // Only switch to the new descriptor after the original is
                                        // marked. Until then ModuleId still names the original.
                                        moduleDescriptor = newDescriptor;
                                    }
                                }
                                catch
                                {
                                    // Undo the added descriptor so a failed save leaves no
                                    // descriptor pointing at a file that the outer catch is about
                                    // to delete.
                                    if (newDescriptor != null)
                                    {
                                        moduleDirectory.ModuleControl.RemoveModule(newDescriptor.ModuleId);
                                    }
                                    throw;
                                }
                            }
                            catch
                            {
                                if (fullImageName != null)
                                {
                                    File.Delete(fullImageName);
                                }
                                throw;
                            }

                            // An override module's dependency list is replaced rather than merged:
                            // the old entries are cleared before the new ones are added.
                            if (IsEmptyModule == false && IsOverride == true)
                            {
                                moduleDirectory.DependencyControl.RemoveDependencies(ModuleId);
                            }

                            if (dependencies != null)
                            {
                                moduleDirectory.DependencyControl.AddDependencies(ModuleId, dependencies);
                            }

                            // The superseded original is removed with force once nothing undeleted
                            // depends on it. Force bypasses both the permanent check and the
                            // common-profile check. Otherwise it stays marked as changed, and
                            // extendRemoval can delete it later.
                            if (backupModuleDescriptor != null && (backupModuleDescriptor.Properties & ModuleProperties.ChangedModule)!=0 && isRemovable(backupModuleDescriptor.ModuleId)==true)
                            {
                                ModuleEntity moduleEntity = new ModuleEntity(backupModuleDescriptor, moduleDirectory,
                                                                            codeModuleCategory, dataModuleCategory, dataProfileCategory, codeModuleType);
                                moduleEntity.remove(true);
                                moduleEntity.Release();
                            }

                            // Clearing phantom and rerunning initClass takes a new descriptor
                            // snapshot and a new candidate GUID, so the next save of a new module
                            // gets a different id and file.
                            phantomModule = false;
                            initClass();
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        private string createNewFileName()
        {
            // The "B" format wraps the GUID in braces, so the file is named "{guid}.xml" in the
            // module's own directory.
            return Path.ChangeExtension(moduleIdCandidate.ToString("B"), fileExtension);
        }

        private string createNewFileFullName()
        {
            return Path.Combine(FileFullPath, createNewFileName());
        }

        private string createTmpFileFullName()
        {
            // The temporary and backup files sit next to the module file with the same base name,
            // so the swaps in fixObjectImageFile are renames within one directory.
            return Path.ChangeExtension(FileFullName, tempFileExtension);
        }

        private string createBakFileFullName()
        {
            return Path.ChangeExtension(FileFullName, backupFileExtension);
        }

        private byte[] createObjectImage(IFunctionModule module)
        {
            byte[] imageData = null;
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    XmlSerializer serializer = new XmlSerializer(module.GetType());
                    serializer.Serialize(writer, module);
                    // Flush the writer first, or characters still buffered in the StreamWriter are
                    // missing from stream.Length and from the image.
                    writer.Flush();
                    // Trim the capacity to the written length before GetBuffer, because GetBuffer
                    // returns the whole internal array. If 1000 bytes were written into a
                    // 1024-byte buffer, the image would otherwise carry 24 trailing zero bytes,
                    // and the length check in compareObjectImage would never match.
                    stream.Capacity = (int)stream.Length;
                    imageData = stream.GetBuffer();
                }
            }
            return imageData;
        }

        private bool compareObjectImage(byte[] imageData)
        {
            bool isMatch = false;
            if (imageData != null)
            {
                FileInfo file = CreateFile();
                // Matching lengths are checked first, which keeps imageData[index + i] inside the
                // array while the file is read in 4096-byte blocks.
                if (file.Exists && file.Length == imageData.Length)
                {
                    using (FileStream stream = file.OpenRead())
                    {
                        isMatch = true;
                        byte[] buffer = new byte[4096];
                        int count = 0;
                        int index = 0;
                        do
                        {
                            count = stream.Read(buffer, 0, buffer.Length);
                            if (count > 0)
                            {
                                for (int i = 0; i < count; i++)
                                {
                                    if (buffer[i] != imageData[index + i])
                                    {
                                        isMatch = false;
                                        break;
                                    }
                                }
                                index += count;
                            }
                        }
                        while (count > 0 && isMatch != false);
                    }
                }
            }
            return isMatch;
        }

        private void saveObjectImage(byte[] imageData, string imageFile)
        {
            Stream stream = Stream.Null;
            IntPtr handle = IntPtr.Zero;
            try
            {
                using(FileStream imageStream = new FileStream(imageFile, FileMode.Create, FileAccess.Write))
                {
                    stream = imageStream;
                    handle = imageStream.SafeFileHandle.DangerousGetHandle();
                    stream.Write(imageData, 0, imageData.Length);
                    stream.Flush();
                    // Force the OS cache to disk before the handle closes, so the file that
                    // fixObjectImageFile later renames into place already holds the full image on
                    // disk.
                    FlushFileBuffers(handle);
                }
            }
            catch
            {
                // On failure, close the partial file so File.Delete can remove it. If the managed
                // Close throws IOException, the raw handle is closed directly. Stream.Null stands
                // in when the FileStream was never opened.
                try
                {
                    stream.Close();
                }
                catch(IOException)
                {
                    CloseHandle(handle);
                }
                File.Delete(imageFile);
                throw;
            }
        }

        /// <summary>
        /// Replace the module file in three steps: drop a stale backup, move the current file to
        /// the backup name, then move the new image into place. If the last move fails, the backup
        /// is moved back, so the module file is never left missing. After success the .bak file
        /// stays on disk until the next update.
        /// </summary>
        private void fixObjectImageFile(string imageFile)
        {
            FileInfo bakfile = new FileInfo(createBakFileFullName());

            if (bakfile.Exists == true)
            {
                bakfile.Delete();
            }

            if (File.Exists(FileFullName) == true)
            {
                File.Move(FileFullName, bakfile.FullName);
            }

            try
            {
                File.Move(imageFile, FileFullName);
            }
            catch
            {
                File.Move(bakfile.FullName, FileFullName);
                throw;
            }
        }

        /// <summary>
        /// Saves the module descriptor.
        /// Threading may be an issue for this method.
        /// </summary>
        public void SaveDescriptor()
        {
            lock(this)
            {
                verifyInstance();
                // An empty or phantom module has no stored descriptor, so nothing is written.
                if (IsEmptyModule == false)
                {
                    moduleDirectory.ModuleControl.ChangeModule(moduleDescriptor);
                }
            }
        }

        /// <summary>
        /// Sets the specified properties as true, while properties not present in the specified parameter are unaffected.
        /// The module must be not a composite module.
        /// The module must be not deleted module when you call this method with the DeleteModule property.
        /// </summary>
        /// <param name="property">a module property to set as true</param>
        public void SetProperty(ModuleProperties property)
        {
            lock(this)
            {
                verifyInstance();
                // Only the permanent, composite and override flags pass through. The delete,
                // deleted and changed flags cannot be set or reset from outside. A non-empty
                // module additionally cannot be made composite.
                ModuleProperties normal = validateProperty(property);
                if (IsEmptyModule == false)
                {
                    normal &= ~ModuleProperties.CompositeModule;
                }
                // Changes the in-memory descriptor only. SaveDescriptor persists it.
                setProperty(normal);
            }
        }

        /// <summary>
        /// Sets the specified properties as false, while properties not present in the specified parameter are unaffected.
        /// </summary>
        /// <param name="property">a module property to set as false</param>
        public void ResetProperty(ModuleProperties property)
        {
            lock(this)
            {
                verifyInstance();
                ModuleProperties normal = validateProperty(property);
                resetProperty(normal);
            }
        }

        private void setProperty(ModuleProperties property)
        {
            moduleDescriptor.Properties |= property;
        }

        private void resetProperty(ModuleProperties property)
        {
            moduleDescriptor.Properties &= ~property;
        }

        private ModuleProperties getProperty()
        {
            return moduleDescriptor.Properties;
        }

        private ModuleProperties validateProperty(ModuleProperties property)
        {
            ModuleProperties normal = property & (ModuleProperties.PermanentModule | ModuleProperties.CompositeModule | ModuleProperties.OverrideModule);
            return normal;
        }

        #endregion

        #region private methods

        private ModuleEntity createCodeModuleEntity()
        {
            ModuleEntity moduleEntity = null;
            if (isDataModule)
            {
                foreach (ModuleDirectory directory in moduleDirectory.RootDirectory.GetDirectoriesOn(new CodeModule()))
                {
                    ModuleDescriptor descriptor = directory.ModuleControl.GetModule(RelationId);
                    if (descriptor != null)
                    {
                        moduleEntity = new ModuleEntity(
                                                        descriptor, directory,
                                                        codeModuleCategory, dataModuleCategory,
                                                        dataProfileCategory, codeModuleType
                                                        );
                        break;
                    }
                }
            }
            return moduleEntity;
        }

        internal ModuleEntity CreateDataModuleEntity()
        {
            ModuleEntity moduleEntity = null;
            lock(this)
            {
                verifyInstance();
                if (isValidCodeModule)
                {
                    ModuleDirectory directory = getProfileDirectory();
                    ModuleDescriptor descriptor = new ModuleDescriptor(Guid.Empty
                                                                    ,dataModuleCategory.ModuleType, dataModuleCategory.CategoryType
                                                                    ,String.Empty, String.Empty, ModuleId, Guid.Empty
                                                                    ,ModuleProperties.NormalModule
                                                                    );
                    moduleEntity = new ModuleEntity(
                                                    descriptor, directory,
                                                    codeModuleCategory, dataModuleCategory,
                                                    dataProfileCategory, codeModuleType
                                                    );
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            return moduleEntity;
        }

        private ModuleDirectory getProfileDirectory()
        {
            return getProfileDirectory(dataProfileCategory);
        }

        private ModuleDirectory getProfileDirectory(ProfileCategory profileCategory)
        {
            return getProfileDirectory(profileCategory, dataModuleCategory, moduleDirectory);
        }

        private ModuleDirectory getProfileDirectory(ProfileCategory profileCategory, ModuleCategory moduleCategory, ModuleDirectory directory)
        {
            // The first matching directory is used. When none matches, ProfileNotFoundException is
            // thrown and no directory is created.
            ModuleDirectory.ModuleDirectoryCollection directories = directory.RootDirectory.GetDirectories(moduleCategory, profileCategory);
            if (directories.Count > 0)
            {
                directory = directories[0];
            }
            else
            {
                throw new ProfileNotFoundException();
            }
            return directory;
        }

        private void switchProfileDirectoryToDefault()
        {
            switchDirectory(getProfileDirectory());
        }

        /// <summary>
        /// The handler is removed from the old directory before the switch and added to the new
        /// one, so the entity listens to exactly its current directory.
        /// </summary>
        private void switchDirectory(ModuleDirectory directory)
        {
            if (directory != null)
            {
                removeDirectoryStateEventHandler();
                moduleDirectory = directory;
                addDirectoryStateEventHandler();
            }
        }

        private bool verifyProfileDirectory()
        {
            bool valid = true;
            // The directory is treated as invalid only when the profile is not SystemProfile,
            // ReviseCommonProfile is off, and the directory lacks the module's profile but has
            // CommonProfile.
            if (!(dataProfileCategory is SystemProfile) && !reviseCommonProfile && !moduleDirectory.ProfileCategories.Contains(dataProfileCategory) && moduleDirectory.ProfileCategories.Contains(new CommonProfile()))
            {
                valid = false;
            }
            return valid;
        }

        #endregion

        #region Dispose pattern

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations when the module is no longer needed.
        /// </summary>
        public void Release()
        {
            // Detaches the directory event handler. The entity keeps its directory reference.
            lock(this)
            {
                if (moduleDirectory != null)
                {
                    removeDirectoryStateEventHandler();
                }
            }
        }

        private void addDirectoryStateEventHandler()
        {
            moduleDirectory.DirectoryStateEvent += new DirectoryStateEventHandler(OnDirectoryState);
        }

        private void removeDirectoryStateEventHandler()
        {
            moduleDirectory.DirectoryStateEvent -= new DirectoryStateEventHandler(OnDirectoryState);
        }

        private void OnDirectoryState(object sender, DirectoryStateEventArgs e)
        {
            if (e != null)
            {
                lock(this)
                {
                    // Only disposal of the directory this entity is attached to detaches it.
                    // Events from other directories are ignored.
                    if (e.DirectoryState == DirectoryState.Disposing && sender == moduleDirectory)
                    {
                        moduleDirectory = null;
                    }
                }
            }
        }

        /// <summary>
        /// The field is copied to a local because OnDirectoryState can clear it under the lock from
        /// another thread. Reading ModuleId probes whether the directory is still usable. On
        /// failure the reference is cleared so later calls fail at once.
        /// </summary>
        private void verifyInstance()
        {
            ModuleDirectory directory = moduleDirectory;
            if (directory != null)
            {
                try
                {
                    Guid guid = directory.ModuleId;
                }
                catch
                {
                    lock(this)
                    {
                        moduleDirectory = null;
                    }
                    throw new InvalidOperationException();
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        #endregion

        #region private methods for class initialization

        private void initClass()
        {
            // Resolution runs only when none of the four values was supplied. For a data module,
            // the code module is looked up by RelationId among directories that hold code modules.
            if (codeModuleCategory == null && dataModuleCategory == null && dataProfileCategory == null && codeModuleType == null)
            {
                ModuleEntity codeEntity = null;
                ModuleEntity extraEntity = null;

                if (isCodeModule)
                {
                    codeEntity = this;
                    extraEntity = null;
                }
                else if (isDataModule)
                {
                    codeEntity = createCodeModuleEntity();
                    extraEntity = codeEntity;
                }
            
                if (codeEntity != null)
                {
                    FunctionModuleAssembly assembly = new FunctionModuleAssembly(codeEntity.FileFullName);
                    FunctionModuleAttribute attribute = assembly.GetModuleAttribute(codeEntity.RelationId);
                    codeModuleCategory = attribute.CodeModuleCategory;
                    dataModuleCategory = attribute.DataModuleCategory;
                    dataProfileCategory = attribute.DefaultDataProfileCategory;
                    codeModuleType = assembly.GetModuleType(codeEntity.RelationId);
                }

                // The temporary code-module entity is released to detach its directory event
                // handler. When this entity is the code module, there is nothing to release.
                if (extraEntity != null)
                {
                    extraEntity.Release();
                }
            }

            // Snapshot of the descriptor as loaded. It is the source for MoveTo and CopyTo and the
            // record that save marks as changed. It is null for an empty or phantom module.
            backupModuleDescriptor = IsEmptyModule == false ? moduleDescriptor.Copy() : null;
            // A fresh GUID on every initialization. It becomes the id and the file name of the
            // next new module this entity saves.
            moduleIdCandidate = Guid.NewGuid();
        }

        #endregion
    }
}
