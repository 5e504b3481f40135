/*
 * Keeps a table of descriptors that pair a module id with a ModuleType and CategoryType, and
 * exposes one child GenericDirectory per descriptor. Every directory query first makes sure a
 * dataset exists, creating an empty one if none was assigned. It then loads the stored generic
 * children once and, for queries given a ModuleCategory, attaches that category to matching
 * children or creates a new generic child and records its descriptor. CategoryController reads and
 * edits the descriptor table through two sorted DataViews under the directory's SyncRoot. Profile
 * categories added to this directory are also pushed to every current child, and disposal makes
 * most members throw ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Xml.Serialization;
using System.Collections;
using Agilent.B1500.Library.Migration;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Library;

namespace Agilent.B1500.Library.Migration
{
    #region ProfileDirectory

/// <summary>
/// GuidAttribute gives the class a fixed COM identity that does not change between builds.
/// </summary>
[Guid("ACFEBD29-C47F-4c72-9FB3-C1088625DC51")]
public class ProfileDirectory : ModuleDirectory
{
    #region InternalData

    /// <summary>
    /// A null value is what isValidInstance treats as "not yet initialized"; it is assigned only
    /// inside initInstance.
    /// </summary>
    private CategoryDataset categoryDataset;
    /// <summary>
    /// Always created right after the dataset in initInstance, because its views are built over
    /// that dataset's Descriptors table.
    /// </summary>
    private CategoryController categoryControl;
    /// <summary>
    /// True once loadGenericDirectoryAll has started loading children for the stored descriptors;
    /// it is cleared again if that load fails and on disposal.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Once set, verifyInstance throws on every later call that goes through it.
    /// </summary>
    private bool disposed;

    #endregion InternalData

    #region ProfileDirectory

    /// <summary>
    /// Leaves the instance uninitialized; a dataset comes later from the CategoryDataset setter or
    /// is created empty by validateInstance on first use.
    /// </summary>
    public ProfileDirectory() 
    {
        this.categoryDataset = null;
        this.categoryControl = null;
        this.loaded = false;
        this.disposed = false;
    }

    #endregion ProfileDirectory

    #region Own

    /// <summary>
    /// The getter returns null until the instance is initialized and never creates a dataset; only
    /// the controller path does that.
    /// </summary>
    public CategoryDataset CategoryDataset
    {
        get { return this.getCategoryDataset(); }
        set { this.setCategoryDataset(value); }
    }

    private CategoryDataset getCategoryDataset()
    {
        this.verifyInstance();

        return this.categoryDataset;
    }
    
    private void setCategoryDataset(CategoryDataset categoryDataset)
    {
        this.verifyInstance();

        // Only the first non-null assignment takes effect: a null value is ignored, and so is any
        // value set after a dataset already exists.
        if (!this.isValidInstance() && categoryDataset != null)
        {
            this.initInstance(categoryDataset);
        }
    }

    /// <summary>
    /// XmlIgnore keeps the controller out of XML serialization, while the CategoryDataset property
    /// is left visible to the serializer.
    /// </summary>
    [XmlIgnore]
    public ProfileDirectory.CategoryController CategoryControl
    {
        get { return this.getCategoryControl(); }
    }

    private ProfileDirectory.CategoryController getCategoryControl()
    {
        // Unlike the dataset getter, this creates an empty dataset on demand, so the controller
        // returned is never null unless the instance is disposed.
        this.validateInstance();

        return this.categoryControl;
    }

    #endregion Own

    #region ModuleDirectory

    /// <summary>
    /// Every query override runs the same steps: it initializes, loads the persisted generic
    /// children once, optionally registers the module category, and then delegates to the base.
    /// </summary>
    public override ModuleDirectory GetDirectory(Guid moduleId)
    {
        this.validateInstance();

        // Without this step the base lookup would not see children that exist only as descriptors
        // in the dataset.
        this.loadGenericDirectoryAll();

        return base.GetDirectory(moduleId);
    }

    public override ModuleDirectoryCollection GetDirectories()
    {
        this.validateInstance();

        this.loadGenericDirectoryAll();

        return base.GetDirectories();
    }

    public override ModuleDirectoryCollection GetDirectories(ModuleCategory moduleCategory)
    {
        this.validateInstance();

        this.loadGenericDirectoryAll();
        // Registration runs after loading so that the GetDirectory lookups inside
        // registerModuleCategory can find children restored from the dataset.
        this.registerModuleCategory(moduleCategory);

        return base.GetDirectories(moduleCategory);
    }

    public override ModuleDirectoryCollection GetDirectories(ProfileCategory profileCategory)
    {
        this.validateInstance();

        this.loadGenericDirectoryAll();

        return base.GetDirectories(profileCategory);
    }

    public override ModuleDirectoryCollection GetDirectories(ModuleCategory moduleCategory, ProfileCategory profileCategory)
    {
        this.validateInstance();

        this.loadGenericDirectoryAll();
        this.registerModuleCategory(moduleCategory);

        return base.GetDirectories(moduleCategory, profileCategory);
    }

    public override ModuleDirectoryCollection GetDirectories(Type directoryType)
    {
        this.validateInstance();

        this.loadGenericDirectoryAll();

        return base.GetDirectories(directoryType);
    }

    public override ModuleDirectoryCollection GetDirectoriesOn(ModuleCategory moduleCategory)
    {
        this.validateInstance();

        this.loadGenericDirectoryAll();
        this.registerModuleCategory(moduleCategory);

        return base.GetDirectoriesOn(moduleCategory);
    }

    /// <summary>
    /// Acts only when needCategory reports a new CategoryType for a ModuleType already on this
    /// directory. It adds the category to every child whose descriptor has that exact pair; if
    /// there is none, it creates a generic child for it. The GetDirectory call below is the
    /// override, but its loading step does nothing here because loaded is already set.
    /// </summary>
    private void registerModuleCategory(ModuleCategory moduleCategory)
    {
        if (moduleCategory != null && this.needCategory(moduleCategory))
        {
            CategoryDescriptorCollection categoryDescriptors = this.getCategoryControl().GetCategoriesForCategory(moduleCategory);

            // Example: this directory holds (ModuleType A, CategoryType X) and (A, Y) is
            // requested. The first time, no descriptor for (A, Y) exists, so a child is created
            // and a descriptor recorded; on the next request the lookup finds it and only adds the
            // category.
            if (categoryDescriptors.Count > 0)
            {
                foreach (CategoryDescriptor cd in categoryDescriptors)
                {
                    ModuleDirectory md = this.GetDirectory(cd.ModuleId);

                    if (md != null)
                    {
                        // A child disposed in the meantime is skipped instead of failing the whole
                        // query.
                        try
											  {
												  md.ModuleCategories.Add(moduleCategory);
											  }
											  catch (ObjectDisposedException)
											  {
											  }
                    }
                }
            }
            else
            {
                this.createGenericDirectory(moduleCategory);
            }
        }
    }

    /// <summary>
    /// Returns false for null, for a ModuleType this directory does not hold, and for a category
    /// that matches one held here in both ModuleType and CategoryType.
    /// </summary>
    private bool needCategory(ModuleCategory moduleCategory)
    {
        bool rVal = false;

        if (moduleCategory != null)
        {
            ModuleDirectory.ModuleCategoryCollection moduleCategories = this.ModuleCategories;

            // Iteration runs under the collection's SyncRoot so concurrent adds cannot change it
            // mid-loop.
            lock (moduleCategories.SyncRoot)
            {
                foreach (ModuleCategory aModuleCategory in moduleCategories)
                {
                    if (aModuleCategory.ModuleType == moduleCategory.ModuleType &&
                        aModuleCategory.CategoryType != moduleCategory.CategoryType)
                    {
                        rVal = true;

                        break;
                    }
                }
            }
        }

        return rVal;
    }

    /// <summary>
    /// Builds a new generic child, gives it the module category plus copies of this directory's
    /// profile categories, and records a descriptor so loadGenericDirectoryAll can restore the
    /// child later by its id.
    /// </summary>
    private void createGenericDirectory(ModuleCategory moduleCategory)
    {
        if (moduleCategory != null)
        {
            Guid moduleId = Guid.NewGuid();
            // The "B" format writes the new Guid as 32 hex digits in hyphenated groups inside
            // braces, and that text becomes the child's name.
            ModuleDirectory md = this.CreateMemberDirectory(new GenericDirectory(), moduleId.ToString("B"), moduleId);

            md.ModuleCategories.Add(moduleCategory);

            ModuleDirectory.ProfileCategoryCollection profileCategories = this.ProfileCategories;

            lock (profileCategories.SyncRoot)
            {
                md.ProfileCategories.AddRange(profileCategories);
            }

            CategoryDescriptor cd = new CategoryDescriptor(moduleId, moduleCategory.ModuleType, moduleCategory.CategoryType);

            // The descriptor is written before the child is attached; AddCategory also signals
            // NotifyModification.
            this.getCategoryControl().AddCategory(cd);

            this.ChildDirectories.Add(md);
        }
        else
        {
            throw new ArgumentNullException();
        }
    }

    /// <summary>
    /// Runs at most once while it succeeds. The flag is set before the loop, so a call that
    /// re-enters during loading returns at once. On any exception the flag is cleared and the
    /// exception rethrown, so the next query retries the whole load.
    /// </summary>
    private void loadGenericDirectoryAll()
    {
        if (!this.loaded)
        {
            this.loaded = true;

            try
            {
                foreach (CategoryDescriptor cd in this.getCategoryControl().GetCategories())
                {
                    // The base lookup skips the override's validation and loading, and checking
                    // first means an id already present as a child is not loaded twice.
                    ModuleDirectory md = base.GetDirectory(cd.ModuleId);

                    if (md == null)
                    {
                        this.loadGenericDirectory(cd.ModuleId);
                    }
                }
            }
            catch
            {
                this.loaded = false;
                throw;
            }
        }
    }

    /// <summary>
    /// Copies this directory's profile categories into the loaded child, as createGenericDirectory
    /// does. A null load raises InvalidOperationException, which aborts loadGenericDirectoryAll and
    /// clears its flag.
    /// </summary>
    private void loadGenericDirectory(Guid moduleId)
    {
        ModuleDirectory md = this.LoadMemberDirectory(typeof(GenericDirectory), moduleId);

        if (md != null)
        {
            ModuleDirectory.ProfileCategoryCollection profileCategories = this.ProfileCategories;

            lock (profileCategories.SyncRoot)
            {
                md.ProfileCategories.AddRange(profileCategories);
            }

            this.ChildDirectories.Add(md);
        }
        else
        {
            throw new System.InvalidOperationException();
        }
    }

    /// <summary>
    /// Called from ProfileCategoryCollectionToUpdate.Add before the category reaches this
    /// directory's own collection. Existing children get it here, and children created or loaded
    /// later copy it from ProfileCategories.
    /// </summary>
    private void registerProfileCategory(ProfileCategory profileCategory)
    {
        if (profileCategory != null)
        {
            ModuleDirectoryCollection childDirectories = this.ChildDirectories;

            lock (childDirectories.SyncRoot)
            {
                foreach (ModuleDirectory md in childDirectories)
                {
                    md.ProfileCategories.Add(profileCategory);
                }
            }
        }
    }

    #endregion ModuleDirectory

    #region Initialization

    /// <summary>
    /// Throws if disposed; otherwise it makes sure a dataset exists by starting with an empty one
    /// when none was set.
    /// </summary>
    private void validateInstance()
    {
        this.verifyInstance();

        if (!this.isValidInstance())
        {
            this.initInstance(new CategoryDataset());
        }
    }

    private void initInstance(CategoryDataset categoryDataset)
    {
        // The lock and the null check let only the first caller initialize; a dataset passed by a
        // later or concurrent caller is dropped.
        lock (this.SyncInstance)
        {
            if (this.categoryDataset == null)
            {
                this.categoryDataset = categoryDataset;
                // Must follow the field assignment, because the controller's constructor reads the
                // dataset through getCategoryDataset.
                this.categoryControl = new ProfileDirectory.CategoryController(this);
                this.ValidateInstance();
            }
        }
    }

    private bool isValidInstance()
    {
        return this.categoryDataset != null;
    }

    #endregion Initialization

    #region Disposable

    protected override void Dispose(bool disposing)
    {
        // The flag is set first, so repeated Dispose calls do nothing. Fields are cleared only
        // after the base has disposed.
        if (!this.disposed)
        {
            this.disposed = true;

            base.Dispose(disposing);

            this.categoryDataset = null;
            this.categoryControl = null;
            this.loaded = false;
        }
    }

    private void verifyInstance()
    {
        if (this.disposed)
        {
            throw new ObjectDisposedException(this.ToString());
        }
    }

    #endregion Disposable

    #region Helper

    /// <summary>
    /// Replaces the base collection with one whose Add also pushes each profile category to the
    /// existing children.
    /// </summary>
    protected override ModuleDirectory.ProfileCategoryCollection CreateProfileCategories()
    {
        return new ProfileDirectory.ProfileCategoryCollectionToUpdate(this);
    }

    #endregion Helper

    #region Own

    // CategoryController

    public class CategoryController
    {
        #region Constructor

        /// <summary>
        /// primaryView is the table's DefaultView sorted by its primary key, which is the key
        /// Find(moduleId) searches. categoryView is sorted on ModuleType then CategoryType, so
        /// FindRows can take that pair. Both views show only OriginalRows.
        /// </summary>
        public CategoryController(ProfileDirectory directory)
        {
            this.directory = directory;
            this.categoryDataset = directory.getCategoryDataset();
            this.primaryView = this.categoryDataset.Descriptors.DefaultView;
            // With OriginalRows, a row appears only after AcceptChanges, so every edit below
            // accepts its change right away to keep both views current.
            this.primaryView.RowStateFilter = DataViewRowState.OriginalRows;
            this.primaryView.ApplyDefaultSort = true;
            this.categoryView = new DataView(this.categoryDataset.Descriptors, "", "ModuleType, CategoryType", DataViewRowState.OriginalRows);
        }

        #endregion Constructor

        #region Internal Data

        private ProfileDirectory directory;
        private CategoryDataset categoryDataset;
        private DataView primaryView;
        private DataView categoryView;

        #endregion Internal Data

        #region Modification

        // Exists
        public bool Exists(Guid moduleId)
        {
            this.directory.verifyInstance();

            bool rVal = false;

            // Lookups and edits all lock the directory's SyncRoot, not the SyncInstance used
            // during initialization.
            lock (this.directory.SyncRoot)
            {
                // Find returns -1 when no row has this id.
                int index = this.primaryView.Find(moduleId);

                if (index >= 0)
                {
                    rVal = true;
                }
            }

            return rVal;
        }

        // GetCategory
        public CategoryDescriptor GetCategory(Guid moduleId)
        {
            this.directory.verifyInstance();

            CategoryDescriptor categoryDescriptor = null;

            lock (this.directory.SyncRoot)
            {
                int index = this.primaryView.Find(moduleId);

                if (index >= 0) 
                {
                    // Returns a new descriptor built from the row, so changing it leaves the table
                    // as it is until ChangeCategory is called.
                    categoryDescriptor = new CategoryDescriptor((CategoryDataset.Descriptor)this.primaryView[index].Row);
                }
            }

            return categoryDescriptor;
        }

        // GetCategories
        public CategoryDescriptorCollection GetCategories()
        {
            this.directory.verifyInstance();

            CategoryDescriptorCollection categoryDescriptorList = new CategoryDescriptorCollection();

            lock (this.directory.SyncRoot)
            {
                foreach (DataRowView dataRow in this.primaryView)
                {
                    // Descriptors come out in primary-key order, because that is how the view is
                    // sorted.
                    categoryDescriptorList.Add(new CategoryDescriptor((CategoryDataset.Descriptor)dataRow.Row));
                }
            }

            return categoryDescriptorList;
        }

        // GetCategoriesForCategory
        public CategoryDescriptorCollection GetCategoriesForCategory(ModuleCategory moduleCategory)
        {
            this.directory.verifyInstance();

            CategoryDescriptorCollection categoryDescriptorList = new CategoryDescriptorCollection();

            if (moduleCategory != null)
            {
                lock (this.directory.SyncRoot)
                {
                    // The two-value key follows the view's sort order; an empty array comes back
                    // when nothing matches.
                    DataRowView[] dataRows = this.categoryView.FindRows(new object[] { moduleCategory.ModuleType, moduleCategory.CategoryType });

                    foreach (DataRowView dataRow in dataRows)
                    {
                        categoryDescriptorList.Add(new CategoryDescriptor((CategoryDataset.Descriptor)dataRow.Row));
                    }
                }
            }

            return categoryDescriptorList;
        }

        // AddCategory
        public CategoryDescriptor AddCategory(CategoryDescriptor categoryDescriptor)
        {
            this.directory.verifyInstance();

            CategoryDescriptor cd = categoryDescriptor;

            if (cd != null)
            {
                lock (this.directory.SyncRoot)
                {
                    // The new row starts detached; WriteTo fills it, AddDescriptor attaches it,
                    // and AcceptChanges makes it Unchanged so it shows up in both OriginalRows
                    // views.
                    CategoryDataset.Descriptor valueRowAdded = this.categoryDataset.Descriptors.NewDescriptor();

                    cd.WriteTo(valueRowAdded);
                    this.categoryDataset.Descriptors.AddDescriptor(valueRowAdded);
                    valueRowAdded.AcceptChanges();

                    this.directory.NotifyModification();
                }
            }

            return cd;
        }

        // ChangeCategory
        public CategoryDescriptor ChangeCategory(CategoryDescriptor categoryDescriptor)
        {
            this.directory.verifyInstance();

            CategoryDescriptor cd = categoryDescriptor;

            if (cd != null)
            {
                lock (this.directory.SyncRoot)
                {
                    // Returns null when no row has the descriptor's module id, so callers can tell
                    // an update from a miss.
                    int index = this.primaryView.Find(cd.ModuleId);

                    if (index >= 0)
                    {
                        CategoryDataset.Descriptor valueRowChanged = (CategoryDataset.Descriptor)this.primaryView[index].Row;
                        
                        cd.WriteTo(valueRowChanged);
                        valueRowChanged.AcceptChanges();

                        this.directory.NotifyModification();
                    }
                    else
                    {
                        cd = null;
                    }
                }
            }

            return cd;
        }

        // RemoveCategory
        public void RemoveCategory(Guid moduleId)
        {
            this.directory.verifyInstance();

            lock (this.directory.SyncRoot)
            {
                int index = this.primaryView.Find(moduleId);

                if (index >= 0)
                {
                    CategoryDataset.Descriptor valueRowRemoved = (CategoryDataset.Descriptor)this.primaryView[index].Row;
                    
                    // Accepting a deletion removes the row from the table outright, so it drops
                    // out of both views at once.
                    valueRowRemoved.Delete();
                    valueRowRemoved.AcceptChanges();

                    this.directory.NotifyModification();
                }
            }
        }

        // RemoveCategory
        public void RemoveCategory(ModuleCategory moduleCategory)
        {
            this.directory.verifyInstance();

            if (moduleCategory != null)
            {
                lock (this.directory.SyncRoot)
                {
                    // The matching rows are gathered into an array before any deletion, so
                    // removing rows inside the loop does not upset the iteration;
                    // NotifyModification fires once per row removed.
                    DataRowView[] dataRows = this.categoryView.FindRows(new object[] { moduleCategory.ModuleType, moduleCategory.CategoryType });

                    foreach (DataRowView dataRow in dataRows)
                    {
                        CategoryDataset.Descriptor valueRowRemoved = (CategoryDataset.Descriptor)dataRow.Row;

                        valueRowRemoved.Delete();
                        valueRowRemoved.AcceptChanges();

                        this.directory.NotifyModification();
                    }
                }
            }
        }

        #endregion Modification
    }

    #endregion Own

    #region Collections

    // CategoryDescriptorCollection

    public class CategoryDescriptorCollection
        : CollectionBase
    {
        // SyncRoot
        public object SyncRoot
        {
            // Hands out the inner ArrayList's SyncRoot, so outside code can lock the same object
            // the members below use.
            get { return this.InnerList.SyncRoot; }
        }

        // Indexer
        public CategoryDescriptor this[int index]
        {
            get 
            {
                CategoryDescriptor cd = null;

                lock (this.SyncRoot)
                {
                    cd = (CategoryDescriptor)this.List[index];
                }

                return cd;
            }

            set 
            {
                lock (this.SyncRoot)
                {
                    // A value already present anywhere in the collection is ignored, even when it
                    // is the one already at this index.
                    if (!this.Contains(value))
                    {
                        this.List[index] = value;
                    }
                }
            }
        }

        // Add
        public int Add(CategoryDescriptor descriptor)
        {
            // A duplicate is not added again; its existing index is returned, found through
            // IndexOf and so through CategoryDescriptor's equality.
            int index = -1;
        
            lock (this.SyncRoot)
            {
                index = this.IndexOf(descriptor);

                if (index < 0)
                {
                    index = this.List.Add(descriptor);
                }
            }

            return index;
        }

        // AddRange(CategoryDescriptorCollection)
        public void AddRange(CategoryDescriptorCollection descriptors)
        {
            lock (this.SyncRoot)
            {
                // Goes straight to InnerList, so entries are appended as given with no duplicate
                // filtering.
                this.InnerList.AddRange(descriptors);
            }
        }

        // AddRange(CategoryDescriptor[])
        public void AddRange(CategoryDescriptor[] descriptors)
        {
            lock (this.SyncRoot)
            {
                // Like the other overload, this appends the array's items directly to InnerList.
                this.InnerList.AddRange(descriptors);
            }
        }

        // Contains
        public bool Contains(CategoryDescriptor descriptor)
        {
            bool rVal = false;

            lock (this.SyncRoot)
            {
                rVal = this.List.Contains(descriptor);
            }

            return rVal;
        }

        // IndexOf
        public int IndexOf(CategoryDescriptor descriptor)
        {
            int index = -1;

            lock (this.SyncRoot)
            {
                index = this.List.IndexOf(descriptor);
            }

            return index;
        }

        // Insert
        public void Insert(int index, CategoryDescriptor descriptor)
        {
            lock (this.SyncRoot)
            {
                // Insert does nothing when the descriptor is already present, so the index given
                // is ignored in that case.
                if (!this.Contains(descriptor))
                {
                    this.List.Insert(index, descriptor);
                }
            }
        }

        // Remove
        public void Remove(CategoryDescriptor descriptor)
        {
            lock (this.SyncRoot)
            {
                // A descriptor not in the collection is ignored rather than causing an error.
                if (this.Contains(descriptor))
                {
                    this.List.Remove(descriptor);
                }
            }
        }

        // CopyTo
        public void CopyTo(CategoryDescriptor[] descriptors)
        {
            lock (this.SyncRoot)
            {
                // Copies from position 0 of the destination array, which must be large enough to
                // hold the whole collection.
                this.InnerList.CopyTo(descriptors);
            }
        }
    }

    // ProfileCategoryCollectionToUpdate

    public class ProfileCategoryCollectionToUpdate
        : ModuleDirectory.ProfileCategoryCollection
    {
        #region Internal Data

        private ProfileDirectory directory;

        #endregion Internal Data

        #region Constructor

        /// <summary>
        /// The directory may be null; Add then behaves like the base collection.
        /// </summary>
        public ProfileCategoryCollectionToUpdate(ProfileDirectory directory)
        {
            this.directory = directory;
        }

        #endregion Constructor

        #region Modification

        // Add
        public override int Add(ProfileCategory category)
        {
            if (this.directory != null)
            {
                // The category reaches the existing children before it is stored in this
                // collection.
                this.directory.registerProfileCategory(category);
            }

            return base.Add(category);
        }

        #endregion Modification
    }

    #endregion Collections
}

    #endregion ProfileDirectory
}
