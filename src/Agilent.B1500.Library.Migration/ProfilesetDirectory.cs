using System;
using System.Collections;
using System.Data;
using System.Xml.Serialization;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Specifies the directory system for the profileset category.
	/// </summary>
	[System.Runtime.InteropServices.Guid ("DE34D229-FDAB-4278-A940-57483156AC8E")]
	public class ProfilesetDirectory : ModuleDirectory
	{
        #region FIELD

		/// <summary>
		/// Null until initialized, either through the ProfileDataset setter or lazily by
		/// validateInstance. It is cleared again on disposal.
		/// </summary>
		private ProfileDataset profileDataset;
		private ProfilesetController profilesetControl;
        private bool disposed;
        /// <summary>
        /// Serializes the profile operations of this directory: create, remove, load, unload and
        /// copy.
        /// </summary>
        private object syncOperation;

		#endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Constructs a directory system.
        /// </summary>
        public ProfilesetDirectory() {
            this.profileDataset = null;
            this.profilesetControl = null;
            this.disposed = false;
            this.syncOperation = new object ();
		}

        #endregion

        #region PROPERTY

		/// <summary>
		/// Gets or sets the profile data.
		/// </summary>
		/// <value>The profile data of this directory, or null if this directory has not been initialized by any profile.</value>
		public ProfileDataset ProfileDataset {
			get { return getProfileDataset (); }
			set { setProfileDataset (value); }
		}

		private ProfileDataset getProfileDataset ()
		{
			this.verifyInstance ();

			return this.profileDataset;
		}

		private void setProfileDataset (ProfileDataset profileDataset)
		{
			this.verifyInstance ();

			// The setter only takes effect while no dataset is held. Null is ignored, and a later
			// assignment never replaces the dataset already in use.
			if (!this.isValidInstance () && profileDataset != null)
					this.initInstance (profileDataset);
		}

		/// <summary>
		/// Gets the profileset controller.
		/// </summary>
		/// <value>The profileset controller.</value>
		[XmlIgnore]
		public ProfilesetController ProfilesetControl
		{
			get { return getProfilesetControl (); }
		}

		private ProfilesetController getProfilesetControl ()
		{
			// Reading the controller can trigger lazy initialization. The ProfileDataset getter
			// never does.
			this.validateInstance ();

			return this.profilesetControl;
		}

        #endregion

        #region METHOD

        /// <summary>
        /// Creates a profile.
        /// </summary>
        /// <param name="profileCategory">The profile category.</param>
        /// <returns>The module identifier of the profile created; otherwise, the Empty.</returns>
        public Guid CreateProfile (ServiceInterface.ProfileCategory profileCategory)
        {
            Guid moduleId = Guid.Empty;
            ModuleDirectory directory;
            ProfileDescriptor descriptor;

            lock (this.syncOperation) {
                this.validateInstance ();

                // A null category throws. When no exception is thrown, the returned id is always a
                // freshly generated one.
                if (profileCategory != null) {
                    moduleId = Guid.NewGuid ();

                    // The directory name is the new id in braced form, for example
                    // "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}", 38 characters.
                    directory = this.CreateMemberDirectory (new ProfileDirectory (), moduleId.ToString ("B"), moduleId);
                    directory.ProfileCategories.Add (profileCategory);
                    directory.ModuleCategories.Add (new ServiceInterface.DataModule ());

                    descriptor = new ProfileDescriptor (moduleId, profileCategory.ProfileType, profileCategory.CategoryType, 0, String.Empty);

                    // The descriptor is added to the dataset before Save, so the saved profile set
                    // includes the new profile.
                    this.getProfilesetControl ().AddProfile (descriptor);
                    this.Save ();
                    this.ChildDirectories.Add (directory);
                }
                else
                    throw new ArgumentNullException ();
            }

            return moduleId;
        }

        /// <summary>
        /// Removes a profile.
        /// </summary>
        /// <param name="moduleId">The module identifier of the profile to be removed.</param>
        public void RemoveProfile (Guid moduleId)
        {
            ModuleDirectory directory;

            lock (this.syncOperation) {
                this.validateInstance ();

                // An unknown id is a no-op. A profile that is not loaded has no child entry, so
                // only its stored directory and its descriptor are removed.
                if (this.getProfilesetControl ().Exists (moduleId)) {
                    directory = this.GetDirectory (moduleId);
                    if (directory != null) {
                        this.ChildDirectories.Remove (directory);
                        directory.Dispose ();
                    }

                    this.RemoveDirectory (moduleId);
                    this.getProfilesetControl ().RemoveProfile (moduleId);
                    this.Save ();
                }
            }
        }

		/// <summary>
		/// Loads a profile.
		/// </summary>
		/// <param name="moduleId">The module identifier of the profile to be loaded.</param>
		/// <returns>The module identifier of the profile loaded; otherwise, the Empty.</returns>
		public Guid LoadProfile (Guid moduleId)
		{
			ModuleDirectory directory;

			lock (this.syncOperation) {
				this.validateInstance ();

				if (this.getProfilesetControl ().Exists (moduleId)) {
					directory = this.GetDirectory (moduleId);
					// A profile that is already loaded is returned as is, without reloading. An
					// unknown id returns Empty, and a failed load throws.
					if (directory == null) {
						directory = this.LoadMemberDirectory (typeof (ProfileDirectory), moduleId);
						if (directory != null) {
							// Adds the same data module category that CreateProfile gives a new
							// profile.
							directory.ModuleCategories.Add (new ServiceInterface.DataModule ());
							this.ChildDirectories.Add (directory);
						}
						else
							throw new InvalidOperationException ();
					}
				}
				else
					moduleId = Guid.Empty;
			}

			return moduleId;
		}
        
		/// <summary>
		/// Unloads a profile.
		/// </summary>
		/// <param name="moduleId">The module identifier of the profile to be unloaded.</param>
		public void UnloadProfile (Guid moduleId)
		{
			ModuleDirectory directory;

			lock (this.syncOperation) {
				this.validateInstance ();

				if (this.getProfilesetControl ().Exists (moduleId)) {
					directory = this.GetDirectory (moduleId);
					if (directory != null) {
						this.ChildDirectories.Remove (directory);
						// Saves before disposing so that the loaded profile's state is written
						// out. Unknown or not-loaded ids are ignored.
						directory.Save ();
						directory.Dispose ();
					}
				}
			}
		}

		/// <summary>
		/// Copies a profile.
		/// </summary>
		/// <param name="moduleId">The module identifier of the profile to be copied.</param>
		/// <returns>The module identifier of the profile copied; otherwise, the Empty.</returns>
        public Guid CopyProfile (Guid moduleId)
        {
            ProfileDescriptor descriptor;
            ModuleDirectory directory;
            Guid originalId;
            ModuleDescriptor copiedDescriptor;

			lock (this.syncOperation) {
                this.validateInstance ();

                descriptor = this.getProfilesetControl ().GetProfile (moduleId);
                if (descriptor != null) {
                    // Only a profile that is not currently loaded is copied. A loaded, unknown or
                    // failed copy returns Empty.
                    directory = this.GetDirectory (moduleId);
                    if (directory == null) {
                        originalId = Guid.NewGuid ();
                        copiedDescriptor = this.CopyDirectory (moduleId, originalId, originalId.ToString ("B"));
                        if (copiedDescriptor != null) {
                            // The copy keeps the source descriptor's other values. Only the module
                            // id is replaced by the new id.
                            descriptor.ModuleId = originalId;
                            this.getProfilesetControl ().AddProfile (descriptor);
                            this.Save ();
                            moduleId = originalId;
                        }
                        else
                            moduleId = Guid.Empty;
                    }
                    else
                        moduleId = Guid.Empty;
                }
                else
                    moduleId = Guid.Empty;
            }

			return moduleId;
        }

		public override ModuleDirectoryCollection GetDirectories (ServiceInterface.ProfileCategory profileCategory)
		{
			this.validateInstance ();
			this.registerProfileCategory (profileCategory);

			return base.GetDirectories (profileCategory);
		}

		/// <copydoc cref="Agilent.B1500.Library.Migration.ModuleDirectory.GetDirectories(ServiceInterface.ModuleCategory, ServiceInterface.ProfileCategory)" />
		/// <summary>
		/// <i>This is a profile overload method for <see cref="Agilent.B1500.Library.Migration.ModuleDirectory.GetDirectories(ServiceInterface.ModuleCategory, ServiceInterface.ProfileCategory)" />.</i>
		/// </summary>
		/// <param name="profileCategory">The category of profiles that contain the requested modules.</param>
		public override ModuleDirectoryCollection GetDirectories (ServiceInterface.ModuleCategory moduleCategory, ServiceInterface.ProfileCategory profileCategory)
		{
			this.validateInstance ();
			this.registerProfileCategory (profileCategory);

			return base.GetDirectories (moduleCategory, profileCategory);
		}

		private void registerProfileCategory (ServiceInterface.ProfileCategory profileCategory)
		{
			if (profileCategory != null) {
				ModuleDirectory moduleDirectory;
				// Adds the category to each loaded profile whose descriptor matches it, so the
				// base lookup that follows can find them. Profiles that are not loaded are
				// skipped.
				foreach (ProfileDescriptor profileDescriptor in this.getProfilesetControl ().GetProfilesForCategory (profileCategory)) {
					moduleDirectory = this.GetDirectory (profileDescriptor.ModuleId);
					if (moduleDirectory != null)
						moduleDirectory.ProfileCategories.Add (profileCategory);
				}
			}
		}

		private void validateInstance ()
		{
			this.verifyInstance ();

			// On first use without an assigned dataset, an empty one is created, so the controller
			// is never null after this call.
			if (!this.isValidInstance ())
				initInstance (new ProfileDataset ());
		}

		private void initInstance (ProfileDataset profileDataset)
		{
			lock (this.SyncInstance) {
				// This is checked again under SyncInstance so that concurrent first callers
				// initialize only once. A dataset passed in after initialization is ignored.
				if (this.profileDataset == null) {
					this.profileDataset = profileDataset;
					// The dataset must be assigned before the controller is built, because the
					// controller's constructor reads it back through getProfileDataset to set up
					// its views.
					this.profilesetControl = new ProfilesetController (this);

					this.ValidateInstance ();
				}
			}
		}

		private bool isValidInstance ()
		{
			return this.profileDataset != null;
		}

        #endregion

        #region METHOD of Dispose

        /// <summary>
        /// Release all the memory resources this object uses.
        /// </summary>
        /// <param name="disposing">A value indicating whether the block is represented to be called from Dispose () or from the destructor.</param>
        protected override void Dispose (bool disposing)
        {
            // After disposal every public member reaches verifyInstance and throws
            // ObjectDisposedException, since disposed is never reset.
            if (!this.disposed) {
                lock (this.syncOperation) {
                    this.disposed = true;
                    base.Dispose (disposing);
					// The fields are cleared after base disposal, so a later isValidInstance check
					// would report false.
					this.profileDataset = null;
					this.profilesetControl = null;
                }
            }
        }

        private void verifyInstance ()
        {
            if (this.disposed)
                throw new ObjectDisposedException (ToString ());
        }

        #endregion

        #region CLASS of ProfilesetController

        /// <summary>
        /// Controls profiles in a profile dataset.
        /// </summary>
        public class ProfilesetController
        {
            #region FIELD

            private ProfilesetDirectory directory;
            private ProfileDataset profileDataset;
            private DataView primaryView;
            private DataView categoryView;

            #endregion

            #region CONSTRUCTOR

            /// <summary>
            /// Constructs a controller ti control a directory tree.
            /// </summary>
            /// <param name="directory">A directory tree.</param>
            public ProfilesetController (ProfilesetDirectory directory)
            {
                this.directory = directory;
                this.profileDataset = directory.getProfileDataset ();

                this.primaryView = this.profileDataset.Descriptors.DefaultView;
                // The view shows only the original version of each row. An added row has no
                // original version until AcceptChanges is called, and a deleted row keeps its
                // original version until then. Every write below therefore calls AcceptChanges, or
                // Exists and GetProfile would not see the change.
                this.primaryView.RowStateFilter = DataViewRowState.OriginalRows;
                // Sorting by the table's primary key is what lets Find take a single module id.
                // Find returns -1 when the id is absent.
                this.primaryView.ApplyDefaultSort = true;

                // The sort order "ProfileType, CategoryType" fixes the key order for FindRows.
                // Callers must pass the profile type first and the category type second.
                this.categoryView = new DataView (this.profileDataset.Descriptors, "", "ProfileType, CategoryType", DataViewRowState.OriginalRows);
            }

            #endregion

            #region METHOD

            /// <summary>
            /// Verifies if the profile with the specified identifier exists in this profile dataset.
            /// </summary>
            /// <param name="moduleId">The module identifier of the target profile.</param>
            /// <returns>true if the specified profile exists in this dataset; otherwise, false.</returns>
            public bool Exists (Guid moduleId)
            {
                this.directory.verifyInstance ();

                bool exists = false;
                int rowIndex;

                // Controller operations lock on the directory's SyncRoot, not on syncOperation.
                // This keeps the views consistent with the table while they are searched.
                lock (this.directory.SyncRoot) {
                    rowIndex = this.primaryView.Find (moduleId);
                    if (rowIndex >= 0)
                        exists = true;
                }

                return exists;
            }

            /// <summary>
            /// Returns the profile with the specified module identifier.
            /// </summary>
            /// <param name="moduleId">The module identifier of the target profile.</param>
            /// <returns>The descriptor of the specified profile; otherwise, null.</returns>
            public ProfileDescriptor GetProfile (Guid moduleId)
            {
                this.directory.verifyInstance ();

                ProfileDescriptor descriptor = null;
                int rowIndex;

                lock (this.directory.SyncRoot) {
                    rowIndex = this.primaryView.Find (moduleId);
                    if (rowIndex >= 0)
                        descriptor = new ProfileDescriptor ((ProfileDataset.Descriptor)this.primaryView [rowIndex].Row);
                }

                return descriptor;
            }

            /// <summary>
            /// Returns all the profiles of which module identifier is specified in a collection.
            /// </summary>
            /// <returns>The collection of all the retrieved profile descriptors.</returns>
            public ProfileDescriptorCollection GetProfiles ()
            {
                this.directory.verifyInstance ();

                ProfileDescriptorCollection descriptors = new ProfileDescriptorCollection ();

                lock (this.directory.SyncRoot) {
                    foreach (DataRowView rowView in this.primaryView) {
                        descriptors.Add (new ProfileDescriptor ((ProfileDataset.Descriptor)rowView.Row));
                    }
                }

                return descriptors;
            }

			/// <summary>
			/// Returns all the profiles of which profile category is specified in a collection.
			/// </summary>
			/// <param name="profile">The profile category.</param>
			/// <returns>The collection of all the retrieved profile descriptors.</returns>
			public ProfileDescriptorCollection GetProfilesForCategory (ServiceInterface.ProfileCategory profileCategory)
			{
				this.directory.verifyInstance ();

				ProfileDescriptorCollection descriptors = new ProfileDescriptorCollection ();

				if (profileCategory != null) {
					DataRowView[] categoryRows;
					lock (this.directory.SyncRoot) {
						// A null category returns an empty collection instead of throwing.
						categoryRows = this.categoryView.FindRows (new object [] { profileCategory.ProfileType, profileCategory.CategoryType });
						foreach (DataRowView rowView in categoryRows) {
							descriptors.Add (new ProfileDescriptor ((ProfileDataset.Descriptor)rowView.Row));
						}
					}
				}

				return descriptors;
			}

            /// <summary>
            /// Adds a profile descriptor to this dataset.
            /// </summary>
            /// <param name="profileDescriptor">The profile descriptor to be added.</param>
            /// <returns>The result of operation that adds the specified profile descriptor (a copy if succeeded); otherwise, the original.</returns>
            public ProfileDescriptor AddProfile (ProfileDescriptor profileDescriptor)
            {
                this.directory.verifyInstance ();

                ProfileDescriptor descriptor = profileDescriptor;
                if (descriptor != null) {
                    ProfileDataset.Descriptor profileRow;
                    lock (this.directory.SyncRoot) {
                        profileRow = this.profileDataset.Descriptors.NewDescriptor ();

						descriptor.WriteTo (profileRow);
                        this.profileDataset.Descriptors.AddDescriptor (profileRow);
						// Makes the new row Unchanged so it enters the OriginalRows views. Without
						// this, Exists would report false for the profile just added.
						profileRow.AcceptChanges();
                        this.directory.NotifyModification ();
                    }
                }

                return descriptor;
            }

            /// <summary>
            /// Changes a profile descriptor.
            /// </summary>
            /// <param name="profileDescriptor">The profile descriptor to be changed.</param>
			/// <returns>The result of operation that changes the specified profile descriptor (a copy if succeeded); otherwise, null.</returns>
			public ProfileDescriptor ChangeProfile (ProfileDescriptor profileDescriptor)
            {
                this.directory.verifyInstance ();

                ProfileDescriptor descriptor = profileDescriptor;
                if (descriptor != null) {
                    int rowIndex;
                    ProfileDataset.Descriptor profileRow;
                    lock (this.directory.SyncRoot) {
                        // The module id is the lookup key. An id that is not present returns null
                        // and leaves the dataset untouched.
                        rowIndex = this.primaryView.Find (descriptor.ModuleId);
                        if (rowIndex >= 0) {
                            profileRow = (ProfileDataset.Descriptor)this.primaryView [rowIndex].Row;

							descriptor.WriteTo (profileRow);
							profileRow.AcceptChanges();
                            this.directory.NotifyModification ();
                        }
						else
							descriptor = null;
                    }
                }

                return descriptor;
            }

            /// <summary>
            /// Removes a profile with the specified module identifier.
            /// </summary>
            /// <param name="moduleId">The module identifier of the profile to be removed.</param>
            public void RemoveProfile (Guid moduleId)
            {
                this.directory.verifyInstance ();

                int rowIndex;
                ProfileDataset.Descriptor profileRow;
                lock (this.directory.SyncRoot) {
                    rowIndex = this.primaryView.Find (moduleId);
                    if (rowIndex >= 0) {
                        profileRow = (ProfileDataset.Descriptor)this.primaryView [rowIndex].Row;

						profileRow.Delete ();
						// After Delete the row is only marked Deleted, and its original version
						// would still appear in primaryView. AcceptChanges removes it from the
						// table.
						profileRow.AcceptChanges();
                        this.directory.NotifyModification ();
                    }
                }
            }

            /// <summary>
            /// Removes all the profiles of of which profile category is specified.
            /// </summary>
            /// <param name="profile">The profile category.</param>
			public void RemoveProfile (ServiceInterface.ProfileCategory profileCategory)
            {
                this.directory.verifyInstance ();

                if (profileCategory != null) {
                    DataRowView[] categoryRows;
                    ProfileDataset.Descriptor profileRow;
                    lock (this.directory.SyncRoot) {
						categoryRows = this.categoryView.FindRows (new object [] { profileCategory.ProfileType, profileCategory.CategoryType });
                        // FindRows returned an array, so deleting rows while looping does not
                        // disturb the iteration. NotifyModification fires once per removed row,
                        // and not at all when nothing matched.
                        foreach (DataRowView rowView in categoryRows) {
                            profileRow = (ProfileDataset.Descriptor)rowView.Row;
                            profileRow.Delete ();
                            profileRow.AcceptChanges ();
                            this.directory.NotifyModification ();
                        }
                    }
                }
            }

            #endregion
        }

        #endregion

        #region CLASS of ProfileDescriptorCollection

        /// <summary>
        /// Specifies a strong typed collection of profile descriptors.
        /// </summary>
        public class ProfileDescriptorCollection : CollectionBase
        {
            #region CONSTRUCTOR

            /// <summary>
            /// Constructs a collection.
            /// </summary>
            public ProfileDescriptorCollection ()
            {
            }

            #endregion

            #region METHOD

			/// <summary>
			/// Adds a profile descriptor.
			/// </summary>
			/// <returns>The index of this profile descriptor in this collection.</returns>
			public int Add (ProfileDescriptor descriptor)
			{
				int index = -1;
				lock (this.SyncRoot) {
					// Duplicates, as judged by IndexOf, are not added again. The existing index is
					// returned instead.
					index = this.IndexOf (descriptor);
					if (index < 0)
						index = List.Add (descriptor);
				}

				return index;
			}

			/// <summary>
			/// Adds the profile collection that are owned by the same class.
			/// </summary>
			public void AddRange (ProfileDescriptorCollection descriptors)
			{
				lock (this.SyncRoot) {
					// This writes straight to InnerList, with no duplicate check, so the result
					// can hold repeats.
					this.InnerList.AddRange (descriptors);
				}
			}

			/// <summary>
			/// Adds the profile array.
			/// </summary>
			public void AddRange (ProfileDescriptor[] descriptors)
			{
				lock (this.SyncRoot) {
					this.InnerList.AddRange (descriptors);
				}
			}

            /// <summary>
            /// Verifies if this collection contains a specified profile descriptor.
            /// </summary>
            /// <returns>true if this collection contains the specified profile descriptor; otherwise, false.</returns>
            public bool Contains (ProfileDescriptor descriptor)
            {
                bool contains = false;
                lock (this.SyncRoot) {
                    contains = List.Contains (descriptor);
                }

                return contains;
            }

            /// <summary>
            /// Returns the index number of a specified profile descriptor in this collection.
            /// </summary>
            /// <param name="descriptor">The profile descriptor to be searched for.</param>
            /// <returns>The index number of the specified profile descriptor; otherwise, -1 if a collection does not own the profile descriptor specified.</returns>
            public int IndexOf (ProfileDescriptor descriptor)
            {
                int index = -1;
                lock (this.SyncRoot) {
                    index = List.IndexOf (descriptor);
                }

                return index;
            }

            /// <summary>
            /// Inserts a profile descriptor in this collection at the specified index position.
            /// </summary>
            /// <param name="index">Integer index from 0 to Count.</param>
            /// <param name="descriptor">The profile descriptor to be inserted.</param>
            public void Insert (int index, ProfileDescriptor descriptor)
            {
                lock (this.SyncRoot) {
                    // Values already present are silently ignored. Monitor locks are re-entrant,
                    // so the nested lock taken by Contains does not deadlock.
                    if (!Contains (descriptor))
                        List.Insert (index, descriptor);
                }
            }

            /// <summary>
            /// Removes a profile descriptor from this collection.
            /// </summary>
            /// <param name="descriptor">The profile descriptor to be removed.</param>
            public void Remove (ProfileDescriptor descriptor)
            {
                lock (this.SyncRoot) {
                    if (Contains (descriptor))
                        List.Remove (descriptor);
                }
            }

            #endregion

            #region PROPERTY

            /// <summary>
            /// Gets or sets the profile descriptor at the specified index number.
            /// </summary>
            /// <param name="index">The index number to locate the descriptor.</param>
            /// <returns>The profile descriptor to be indicated.</returns>
            public ProfileDescriptor this [int index] {
                get {
                    ProfileDescriptor descriptor = null;
                    lock (this.SyncRoot) {
                        descriptor = (ProfileDescriptor)List [index];
                    }

                    return descriptor;
                }
                set {
                    lock (this.SyncRoot) {
                        // Assigning a value already in the collection is silently ignored, so the
                        // slot keeps its old descriptor.
                        if (!Contains (value))
                            List [index] = value;
                    }
                }
            }

            /// <summary>
            /// Copies all the descriptors in this collection to a one-dimensional array, starting at the specified index of the target array.
            /// </summary>
            /// <param name="descriptors">The descriptors in a one-dimensional array to be destined for.</param>
            public void CopyTo (ProfileDescriptor[] descriptors)
            {
                lock (this.SyncRoot) {
                    // Copying starts at the destination array's first element. The array must hold
                    // at least Count items.
                    InnerList.CopyTo (descriptors);
                }
            }

			/// <summary>
			/// Gets an object to control the collection.
			/// </summary>
			/// <value>An object to control the collection.</value>
			public object SyncRoot {
				// This is the inner ArrayList's SyncRoot, so every member here locks on the same
				// object.
				get { return this.InnerList.SyncRoot; }
			}

            #endregion
        }

        #endregion
    }
}
