using System;
using System.IO;
using ServiceInterface = Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.Migration
{
    /// <summary>
    /// Specifies an entity of a module.
    /// </summary>
    public interface IModuleEntity
    {
        #region PROPERTY

        /// <summary>
        /// Gets the module identifier.
        /// </summary>
        /// <value>A module identifier to identify a module given.</value>
        Guid ModuleId { get; }

		/// <summary>
		/// Gets the directory path.
		/// </summary>
		/// <value>The directory path where this entity is located.</value>
		string FilePath { get; }

		/// <summary>
		/// Gets the file name.
		/// </summary>
		/// <value>A file name without directory information.</value>
		string FileName { get; }

		/// <summary>
		/// Gets the file path.
		/// </summary>
		/// <value>The complete directory path of this entity.</value>
		string FileFullPath { get; }

		/// <summary>
		/// Gets the full path name.
		/// </summary>
		/// <value>The complete path of this file.</value>
		string FileFullName { get; }

        /// <summary>
        /// Gets the relation identifier.
        /// </summary>
        /// <value>A relational identifier to locate a module in the directory tree.</value>
        Guid RelationId { get; }

        /// <summary>
        /// Gets the original identifier.
        /// </summary>
        /// <value>An original identifier to track of ancestors a module has.</value>
        Guid OriginalId { get; }

        /// <summary>
        /// Gets if it is a permanent module.
        /// </summary>
        /// <value>true if it is a permanent module; otherwise, false.</value>
        bool IsPermanent { get; }

		/// <summary>
		/// Gets if it is a composite module.
		/// </summary>
		/// <value>true if it is a composite module; otherwise, false.</value>
		bool IsComposite { get; }

		/// <summary>
		/// Gets if it is a prevailing module.
		/// </summary>
		/// <value>true if it prevails; otherwise, false.</value>
		bool IsOverride { get; }

		/// <summary>
		/// Gets a value indicating whether or not to delete a corresponding instance.
		/// </summary>
		/// <value>true if it is scheduled for deleting; otherwise, false.</value>
        bool IsDelete { get; }

		/// <summary>
		/// Gets a value indicating whether or not it is recorded to be deleted.
		/// </summary>
		/// <value>true if it has been deleted; otherwise, false.</value>
        bool IsDeleted { get; }

		/// <summary>
		/// Gets a value indicating whether or not its modification is recorded.
		/// </summary>
		/// <value>true if it has been modified; otherwise, false.</value>
        bool IsChanged { get; }

		/// <summary>
		/// Gets a value indicating whether or not a module's instance can be created.
		/// </summary>
		/// <value>true if the module is empty; otherwise, false.</value>
        bool IsEmptyModule { get; }
        #endregion

        #region METHOD

		/// <summary>
		/// Creates a file if it does not exists; otherwise, the existing one.
		/// </summary>
        /// <returns>A file information.</returns>
		System.IO.FileInfo CreateFile ();

		/// <summary>
		/// Creates an instance of a module if such module has not been loaded; otherwise, gets the already loaded.
		/// </summary>
		/// <returns>The module's instance.</returns>
		/// <remarks>
		/// <p>The instance is null if either it does not exists or if it may not exist.</p>
		/// </remarks>
        ServiceInterface.IFunctionModule CreateInstance ();

		/// <summary>
		/// Removes its module file and abandons its module entity.
		/// </summary>
        void Remove ();

		/// <summary>
		/// Moves the module file to another category.
		/// </summary>
		void MoveTo (ServiceInterface.ProfileCategory profile);

		/// <summary>
		/// Copies to another directory tree.
		/// </summary>
		/// <param name="directoryTree">A directory tree where its module entity is copied.</param>
		void CopyTo (ModuleDirectory directoryTree);

		/// <summary>
		/// Copies to another directory tree.
		/// </summary>
		/// <param name="directoryTree">A directory tree where its module entity is copied.</param>
		/// <param name="extended">true if the breadth-first search based relation identifier should be inherited; otherwise, false.</param>
		void CopyTo (ModuleDirectory directoryTree, bool extended);

		/// <summary>
		/// Saves the module to the module file.
		/// </summary>
		/// <param name="module">A module to be saved.</param>
        void Save (ServiceInterface.IFunctionModule module);

		/// <param name="dependencies">A collection of dependent module identifiers.</param>
		void Save (ServiceInterface.IFunctionModule module, GuidCollection dependencies);

		/// <param name="compare">true if its module should be compared with the one previously saved; otherwise, false.</param>
		void Save (ServiceInterface.IFunctionModule module, GuidCollection dependencies, bool compare);

		/// <summary>
		/// Saves the descriptor of the entity.
		/// </summary>
		void SaveDescriptor ();

		/// <param name="property">A property.</param>
		void SetProperty (ServiceInterface.ModuleProperties property);

		/// <param name="property">A property.</param>
        void ResetProperty (ServiceInterface.ModuleProperties property);

        /// <summary>
		/// Releases it to in order to be unloaded by its owner.
        /// </summary>
        void Release ();
        #endregion

    }
}
