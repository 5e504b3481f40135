/*
 * Maintains a tree of module directories. Each directory holds a ModuleDataset whose descriptor
 * and dependency tables are read and edited through a nested ModuleController and
 * DependencyController. A directory becomes usable once a dataset is installed, either through the
 * ModuleDataset setter or by validateInstance, which creates an empty one; initInstance then
 * builds both controllers and looks up any stored ChainDirectory descriptor. When a table already
 * holds maxModuleCount rows, a non-forced add of a new ID goes to a ChainDirectory created on
 * demand, and the controllers' queries and edits reach into that chain too. Save and Cleanup
 * handle children before the directory itself, and Dispose tears down children, then the chain,
 * then the module entity. The nested typed collections filter duplicates on Add and lock their
 * inner list.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Collections;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Agilent.B1500.Library.ServiceInterface;


namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// 特定のディレクトリ概念を提供する機能モジュール用基底クラス（移行中！）。
	/// </summary>
	[FunctionModule(typeof(ModuleDirectory.ModuleDirectoryCode), typeof(ModuleDirectory.ModuleDirectoryData), typeof(SystemProfile))]
	[Guid("5900EC4D-436B-4b1f-AAC6-C9F4F62D7D4A")]	// 3.00
	public class ModuleDirectory : IFunctionModule, IModuleLoadable, IDisposable
	{
		/// <summary>
		/// Base name of the empty marker file that CreateDirectory writes into a physical
		/// directory. When a file of this name already exists there, a counter is appended ("dir1",
		/// "dir2", ...), and the chosen name becomes the descriptor's FileName.
		/// </summary>
		private const string directoryFileName = "dir";	// ディレクトリ名とは同じではない．

		/// <summary>
		/// Supplies ModuleId and the permanent, composite, delete and changed flags, and receives
		/// Save and property calls. While it is null those getters return Guid.Empty or false, and
		/// save() writes nothing.
		/// </summary>
		private IModuleEntity moduleEntity = null;
		/// <summary>
		/// A non-null dataset is exactly what isValidInstance tests; initInstance installs it once,
		/// and only Dispose clears it.
		/// </summary>
		private ModuleDataset moduleDataset = null;
		/// <summary>
		/// Both controllers are built by initInstance right after the dataset is installed, because
		/// their constructors read it through getModuleDataset; the getters reach them through
		/// validateInstance.
		/// </summary>
		private ModuleController moduleControl = null;
		private DependencyController dependencyControl = null;

		/// <summary>
		/// Write-once absolute path of this directory's physical folder. setFullPath sets it after
		/// creating the folder, or getFullPath defaults it to the system temp path once the
		/// instance is valid; relative descriptor paths are resolved against it.
		/// </summary>
		private string directoryFullPath = null;
		/// <summary>
		/// Set once; getRootDirectory climbs these links, and member directories get this directory
		/// as their parent when they are created or loaded.
		/// </summary>
		private ModuleDirectory parentDirectory = null;		// 移行中では null.
		/// <summary>
		/// Overflow directory that takes descriptors once this table is full. It is created by
		/// createChainDirectory or loaded from chainDescriptor, and it is not in childDirectories,
		/// so only this field reaches it.
		/// </summary>
		private ModuleDirectory chainDirectory = null;		// 登録時に作るので null.
		/// <summary>
		/// Descriptor of a previously stored ChainDirectory, found in this directory's table by
		/// initInstance; getChainDirectory uses it to load the chain on first need.
		/// </summary>
		private ModuleDescriptor chainDescriptor = null;	// 登録時に作るので null.
		/// <summary>
		/// Walked under its SyncRoot by Save, Cleanup, Dispose and the GetDirectory/GetDirectories
		/// searches; Dispose sets it to null.
		/// </summary>
		private ModuleDirectoryCollection childDirectories = null;	// 移行中では空.

		/// <summary>
		/// Filters for GetDirectories: a directory qualifies when one of its categories has the
		/// same runtime type as the argument, while GetDirectoriesOn compares ModuleType values
		/// instead.
		/// </summary>
		private ModuleCategoryCollection moduleCategories = null;
		private ProfileCategoryCollection profileCategories = null;
		/// <summary>
		/// Raised by Dispose with Disposing before and Disposed after children and chain are torn
		/// down; the add and remove accessors lock on this instance.
		/// </summary>
		private DirectoryStateEventHandler directoryStateEvent = null;

		private bool disposed = false;
		/// <summary>
		/// Starts true so the first save() writes the entity; NotifySave clears it and
		/// NotifyModification sets it again after any table edit.
		/// </summary>
		private bool modified = true;
		/// <summary>
		/// Starts true; notifyRemoval clears it, and NotifyModification sets it for a descriptor
		/// carrying the Remove bit. cleanup() sweeps Remove-flagged files only while this flag, or
		/// a chain's, is true.
		/// </summary>
		private bool removed = true;

		/// <summary>
		/// syncRoot serializes save, cleanup and every controller operation on this directory;
		/// syncInstance serializes initInstance so only one dataset gets installed.
		/// </summary>
		private object syncRoot = null;
		private object syncInstance = null;
		
		/// <summary>
		/// 特定のディレクトリ概念を提供する機能モジュールクラスのインスタンスを初期化します。
		/// </summary>
		public ModuleDirectory()
		{
			this.moduleEntity				= null;
			this.moduleDataset				= null;
			this.moduleControl				= null;
			this.dependencyControl			= null;

			this.directoryFullPath			= null;
			this.parentDirectory			= null;
			this.chainDirectory				= null;
			this.chainDescriptor			= null;
			// Virtual factory calls in a constructor run a subclass override before the subclass
			// constructor body, so an override cannot rely on fields that body sets.
			this.childDirectories			= this.CreateChildDirectories();

			this.moduleCategories			= this.CreateModuleCategories();
			this.profileCategories			= this.CreateProfileCategories();
			this.directoryStateEvent		= null;

			this.modified					= true;
			this.removed					= true;
			this.disposed					= false;

			// Dispose nulls both lock objects; their getters run verifyInstance first, so after
			// disposal they throw ObjectDisposedException instead of returning null.
			this.syncRoot					= new object();
			this.syncInstance				= new object();
		}

		/// <summary>
		/// 特定のディレクトリ概念を提供する機能モジュールクラスの
		/// 新しいインスタンスのオブジェクトを破棄します。
		/// </summary>
		~ModuleDirectory()
		{
			// Passing false skips child and chain disposal, events and entity release; only the
			// disposed mark and the field clearing run.
			this.Dispose(false);
		}

		/// <summary>
		/// プロパティかサブディレクトリに変更があった場合に、自動的に[保存]を呼び出すように設定するかどうか（未対応）。
		/// </summary>
		[XmlIgnore]
		public bool AutoFlush
		{
			get
			{
				return this.getAutoFlush();
			}
			set
			{
				this.setAutoFlush(value);
			}
		}

		/// <summary>
		/// Reports false whatever was assigned; the setter below performs only the disposal check
		/// and keeps no value.
		/// </summary>
		private bool getAutoFlush()
		{
			this.verifyInstance();
			return false;
		}

		private void setAutoFlush(bool autoFlush)
		{
			this.verifyInstance();
		}

		///	<summary>
		///	モジュールの GUID を取得します。
		///	<para>
		///	GUID : Globally Unique Identifier
		///	</para>
		///	</summary>
		[XmlIgnore]
		public System.Guid ModuleId
		{
			get
			{
				return this.getModuleId();
			}
		}

		/// <summary>
		/// Guid.Empty until an entity is set. GetDirectory compares against this value, so a search
		/// for Guid.Empty matches the first directory visited that has no entity.
		/// </summary>
		private System.Guid getModuleId()
		{
			this.verifyInstance();

			System.Guid moduleId = System.Guid.Empty;
			if (this.moduleEntity != null)
			{
				moduleId = this.moduleEntity.ModuleId;	// -> IModuleEntity.ModuleId
			}
			return moduleId;
		}

		///	<summary>
		///	グローバル永続化の指定状態を取得します。
		///	<para>
		///	true : グローバル永続化が指定されました。
		///	</para>
		///	<para>
		///	false : グローバル永続化が指定されていません。
		///	</para>
		///	</summary>
		[XmlIgnore]
		public bool IsPermanent
		{
			get
			{
				return this.getPermanentProperty();
			}
		}

		/// <summary>
		/// Forwards to the entity, or gives false when none is set; the composite, delete and
		/// changed getters below follow the same pattern.
		/// </summary>
		private bool getPermanentProperty()
		{
			this.verifyInstance();

			bool isPermanent = false;
			if (this.moduleEntity != null)
			{
				isPermanent = this.moduleEntity.IsPermanent;	// -> IModuleEntity.IsPermanent
			}
			return isPermanent;
		}

		///	<summary>
		///	モジュール複合化の指定状態を取得します。
		///	<para>
		///	true : モジュール複合化が指定されました。
		///	</para>
		///	<para>
		///	false : モジュール複合化が指定されていません。
		///	</para>
		///	</summary>
		[XmlIgnore]
		public bool IsComposite
		{
			get
			{
				return this.getCompositeProperty();
			}
		}

		private bool getCompositeProperty()
		{
			this.verifyInstance();

			bool isComposite = false;
			if (this.moduleEntity != null)
			{
				isComposite = this.moduleEntity.IsComposite;	// -> IModuleEntity.IsComposite
			}
			return isComposite;
		}

		///	<summary>
		///	エンティティの削除指定状態を取得します。
		///	<para>
		///	true : 保存によりエンティティを削除することが指定されました。
		///	</para>
		///	<para>
		///	false : 保存によりエンティティを削除することが指定されていません。
		///	</para>
		///	</summary>
		[XmlIgnore]
		public bool IsDelete
		{
			get
			{
				return this.getDeleteProperty();
			}
		}

		private bool getDeleteProperty()
		{
			this.verifyInstance();

			bool isDelete = false;
			if (this.moduleEntity != null)
			{
				isDelete = this.moduleEntity.IsDelete;	// -> IModuleEntity.IsDelete
			}
			return isDelete;
		}

		///	<summary>
		///	モジュール内容の属性情報の変更状態を取得します。
		///	<para>
		///	true : 属性情報が変更されました。
		///	</para>
		///	<para>
		///	false : 属性情報が変更されていません。
		///	</para>
		///	</summary>
		[XmlIgnore]
		public bool IsChanged
		{
			get
			{
				return this.getChangedProperty();
			}
		}

		private bool getChangedProperty()
		{
			this.verifyInstance();

			bool isChanged = false;
			if (this.moduleEntity != null)
			{
				isChanged = this.moduleEntity.IsChanged;	// -> IModuleEntity.IsChanged
			}
			return isChanged;
		}

		///	<summary>
		///	モジュール内容の変更状態を取得します。
		///	<para>
		///	true : モジュール内容が変更されました。
		///	</para>
		///	<para>
		///	false : モジュール内容が変更されていません。
		///	</para>
		///	</summary>
		[XmlIgnore]
		public bool IsModified
		{
			get
			{
				return this.getModificationState();
			}
		}

		/// <summary>
		/// Reads this directory's own modified flag, not the entity's IsChanged; save() uses it to
		/// skip writing when nothing changed since the last NotifySave.
		/// </summary>
		private bool getModificationState()
		{
			this.verifyInstance();
			return this.modified;
		}

		/// <summary>
		/// モジュール実体を設定します（Load 時に設定）。
		/// </summary>
		[XmlIgnore]
		public IModuleEntity ModuleEntity
		{
			set
			{
				this.SetModuleEntity(value);
			}
		}

		/// <summary>
		/// Only the first non-null assignment sticks: assigning null leaves the field open, and
		/// every call after a non-null one is ignored. An override that calls this base keeps that
		/// rule.
		/// </summary>
		protected virtual void SetModuleEntity(IModuleEntity moduleEntity)
		{
			this.verifyInstance();

			if (this.moduleEntity == null)
			{
				this.moduleEntity = moduleEntity;
			}
		}

		/// <summary>
		/// 操作排他用のオブジェクトを取得します。
		/// </summary>
		[XmlIgnore]
		public object SyncRoot
		{
			get
			{
				return this.getSyncRoot();
			}
		}

		/// <summary>
		/// Hands out the lock used by save, cleanup and the controllers; after Dispose it throws
		/// ObjectDisposedException, so lock (this.SyncRoot) fails before any lock is taken.
		/// </summary>
		private object getSyncRoot()
		{
			this.verifyInstance();
			return this.syncRoot;
		}

		/// <summary>
		/// 操作排他用のオブジェクトを取得します。
		/// </summary>
		[XmlIgnore]
		public object SyncInstance
		{
			get
			{
				return this.getSyncInstance();
			}
		}

		private object getSyncInstance()
		{
			this.verifyInstance();
			return this.syncInstance;
		}

		/// <summary>
		/// モジュールデータセットを取得します。
		/// </summary>
		public ModuleDataset ModuleDataset
		{
			get
			{
				return this.getModuleDataset();
			}
			set
			{
				this.setModuleDataset(value);
			}
		}

		private ModuleDataset getModuleDataset()
		{
			this.verifyInstance();
			return this.moduleDataset;
		}

		/// <summary>
		/// Takes effect only when no dataset is installed yet and the value is non-null; later or
		/// null assignments are ignored without error.
		/// </summary>
		private void setModuleDataset(ModuleDataset moduleDataset)
		{
			this.verifyInstance();

			if (this.isValidInstance() == false)
			{
				if (moduleDataset != null)
				{
					this.initInstance(moduleDataset);
				}
			}
		}

		///	<summary>
		///	モジュール情報のコントローラを取得します。
		///	<para>
		///	モジュール情報：アセンブリ解析結果と自身のプロパティから得られる情報
		///	</para>
		///	</summary>
		[XmlIgnore]
		public ModuleController ModuleControl
		{
			get
			{
				return this.getModuleControl();
			}
		}

		/// <summary>
		/// validateInstance first installs an empty dataset and builds the controllers if none was
		/// assigned, so reading this on a fresh instance initializes it.
		/// </summary>
		private ModuleController getModuleControl()
		{
			this.validateInstance();
			return this.moduleControl;
		}

		/// <summary>
		/// モジュール依存関係のコントローラを取得します。
		/// </summary>
		[XmlIgnore]
		public DependencyController DependencyControl
		{
			get
			{
				return this.getDependencyControl();
			}
		}

		private DependencyController getDependencyControl()
		{
			this.validateInstance();
			return this.dependencyControl;
		}

		/// <summary>
		/// ディレクトリの実ファイルがあるディレクトリのパスを設定します。
		/// <para>
		/// DLL本体などマスター情報がある python などの設定ファイルを内包するディレクトリ
		/// </para>
		/// </summary>
		[XmlIgnore]
		public string FullPath
		{
			get
			{
				return this.getFullPath();
			}
			set 
			{
				this.setFullPath(value);
			}
		}

		/// <summary>
		/// Before a dataset exists the path may still be null. Once the instance is valid, a
		/// missing path becomes the system temp path and is stored, so a later FullPath assignment
		/// is ignored.
		/// </summary>
		private string getFullPath()
		{
			this.verifyInstance();

			if ( this.directoryFullPath == null
				&& this.isValidInstance() == true) // 移行では無効な場合あり
			{
				this.directoryFullPath = System.IO.Path.GetTempPath();
			}
			return this.directoryFullPath;
		}

		/// <summary>
		/// Write-once: ignored when a path is already stored or the argument is null or empty. The
		/// folder is created on disk if missing and its absolute name stored; an
		/// ArgumentNullException leaves the path unset, while other I/O exceptions propagate to the
		/// caller.
		/// </summary>
		private void setFullPath(string fullPath)
		{
			this.verifyInstance();

			if ( this.directoryFullPath == null
				&& fullPath != null && fullPath.Length > 0)
			{
				try
				{
					DirectoryInfo directoryInfo = this.createPhysicalDirectory(fullPath);
					if (directoryInfo != null)
					{
						this.directoryFullPath = directoryInfo.FullName;
					}
				}
				catch (ArgumentNullException ex)
				{
					ex.ToString();	// dummy
				}
			}
		}

		/// <summary>
		/// Appending a separator and taking GetDirectoryName yields the path itself without a
		/// trailing separator, e.g. "C:\data\x" becomes "C:\data\x\" and then "C:\data\x". If
		/// GetDirectoryName returns null, the DirectoryInfo constructor throws
		/// ArgumentNullException.
		/// </summary>
		private DirectoryInfo createPhysicalDirectory(string directoryPath)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(
				Path.GetDirectoryName(directoryPath + Path.DirectorySeparatorChar));

			if (directoryInfo.Exists == false)
			{
				directoryInfo.Create();
			}
			return directoryInfo;
		}

		/// <summary>
		/// ルートディレクトリを取得します。
		/// </summary>
		[XmlIgnore]
		public ModuleDirectory RootDirectory
		{
			get
			{
				return this.getRootDirectory();
			}
		}

		/// <summary>
		/// Recurses up through each parent's RootDirectory; a directory with no parent is its own
		/// root, and each level runs its own disposal check.
		/// </summary>
		private ModuleDirectory getRootDirectory()
		{
			this.verifyInstance();

			ModuleDirectory parentDirectory = this.getParentDirectory();
			ModuleDirectory rootDirectory = null;

			if (parentDirectory != null)
			{
				rootDirectory = parentDirectory.RootDirectory;
			}
			else
			{
				rootDirectory = this;
			}
			return rootDirectory;
		}

		/// <summary>
		/// 親ディレクトリを設定します（Load 時に設定）。
		/// </summary>
		[XmlIgnore]
		public ModuleDirectory ParentDirectory
		{
			get
			{
				return this.getParentDirectory();
			}
			set
			{
				this.setParentDirectory(value);
			}
		}

		private ModuleDirectory getParentDirectory()
		{
			this.verifyInstance();
			return this.parentDirectory;
		}

		/// <summary>
		/// Once a parent is stored, later assignments are ignored, so a directory cannot be
		/// re-parented through this setter.
		/// </summary>
		private void setParentDirectory(ModuleDirectory parentDirectory)
		{
			this.verifyInstance();

			if (this.parentDirectory == null)
			{
				this.parentDirectory = parentDirectory;
			}
		}

		/// <summary>
		/// 子ディレクトリのコレクションを取得します。
		/// </summary>
		[XmlIgnore]
		public ModuleDirectoryCollection ChildDirectories
		{
			get
			{
				return this.getChildDirectories();
			}
		}

		private ModuleDirectoryCollection getChildDirectories()
		{
			this.verifyInstance();
			return this.childDirectories;
		}

		/// <summary>
		/// ディレクトリに置かれるモジュール種別のコレクションを取得します。
		/// <para>
		/// このクラスの粒度では、依存関係などをチェックする関係で、
		/// ほとんど使われる状況はありません。他機能粒度の
		/// ジャンル分け表示などで活用しています。
		/// </para>
		/// </summary>
		[XmlIgnore]
		public ModuleCategoryCollection ModuleCategories
		{
			get
			{
				return this.getModuleCategories();
			}
		}

		private ModuleCategoryCollection getModuleCategories()
		{
			this.verifyInstance();
			return this.moduleCategories;	// null inspection will be done by its caller.
		}

		/// <summary>
		/// ディレクトリが属するプロファイル種別のコレクションを取得します。
		/// </summary>
		[XmlIgnore]
		public ProfileCategoryCollection ProfileCategories
		{
			get
			{
				return this.getProfileCategories();
			}
		}

		private ProfileCategoryCollection getProfileCategories()
		{
			this.verifyInstance();
			return this.profileCategories;	// null inspection will be done by its caller.
		}

		/// <summary>
		/// 全ての動的状態（モジュール，子ディレクトリ）を保存します。
		/// <para>
		/// 物理ディレクトリが存在しない場合は作成します。
		/// </para>
		/// <para>
		/// 保存は子ディレクトリから行われます（ディレクトリの削除を反映するため）。
		/// </para>
		/// </summary>
		public virtual void Save()	// throws ArgumentNullException
		{
			// Depth-first: every child's full Save runs under the child collection's lock before
			// this directory's SaveLocal, and disposal is re-checked before each child.
			this.verifyInstance();

			ModuleDirectoryCollection childDirectories = this.getChildDirectories();

			lock (childDirectories.SyncRoot)
			{
				foreach (ModuleDirectory directory in childDirectories)
				{
					this.verifyInstance();
					directory.Save();
				}
			}

			this.SaveLocal();
		}

		/// <summary>
		/// 自己の動的状態（モジュール，子ディレクトリ）を保存します。
		/// <para>
		/// 物理ディレクトリが存在しない場合は作成します。
		/// </para>
		/// </summary>
		public virtual void SaveLocal()	// throws ArgumentNullException
		{
			this.verifyInstance();
			this.save();
		}

		/// <summary>
		/// 現在のディレクトリとモジュールを共通プロファイル用に保存します（未対応）。
		/// <para>
		/// 物理ディレクトリが存在しない場合は作成します。
		/// </para>
		/// <para>
		/// 保存は子ディレクトリから行われます（ディレクトリの削除を反映するため）。
		/// </para>
		/// </summary>
		public void SaveAsCommonProfile()	// throws ArgumentNullException
		{
			this.Save();
		}

		/// <summary>
		/// The chain is saved first with a full Save, so a chain of chains is written end to end.
		/// The entity is written only when it exists and the modified flag is set; NotifySave then
		/// clears the flag, so an unchanged directory is not written again.
		/// </summary>
		private void save()
		{
			lock (this.SyncRoot)
			{
				ModuleDirectory chainDirectory = this.getChainDirectory();
				if (chainDirectory != null)
				{
					chainDirectory.Save();
				}

				if (this.moduleEntity != null && this.IsModified)
				{
					this.moduleEntity.Save(this);	// -> IModuleEntity.Save
					this.NotifySave();
				}
			}
		}

		///	<summary>
		///	エンティティの削除指定をします。
		///	<para>
		///	IsDelete : 保存によりエンティティを削除することを指定します（保存後解除）。
		///	</para>
		///	</summary>
		public virtual void Remove()
		{
			// Always throws NotSupportedException.
			throw new NotSupportedException();
		}

		/// <summary>
		/// コンポーネントに属性を設定します。
		/// <para>
		/// ProfileCategory は無視されます。
		/// </para>
		/// </summary>
		public void SetProperty(ModuleProperties property)
		{
			// Does nothing when no entity is set; otherwise only the permanent and composite bits
			// of the argument reach the entity.
			this.verifyInstance();

			if (this.moduleEntity != null)
			{
				this.moduleEntity.SetProperty(this.validateProperty(property));
			}
		}

		/// <summary>
		/// コンポーネントから属性を削除します。
		/// <para>
		/// ModuleProperties.Empty を指定した場合は、この属性を
		/// 持たないものとして振舞います。
		/// </para>
		/// <para>
		/// ProfileCategory は無視されます。
		/// </para>
		/// </summary>
		public void ResetProperty(ModuleProperties property)
		{
			this.verifyInstance();

			if (this.moduleEntity != null)
			{
				this.moduleEntity.ResetProperty(this.validateProperty(property));
			}
		}

		/// <summary>
		/// Masks the argument down to PermanentModule and CompositeModule. Every other bit is
		/// cleared, so a value holding only other bits becomes the zero value.
		/// </summary>
		private ModuleProperties validateProperty(ModuleProperties property)
		{
			ModuleProperties validatedProperty =
				property & (ModuleProperties.PermanentModule | ModuleProperties.CompositeModule);

			return validatedProperty;
		}

		/// <summary>
		/// 指定したモジュール ID を持つディレクトリを取得します（移行中は未確認）。
		/// </summary>
		public virtual ModuleDirectory GetDirectory(System.Guid moduleId)
		{
			this.verifyInstance();

			ModuleDirectory directory = null;

			if (this.getModuleId() == moduleId)
			{
				directory = this;
			}
			else
			{
				ModuleDirectoryCollection childDirectories = this.getChildDirectories();

				lock (childDirectories.SyncRoot)
				{
					foreach (ModuleDirectory childDirectory in childDirectories)
					{
						try
						{
							directory = childDirectory.GetDirectory(moduleId);
						}
						catch (ObjectDisposedException ex)
						{
							// すでに解放されている場合には，持っていない．
							ex.ToString();	// dummy
						}
						if (directory != null)
						{
							break;
						}
					}
				}
			}
			return directory;
		}

		/// <summary>
		/// 現在のディレクトリ以下にあるディレクトリをすべて取得します（移行中は未確認）。
		/// </summary>
		public virtual ModuleDirectoryCollection GetDirectories()
		{
			this.verifyInstance();

			ModuleDirectoryCollection directories = new ModuleDirectoryCollection();
			ModuleDirectoryCollection childDirectories = this.getChildDirectories();

			lock (childDirectories.SyncRoot)
			{
				foreach (ModuleDirectory childDirectory in childDirectories)
				{
					try
					{
						directories.AddRange(childDirectory.GetDirectories());
					}
					catch (ObjectDisposedException ex)
					{
						// スルー
						ex.ToString();	// dummy
						continue;
					}
				}
			}
			directories.Add(this);

			return directories;
		}

		/// <summary>
		/// 現在のディレクトリ以下にある指定したモジュール種別のディレクトリをすべて取得します（移行中は未確認）。
		/// </summary>
		///	<param name="moduleCategory">モジュール種別オブジェクト</param>
		public virtual ModuleDirectoryCollection GetDirectories(ModuleCategory moduleCategory)
		{
			this.verifyInstance();

			ModuleDirectoryCollection directories = new ModuleDirectoryCollection();

			if (moduleCategory != null)
			{
				ModuleDirectoryCollection childDirectories = this.getChildDirectories();

				lock (childDirectories.SyncRoot)
				{
					foreach (ModuleDirectory childDirectory in childDirectories)
					{
						try
						{
							directories.AddRange(childDirectory.GetDirectories(moduleCategory));
						}
						catch (ObjectDisposedException ex)
						{
							// スルー
							ex.ToString();	// dummy
							continue;
						}
					}
				}

				if (this.getModuleCategories().Contains(moduleCategory))
				{
					directories.Add(this);
				}
			}
			return directories;
		}

		/// <summary>
		/// 現在のディレクトリ以下にある指定したプロファイル種別のディレクトリをすべて取得します（移行中は未確認）。
		/// </summary>
		///	<param name="profileCategory">プロファイル種別オブジェクト</param>
		public virtual ModuleDirectoryCollection GetDirectories(ProfileCategory profileCategory)
		{
			this.verifyInstance();

			ModuleDirectoryCollection directories = new ModuleDirectoryCollection();

			if (profileCategory != null)
			{
				ModuleDirectoryCollection childDirectories = this.getChildDirectories();

				lock (childDirectories.SyncRoot)
				{
					foreach (ModuleDirectory childDirectory in childDirectories)
					{
						try
						{
							directories.AddRange(childDirectory.GetDirectories(profileCategory));
						}
						catch (ObjectDisposedException ex)
						{
							// スルー
							ex.ToString();	// dummy
							continue;
						}
					}
				}

				if (this.getProfileCategories().Contains(profileCategory))
				{
					directories.Add(this);
				}
			}
			return directories;
		}

		/// <summary>
		/// 現在のディレクトリ以下にある指定したモジュール種別かプロファイル種別のディレクトリをすべて取得します（移行中は未確認）。
		/// </summary>
		///	<param name="moduleCategory">モジュール種別オブジェクト</param>
		///	<param name="profileCategory">プロファイル種別オブジェクト</param>
		public virtual ModuleDirectoryCollection GetDirectories(
			ModuleCategory moduleCategory, ProfileCategory profileCategory)
		{
			this.verifyInstance();

			ModuleDirectoryCollection directories = new ModuleDirectoryCollection();

			if (moduleCategory != null && profileCategory != null)
			{
				ModuleDirectoryCollection childDirectories = this.getChildDirectories();

				lock (childDirectories.SyncRoot)
				{
					foreach (ModuleDirectory childDirectory in childDirectories)
					{
						try
						{
							directories.AddRange(childDirectory.GetDirectories(moduleCategory, profileCategory));
						}
						catch (ObjectDisposedException ex)
						{
							// スルー
							ex.ToString();	// dummy
							continue;
						}
					}
				}

				if (this.getModuleCategories().Contains(moduleCategory) &&
					this.getProfileCategories().Contains(profileCategory))
				{
					directories.Add(this);
				}
			}
			return directories;
		}

		/// <summary>
		/// 現在のディレクトリ以下にあるディレクトリ種別のディレクトリをすべて取得します（移行中は未確認）。
		/// </summary>
		///	<param name="directoryType">ディレクトリ種別</param>
		public virtual ModuleDirectoryCollection GetDirectories(System.Type directoryType)
		{
			this.verifyInstance();

			ModuleDirectoryCollection directories = new ModuleDirectoryCollection();

			if (directoryType != null)
			{
				ModuleDirectoryCollection childDirectories = this.getChildDirectories();

				lock (childDirectories.SyncRoot)
				{
					foreach (ModuleDirectory childDirectory in childDirectories)
					{
						try
						{
							directories.AddRange(childDirectory.GetDirectories(directoryType));
						}
						catch (ObjectDisposedException ex)
						{
							// スルー
							ex.ToString();	// dummy
							continue;
						}
					}
				}

				if (this.GetType() == directoryType)
				{
					directories.Add(this);
				}
			}
			return directories;
		}
		/// <summary>
		/// 現在のディレクトリ以下にあるモジュール種別を最上位とするディレクトリをすべて取得します（未対応）。
		/// </summary>
		///	<param name="moduleCategory">モジュール種別オブジェクト</param>
		public virtual ModuleDirectoryCollection GetDirectoriesOn(ModuleCategory moduleCategory)
		{
			this.verifyInstance();

			ModuleDirectoryCollection directories = new ModuleDirectoryCollection();

			if (moduleCategory != null)
			{
				ModuleDirectoryCollection childDirectories = this.getChildDirectories();

				lock (childDirectories.SyncRoot)
				{
					foreach (ModuleDirectory childDirectory in childDirectories)
					{
						try
						{
							directories.AddRange(childDirectory.GetDirectoriesOn(moduleCategory));
						}
						catch (ObjectDisposedException ex)
						{
							// スルー
							ex.ToString();	// dummy
							continue;
						}
					}
				}

				ModuleCategoryCollection categories = this.getModuleCategories();
				lock (categories.SyncRoot)
				{
					foreach (ModuleCategory category in categories)
					{
						if (category.ModuleType == moduleCategory.ModuleType)
						{
							directories.Add(this);
							break;
						}
					}
				}
			}
			return directories;
		}		

		//-------------------- public ,protected の切れ目 --------------------

		/// <summary>
		/// ディレクトリを生成します。
		/// </summary>
		protected ModuleDescriptor CreateDirectory(ModuleDescriptor moduleDescriptor)
		{
			// Builds and registers a descriptor for a new directory. It resolves the physical
			// folder, creates it, writes a uniquely named marker file, fills defaults, and adds
			// the descriptor with force so it stays in this table. It throws ArgumentException
			// when the target folder would be an ancestor of this directory's folder.
			this.validateInstance();

			ModuleDescriptor createdDescriptor = null;

			// ModuleDescriptor をコピーして与えられたものに近いモジュール記述を作る

			if (moduleDescriptor != null)
			{
				// A null argument starts from a fresh descriptor; either way only
				// createdDescriptor is edited below.
				createdDescriptor = moduleDescriptor.Copy();
			}
			else
			{
				createdDescriptor = new ModuleDescriptor();
			}

			// ファイルパスから物理ディレクトリと仮想ディレクトリの名前を抜き出す

			string physicalDirectoryName =
				System.IO.Path.GetDirectoryName(createdDescriptor.FilePath + Path.DirectorySeparatorChar);
			// The physical name is the caller's FilePath without a trailing separator, e.g.
			// "sub\x" stays "sub\x"; the virtual name is the marker file name taken from
			// directoryFileName.
			string virtualDirectoryName =
				System.IO.Path.GetFileName(ModuleDirectory.directoryFileName);

			// GetDirectoryName(), GetFileName() の戻り値がnull の場合には空文字列扱いとする

			string absolutePath = null;

			physicalDirectoryName = physicalDirectoryName != null ? physicalDirectoryName : string.Empty;
			virtualDirectoryName = virtualDirectoryName != null ? virtualDirectoryName : string.Empty;

			// 物理ディレクトリ名が絶対パスの場合には，絶対パスに変更する．

			if (System.IO.Path.IsPathRooted(physicalDirectoryName) == true)
			{
				// A rooted name is normalized and written back, so the descriptor's FilePath
				// becomes absolute. A relative name stays relative in the descriptor and is
				// resolved against this directory's full path; an empty name resolves to this
				// directory's own folder.
				absolutePath = System.IO.Path.GetFullPath(physicalDirectoryName);
				physicalDirectoryName = absolutePath;
			}
			else
			{
				absolutePath = System.IO.Path.Combine(this.getFullPath(), physicalDirectoryName);
			}

			// ルートディレクトリ配下に登録しようとするディレクトリに対して作成したとき、
			// パス名が循環作成されてしまうため。
			if (System.IO.Path.GetDirectoryName(this.getFullPath()).ToUpper().StartsWith(absolutePath.ToUpper()))
			{
				// Case-insensitive prefix test against the parent of this directory's folder. With
				// full path C:\a\b the parent is C:\a, so targets C:\a or C:\ throw, while C:\a\b
				// itself or C:\a\b\c pass.
				throw new System.ArgumentException();
			}

			// 必要に応じて物理ディレクトリを作成します
			this.createPhysicalDirectory(absolutePath);

			// 仮想ディレクトリファイルがすでに物理ディレクトリに存在する場合には，
			// ガイド文字列に連番を付加して作成しなおす．

			if (File.Exists(System.IO.Path.Combine(absolutePath, virtualDirectoryName)) == true)
			{
				string newVirtualDirectoryName = null;

				// Counts up from 1 until a free name is found: with "dir" and "dir1" present,
				// "dir2" is chosen.
				int serial = 1;

				while (newVirtualDirectoryName == null)
				{
					string tempVirtualDirectoryName = virtualDirectoryName + serial.ToString();

					if (File.Exists(System.IO.Path.Combine(absolutePath, tempVirtualDirectoryName)) == false)
					{
						newVirtualDirectoryName = tempVirtualDirectoryName;
					}
					serial++;
				}
				// The chosen name is then created as an empty file, and the using block closes its
				// stream at once.
				virtualDirectoryName = newVirtualDirectoryName;
			}

			// 物理ディレクトリに仮想ディレクトリファイルを無原則に作る

			using (File.Create(System.IO.Path.Combine(absolutePath, virtualDirectoryName))) { ; }

			// デフォルトのモジュール種別クラス
			ModuleCategory moduleCategory = new ModuleDirectoryData();

			// モジュール記述にデフォルト値を設定する
			createdDescriptor.FilePath		= physicalDirectoryName;
			// FilePath and FileName are always replaced. The other fields keep any non-default
			// value from the caller and otherwise take a new GUID, ModuleDirectoryData's module
			// and category types, the ModuleDirectory type GUID as relation, and Composite
			// properties.
			createdDescriptor.FileName		= virtualDirectoryName;
			createdDescriptor.ModuleId		= (createdDescriptor.ModuleId != System.Guid.Empty) ?
												createdDescriptor.ModuleId : System.Guid.NewGuid();
			createdDescriptor.ModuleType	= (createdDescriptor.ModuleType != 0) ?
												createdDescriptor.ModuleType : moduleCategory.ModuleType;
			createdDescriptor.CategoryType	= (createdDescriptor.CategoryType != 0) ?
												createdDescriptor.CategoryType : moduleCategory.CategoryType;
			createdDescriptor.RelationId	= (createdDescriptor.RelationId != Guid.Empty) ?
												createdDescriptor.RelationId : typeof(ModuleDirectory).GUID;
			createdDescriptor.OriginalId	= (createdDescriptor.OriginalId != Guid.Empty) ?
												createdDescriptor.OriginalId : System.Guid.Empty;
			createdDescriptor.Properties	= (createdDescriptor.Properties != ModuleProperties.Empty) ?
												createdDescriptor.Properties : ModuleProperties.Composite;

			// ディレクトリをモジュールコントローラに登録する
			createdDescriptor = this.getModuleControl().AddModule(createdDescriptor, true);
						
			// AddModule was called with force set, so the descriptor sits in this directory's own
			// table even past maxModuleCount; this keeps createChainDirectory from recursing into
			// yet another chain.
			return createdDescriptor;
		}

		/// <summary>
		/// ディレクトリを削除します。
		/// </summary>
		protected void RemoveDirectory(System.Guid moduleId)
		{
			// Removes an unloaded directory. An unknown ID is ignored, and a loaded directory
			// object with that ID anywhere under the root raises InvalidOperationException.
			// Otherwise the folder named by FilePath is deleted recursively, or, with no FilePath,
			// only the marker file in this folder, and then the descriptor is dropped.
			this.validateInstance();

			ModuleDescriptor moduleDescriptor = this.getModuleControl().GetModule(moduleId);

			if (moduleDescriptor != null)
			{
				ModuleDirectory directory = this.getRootDirectory().GetDirectory(moduleId);

				if (directory == null)
				{
					// 指定したディレクトリは見つからなかった．

					// ディレクトリのパスを取得し，
					// 物理ディレクトリを削除する．

					if (moduleDescriptor.FilePath != null && moduleDescriptor.FilePath.Length > 0)
					{
						// Path.Combine returns the second part unchanged when it is rooted, so an
						// absolute FilePath is deleted where it is, not under this folder.
						string directoryPath =
							System.IO.Path.Combine(this.getFullPath(), moduleDescriptor.FilePath);

						if (Directory.Exists(directoryPath) == true)
						{
							Directory.Delete(directoryPath, true);
						}
					}
					else
					{
						string directoryName =
							System.IO.Path.Combine(this.getFullPath(), moduleDescriptor.FileName);

						if (File.Exists(directoryName) == true)
						{
							File.Delete(directoryName);
						}
					}

					// ディレクトリをモジュールコントローラから削除する。

					this.getModuleControl().RemoveModule(moduleId);
				}
				else
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>
		/// ディレクトリを複写します。
		/// </summary>
		protected ModuleDescriptor CopyDirectory(System.Guid srcModuleId, System.Guid dstModuleId, string directoryPath)
		{
			// Checks run in order: an empty path throws ArgumentNullException, an empty
			// destination ID becomes a new GUID, and equal IDs throw ArgumentException. A loaded,
			// unknown or path-less source throws InvalidOperationException. Only then is the
			// folder tree copied with overwrite and the descriptor registered again under the new
			// ID and path.
			this.validateInstance();

			ModuleDescriptor copiedDescriptor = null;

			if (directoryPath != null && directoryPath.Length > 0)
			{
				dstModuleId = (dstModuleId != System.Guid.Empty) ? dstModuleId : System.Guid.NewGuid();

				if (srcModuleId != dstModuleId)
				{
					ModuleDirectory directory = this.getRootDirectory().GetDirectory(srcModuleId);

					if (directory == null)
					{
						copiedDescriptor = this.getModuleControl().GetModule(srcModuleId);

						if (copiedDescriptor != null)
						{
							if (copiedDescriptor.FilePath != null && copiedDescriptor.FilePath.Length > 0)
							{
								string srcDirectoryPath =
									System.IO.Path.Combine(this.getFullPath(), copiedDescriptor.FilePath);
								string destDirectoryPath =
									System.IO.Path.Combine(this.getFullPath(), directoryPath);

								this.copyDirectory(srcDirectoryPath, destDirectoryPath, true, true);

								// Registration uses force, so the copy stays in this table. If
								// registration throws, the copied tree is deleted and the
								// exception rethrown, leaving no copied folder behind.
								try
								{
									copiedDescriptor.ModuleId = dstModuleId;
									copiedDescriptor.FilePath = directoryPath;
									copiedDescriptor = this.getModuleControl().AddModule(copiedDescriptor, true);
								}
								catch
								{
									Directory.Delete(destDirectoryPath, true);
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
							throw new InvalidOperationException();
						}
					}
					else
					{
						throw new InvalidOperationException();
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
			return copiedDescriptor;
		}

		/// <summary>
		/// Copies the source's files by name, overwriting as requested, then each subfolder the
		/// same way when recursive is set. For example, src\a.txt and src\s\b.txt give dst\a.txt
		/// and dst\s\b.txt. A null argument throws ArgumentNullException and a missing source
		/// throws DirectoryNotFoundException.
		/// </summary>
		private void copyDirectory(
			string srcDirectoryName, string dstDirectoryName,
			bool overwrite, bool recursive
			)
		{
			if (srcDirectoryName != null && dstDirectoryName != null)
			{
				if (Directory.Exists(srcDirectoryName) == true)
				{
					if (Directory.Exists(dstDirectoryName) == false)
					{
						Directory.CreateDirectory(dstDirectoryName);
					}

					foreach (string fileName in Directory.GetFiles(srcDirectoryName))
					{
						FileInfo srcFileInfo = new FileInfo(fileName);
						srcFileInfo.CopyTo(
							System.IO.Path.Combine(dstDirectoryName, srcFileInfo.Name), overwrite);
					}

					if (recursive == true)
					{
						foreach (string directoryName in Directory.GetDirectories(srcDirectoryName))
						{
							DirectoryInfo srcDirectoryInfo = new DirectoryInfo(directoryName);
							copyDirectory(
								directoryName, System.IO.Path.Combine(dstDirectoryName, srcDirectoryInfo.Name),
								overwrite, recursive
								);
						}
					}
					return;
				}
				throw new DirectoryNotFoundException();
			}
			throw new ArgumentNullException();
		}

		/// <summary>
		/// ディレクトリメンバを生成します。
		/// </summary>
		protected ModuleDirectory CreateMemberDirectory(
			ModuleDirectory directory, string directoryPath)
		{
			// Passes Guid.Empty so CreateDirectory assigns a fresh GUID.
			return this.CreateMemberDirectory(directory, directoryPath, System.Guid.Empty);
		}

		/// <summary>
		/// ディレクトリメンバを生成します。
		/// </summary>
		protected ModuleDirectory CreateMemberDirectory(
			ModuleDirectory directory, string directoryPath, System.Guid moduleId)
		{
			// The descriptor is registered first; the entity, full path and parent are then
			// attached and the directory saved at once. The relation ID is the directory's type
			// GUID, which is how LoadMemberDirectory(Type) finds it later. Each setter used is
			// write-once, so an object that already has an entity, path or parent keeps its old
			// values; a null directory throws ArgumentNullException.
			this.validateInstance();

			if (directory != null)
			{
				directoryPath = directoryPath != null ? directoryPath : string.Empty;

				ModuleCategory codeCategory = new ModuleDirectoryCode();
				ModuleCategory dataCategory = new ModuleDirectoryData();
				ProfileCategory profileCategory = new SystemProfile();

				ModuleDescriptor moduleDescriptor = this.CreateDirectory(
					new ModuleDescriptor(
					moduleId, dataCategory.ModuleType, dataCategory.CategoryType,
					directoryPath, string.Empty, directory.GetType().GUID,
					System.Guid.Empty, ModuleProperties.Composite));

				ModuleEntity createdEntity = new ModuleEntity(moduleDescriptor, this, codeCategory, dataCategory, profileCategory, directory.GetType());
				createdEntity.ForceSave = true;
				directory.ModuleEntity = createdEntity;
				// With an empty directoryPath the member shares this directory's folder, as the
				// chain directory does.
				directory.FullPath = System.IO.Path.Combine(this.getFullPath(), directoryPath);
				directory.ParentDirectory = this;
				// modified starts true, so this first SaveLocal writes the new entity.
				directory.SaveLocal();	// 子ディレクトリは作成直後に保存する
			}
			else
			{
				throw new ArgumentNullException();
			}
			return directory;
		}

		/// <summary>
		/// ディレクトリメンバを読み出します。
		/// </summary>
		protected ModuleDirectory LoadMemberDirectory(System.Type directoryType)
		{
			// Looks up descriptors whose relation ID is the type's GUID and whose category is
			// ModuleDirectoryData, chain included, and loads only the first. Returns null for a
			// null type or no match.
			this.validateInstance();

			ModuleDirectory directory = null;

			if (directoryType != null)
			{
				ModuleCategory moduleCategory = new ModuleDirectoryData();
				ModuleDescriptorCollection moduleDescriptors =
					this.getModuleControl().GetModulesForRelation(directoryType.GUID, moduleCategory);

				if (moduleDescriptors.Count > 0)
				{
					directory = this.loadMemberDirectory(directoryType, moduleDescriptors[0]);
				}
			}
			return directory;
		}

		/// <summary>
		/// ディレクトリメンバを読み出します。
		/// </summary>
		protected ModuleDirectory LoadMemberDirectory(
			System.Type directoryType, System.Guid moduleId)
		{
			// Loads by ID, searching the chain as well; returns null for a null type or an unknown
			// ID.
			this.validateInstance();

			ModuleDirectory directory = null;

			if (directoryType != null)
			{
				ModuleDescriptor moduleDescriptor = this.getModuleControl().GetModule(moduleId);

				if (moduleDescriptor != null)
				{
					directory = this.loadMemberDirectory(directoryType, moduleDescriptor);
				}
			}
			return directory;
		}

		// 指定したモジュール記述に従ってディレクトリメンバを読み出します。
		private ModuleDirectory loadMemberDirectory(System.Type directoryType, ModuleDescriptor descriptor)
		{
			// Wraps the stored descriptor in a new entity and lets it create the directory object;
			// the cast throws InvalidCastException if that object is not a ModuleDirectory. Unlike
			// CreateMemberDirectory, nothing is saved here, and null arguments throw
			// ArgumentNullException.
			ModuleDirectory directory = null;
		
			if (directoryType != null && descriptor != null)
			{
				ModuleCategory codeCategory = new ModuleDirectoryCode();
				ModuleCategory dataCategory = new ModuleDirectoryData();
				ProfileCategory profileCategory = new SystemProfile();

				ModuleEntity loadedEntity = new ModuleEntity(
					descriptor, this, codeCategory, dataCategory, profileCategory, directoryType);
				loadedEntity.ForceSave = true;
				directory = (ModuleDirectory)loadedEntity.CreateInstance();
				directory.FullPath = System.IO.Path.Combine(this.getFullPath(), descriptor.FilePath);
				directory.ParentDirectory = this;
			}
			else
			{
				throw new ArgumentNullException();
			}
			return directory;
		}

		// どのディレクトリにもマッチしないモジュールを登録し、参照するためのディレクトリを作る
		private ModuleDirectory createChainDirectory()
		{
			// The chain is a member directory with an empty path, so it shares this folder and
			// gets its own numbered marker file. notifyRemoval then clears its removed flag, which
			// otherwise starts true.
			if (this.chainDirectory == null)
			{
				this.chainDirectory =
					this.CreateMemberDirectory(
					new ModuleDirectory.ChainDirectory(), string.Empty);
				this.chainDirectory.notifyRemoval();
			}
			return this.chainDirectory;
		}

		// どのディレクトリにもマッチしないモジュールを登録し、参照するためのディレクトリを読み込む
		private ModuleDirectory loadChainDirectory()
		{
			// Relies only on the descriptor found when the instance was initialized; a chain
			// created later is already held in chainDirectory.
			if (this.chainDirectory == null && this.chainDescriptor != null)
			{
				this.chainDirectory = 
					this.loadMemberDirectory(typeof(ModuleDirectory.ChainDirectory), this.chainDescriptor);
			}
			return this.chainDirectory;
		}

		/// <summary>
		/// Lazy accessor behind every controller fall-through; unlike most members it runs no
		/// disposal check of its own.
		/// </summary>
		private ModuleDirectory getChainDirectory()
		{
			if (this.chainDirectory == null && this.chainDescriptor != null)
			{
				this.loadChainDirectory();
			}
			return this.chainDirectory;
		}

		/// <summary>
		/// Runs inside initInstance while chainDescriptor and chainDirectory are still null, so
		/// this controller query cannot recurse into a chain. Only the first matching descriptor is
		/// used.
		/// </summary>
		private ModuleDescriptor getChainDescriptor()
		{
			ModuleCategory moduleCategory = new ModuleDirectoryData();
			ModuleDescriptorCollection descriptors =
				this.getModuleControl().GetModulesForRelation(
				typeof(ModuleDirectory.ChainDirectory).GUID, moduleCategory);

			ModuleDescriptor chainDescriptor = null;

			if (descriptors.Count > 0)
			{
				chainDescriptor = descriptors[0];
			}
			return chainDescriptor;
		}

		/// <summary>
		/// すべての子ディレクトリと（自分に過去含まれていた）モジュールを移動先で削除します。
		/// </summary>
		public virtual void Cleanup()	// throws ArgumentNullException
		{
			// Children are cleaned up before this directory, each under the child collection's
			// lock, in the same order as Save.
			this.verifyInstance();

			ModuleDirectoryCollection childDirectories = this.getChildDirectories();

			lock (childDirectories.SyncRoot)
			{
				foreach (ModuleDirectory directory in childDirectories)
				{
					this.verifyInstance();
					directory.Cleanup();
				}
			}

			this.CleanupLocal();
		}

		/// <summary>
		/// 自身と子ディレクトリ（自分に過去含まれていた）モジュールを移動先で削除します。
		/// </summary>
		public virtual void CleanupLocal()	// throws ArgumentNullException
		{
			this.verifyInstance();
			this.cleanup();
		}

		// 物理的に削除する
		private void cleanup()
		{
			// Skipped on an instance without a dataset. It saves first. If this directory or its
			// chain is marked removed, it clears those marks, deletes the file of every descriptor
			// with the Remove bit (chain descriptors included), and saves again.
			if (this.isValidInstance() == true)
			{
				lock (this.SyncRoot)
				{
					this.verifyInstance();
					this.SaveLocal();

					if (this.isRemoved() == true)
					{
						this.notifyRemoval();

						// GetModules returns a new collection, so removing descriptors inside the
						// loop does not disturb the iteration.
						foreach (ModuleDescriptor moduleDescriptor in this.getModuleControl().GetModules())
						{
							this.verifyInstance();

							if ((moduleDescriptor.Properties & ModuleProperties.Remove) != 0)
							{
								// ファイル情報を生成します．

								FileInfo file = this.createFileFullName(moduleDescriptor);
							
								// An IOException on one file is swallowed; that descriptor stays
								// in the table while the loop moves on.
								try
								{
									// ファイルを削除します．

									if (file.Exists == true)
									{
										file.Delete();
									}

									// ディレクトリ管理情報をモジュールコントローラから削除します。
									this.getModuleControl().RemoveModule(moduleDescriptor.ModuleId);

								}
								catch (IOException ex)
								{
									// スルー．
									ex.ToString();	// dummy
								}
							}
							else
							{
								// Yields the rest of the thread's time slice for descriptors that
								// need no work.
								Thread.Sleep(0);
							}
						}
						this.SaveLocal();
					}
				}
			}
		}

		/// <summary>
		/// Joins this folder, the descriptor's FilePath and its FileName, e.g. C:\p with "sub" and
		/// "dir1" gives C:\p\sub\dir1; a rooted FilePath replaces this folder. A null descriptor
		/// throws ArgumentNullException.
		/// </summary>
		private FileInfo createFileFullName(ModuleDescriptor descriptor)
		{
			FileInfo file = null;

			if (descriptor != null)
			{
				file = new FileInfo(System.IO.Path.Combine(
					System.IO.Path.Combine(this.getFullPath(), descriptor.FilePath), descriptor.FileName));
			}
			else
			{
				throw new ArgumentNullException();
			}
			return file;
		}

		/// <summary>
		/// True when this flag is set or, recursively, the flag of any directory further down the
		/// chain.
		/// </summary>
		private bool isRemoved()
		{
			bool removed = this.removed;

			if (removed == false)
			{
				ModuleDirectory chainDirectory = this.getChainDirectory();
				if (chainDirectory != null)
				{
					removed = chainDirectory.isRemoved();
				}
			}
			return removed;
		}


		/// <summary>
		/// Clears the flag here and down the whole chain.
		/// </summary>
		private void notifyRemoval()
		{
			this.removed = false;

			ModuleDirectory chainDirectory = this.getChainDirectory();
			if (chainDirectory != null)
			{
				chainDirectory.notifyRemoval();
			}
		}

		/// <summary>
		/// 基本クラスが管理するデータに変更が加えられたことを通知します。
		/// </summary>
		protected void NotifyModification()
		{
			this.NotifyModification(null);
		}

		/// <summary>
		/// 基本クラスが管理するデータに変更が加えられたことを通知します。
		/// </summary>
		/// <param name="descriptor">対象となるモジュール記述</param>
		protected void NotifyModification(ModuleDescriptor descriptor)
		{
			// Any notification marks the directory modified. removed is set only for a descriptor
			// carrying the Remove bit, so the parameterless overload never sets it.
			this.modified = true;

			if (descriptor != null && ((descriptor.Properties & ModuleProperties.Remove) != 0))
			{
				this.removed = true;
			}
		}

		/// <summary>
		/// 基本クラスが管理するデータが保存先に同期したことを通知します。
		/// </summary>
		protected void NotifySave()
		{
			// Clears modified after the entity has been written; removed is left as it is.
			this.modified = false;
		}

		/// <summary>
		/// Used by the controller getters and protected directory operations to install an empty
		/// dataset on first use.
		/// </summary>
		private void validateInstance()
		{
			this.verifyInstance();

			if (this.isValidInstance() == false)
			{
				this.initInstance(new ModuleDataset());
			}
		}

		/// <summary>
		/// The caller checks validity outside the lock, and the re-check inside keeps the first
		/// dataset when two threads race. The dataset must be assigned before the controllers are
		/// created, since their constructors read it; ValidateInstance runs last as a subclass
		/// hook.
		/// </summary>
		private void initInstance(ModuleDataset moduleDataset)
		{
			lock (this.SyncInstance)
			{
				if (this.moduleDataset == null)
				{
					this.moduleDataset = moduleDataset;
					
					this.moduleControl		= this.CreateModuleController();
					this.dependencyControl	= this.CreateDependencyController();

					this.chainDescriptor = this.getChainDescriptor();
					this.ValidateInstance();
				}
			}
		}

		private bool isValidInstance()
		{
			return (this.moduleDataset != null);
		}

		/// <summary>
		/// インスタンスのフィールド操作のスレッドセーフを確認・強化するためのメソッド群です。
		/// <para>
		/// 他のフィールドの管理は、皆さまの手作業をお待ちしています！
		/// </para>
		/// </summary>
		protected virtual void ValidateInstance()
		{
		}

		/// <summary>
		/// オブジェクトが破棄されている場合、ObjectDisposedException を発生させます。
		/// </summary>
		/// <see cref="System.ObjectDisposedException"/>
		private void verifyInstance()
		{
			// Called at the start of nearly every member; the object's ToString supplies the name
			// carried by the exception.
			if (this.disposed == true)
			{
				throw new ObjectDisposedException(this.ToString());
			}
		}

		/// <summary>
		/// リソースを開放します。
		/// </summary>
		public void Dispose()
		{
			// マネージ リソースとアンマネージ リソースのクリーンアップに使用します

			this.Dispose(true);

			// Finalization is suppressed because the fields have already been cleared.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs once. With disposing true it raises Disposing, disposes children, marks itself
		/// disposed, pauses, disposes the chain, raises Disposed and releases the entity. In both
		/// modes it then clears every field and resets both flags to true; a second call does
		/// nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (this.disposed == false)
			{
				if (disposing == true)
				{
					// マネージ リソースをクリーンアップ

					this.invokeDirectoryStateEvent(new DirectoryStateEventArgs(DirectoryState.Disposing));	// 事前

					// getChildDirectories runs the disposal check, so children have to be walked
					// before disposed is set below.
					ModuleDirectoryCollection childDirectories = this.getChildDirectories();
					lock (childDirectories.SyncRoot) 
					{
						foreach (ModuleDirectory directory in childDirectories)
						{
							directory.Dispose();
						}
					}
					this.disposed = true;	// デッドロック回避のため


					// 絶妙（支障がないと思われる）なタイミングをあわせる?
					// dispose～chain で dispose の発生順が異なると、
					// InfoRepository へのアクセスで IndexOutOfRangeException 発生。
					Thread.Sleep(100);

					ModuleDirectory chainDirectory = this.getChainDirectory();
					if (chainDirectory != null)
					{
						chainDirectory.Dispose();
					}

					this.invokeDirectoryStateEvent(new DirectoryStateEventArgs(DirectoryState.Disposed));

					if (this.moduleEntity != null)
					{
						this.moduleEntity.Release();
					}
				}

				// アンマネージ リソースをクリーンアップ

				this.disposed = true;	// 事後 (for possible "second try .Dispose()")

				// Fields are cleared on the finalizer path as well, so this object no longer
				// references the entity, dataset or other directories.
				this.moduleEntity			= null;
				this.moduleDataset			= null;
				this.moduleControl			= null;
				this.dependencyControl		= null;

				this.directoryFullPath		= null;
				this.parentDirectory		= null;
				this.chainDirectory			= null;
				this.chainDescriptor		= null;
				this.childDirectories		= null;

				this.moduleCategories		= null;
				this.profileCategories		= null;

				this.modified				= true;
				this.removed				= true;

				this.syncRoot				= null;
				this.syncInstance			= null;

				this.directoryStateEvent	= null;
			}
		}

		public event DirectoryStateEventHandler DirectoryStateEvent
		{
			// Synchronized on an instance accessor locks the instance itself, so subscribing and
			// unsubscribing are serialized per directory.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.directoryStateEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.directoryStateEvent -= value;
			}
		}

		/// <summary>
		/// An exception from a handler is swallowed so disposal can continue; with several
		/// handlers, those after the throwing one are not called.
		/// </summary>
		private void invokeDirectoryStateEvent(DirectoryStateEventArgs args)
		{
			if (this.directoryStateEvent != null)
			{
				try
				{
					this.directoryStateEvent(this, args);
				}
				catch {;}
			}
		}

		/// <summary>
		/// モジュールコントローラを生成します。
		/// </summary>
		protected virtual ModuleController CreateModuleController()
		{
			// Called from initInstance after the dataset is set; the ModuleControl getter returns
			// whatever this produces.
			return new ModuleController(this);
		}

		/// <summary>
		/// 依存関係モジュールコントローラを生成します。
		/// </summary>
		protected virtual DependencyController CreateDependencyController()
		{
			return new DependencyController(this);
		}

		/// <summary>
		/// 子ディレクトリのコレクションオブジェクトを生成します。
		/// </summary>
		protected virtual ModuleDirectoryCollection CreateChildDirectories()
		{
			// Called from the base constructor, before any subclass constructor body runs.
			return new ModuleDirectoryCollection();
		}

		/// <summary>
		/// モジュール種別のコレクションオブジェクトを生成します。
		/// </summary>
		protected virtual ModuleCategoryCollection CreateModuleCategories()
		{
			return new ModuleCategoryCollection();
		}

		/// <summary>
		/// プロファイル種別のコレクションオブジェクトを生成します。
		/// </summary>
		protected virtual ProfileCategoryCollection CreateProfileCategories()
		{
			return new ProfileCategoryCollection();
		}

		/// <summary>
		/// ディレクトリ内のモジュールに対する操作を提供するクラス
		/// </summary>
		public class ModuleController
		{
			/// <summary>
			/// Queries and edits one directory's descriptor table under that directory's SyncRoot,
			/// falling through to its chain. maxModuleCount is the local row count at which a
			/// non-forced add of a new ID goes to the chain: with 10000 rows present a new ID
			/// spills over, while an ID already present or a forced add stays here.
			/// </summary>
			private const int maxModuleCount = 10000;

			private ModuleDirectory directory = null;
			private ModuleDataset moduleDataset = null;
			private DataView primaryView = null;
			private DataView categoryView = null;
			private DataView relationView = null;
			private DataView originalView = null;

			/// <summary>
			/// ModuleController・クラスのインスタンスを初期化します。
			/// </summary>
			public ModuleController(ModuleDirectory directory)
			{
				// primaryView is the table's shared DefaultView sorted by its primary key, which
				// Find uses. The OriginalRows filter shows only accepted rows, so every edit below
				// calls AcceptChanges to become visible.
				this.directory			= directory;
				this.moduleDataset		= directory.getModuleDataset();
				this.primaryView		= this.moduleDataset.Descriptors.DefaultView;
				this.primaryView.RowStateFilter = DataViewRowState.OriginalRows;
				this.primaryView.ApplyDefaultSort = true;

				// These views are sorted by the listed columns, and FindRows takes its key values
				// in that same order.
				this.categoryView		= new DataView(
					this.moduleDataset.Descriptors, "", "ModuleType, CategoryType", DataViewRowState.OriginalRows);
				this.relationView		= new DataView(
					this.moduleDataset.Descriptors, "", "RelationId, ModuleType, CategoryType", DataViewRowState.OriginalRows);
				this.originalView		= new DataView(
					this.moduleDataset.Descriptors, "", "OriginalId, ModuleType, CategoryType", DataViewRowState.OriginalRows);
			}

			/// <summary>
			/// 指定したモジュール ID のモジュール記述を取得します。
			/// </summary>
			public virtual ModuleDescriptor GetModule(System.Guid moduleId)
			{
				// Local hit first; otherwise the chain is asked, and through it that chain's own
				// chain. Returns null when no table holds the ID.
				this.directory.verifyInstance();

				ModuleDescriptor moduleDescriptor = null;
				int index;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					index = primaryView.Find(moduleId);
					if (index >= 0)
					{
						moduleDescriptor = new ModuleDescriptor(
							(ModuleDataset.Descriptor)primaryView[index].Row);
					}
					else
					{
						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							moduleDescriptor = directory.getModuleControl().GetModule(moduleId);
						}
					}
				}
				return moduleDescriptor;
			}

			/// <summary>
			/// 現在のディレクトリに属する全てのモジュール記述を取得します。
			/// </summary>
			public virtual ModuleDescriptorCollection GetModules()
			{
				// Local rows in key order, then all of the chain's descriptors appended.
				this.directory.verifyInstance();

				ModuleDescriptorCollection moduleDescriptors = new ModuleDescriptorCollection();
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					foreach (DataRowView rowView in primaryView)
					{
						moduleDescriptors.Add(new ModuleDescriptor(
							(ModuleDataset.Descriptor)rowView.Row));
					}

					directory = this.directory.getChainDirectory();
					if (directory != null)
					{
						moduleDescriptors.AddRange(directory.getModuleControl().GetModules());
					}
				}
				return moduleDescriptors;
			}

			/// <summary>
			/// 指定したモジュール種別に属する全てのモジュール記述を取得します。
			/// </summary>
			public virtual ModuleDescriptorCollection GetModulesForCategory(ModuleCategory moduleCategory)
			{
				this.directory.verifyInstance();

				ModuleDescriptorCollection moduleDescriptors = new ModuleDescriptorCollection();
				if (moduleCategory != null)
				{
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						// Matches rows on ModuleType and CategoryType; a null category gives an
						// empty result without touching the chain.
						DataRowView[] rowViews = categoryView.FindRows(
							new object[] {moduleCategory.ModuleType, moduleCategory.CategoryType});

						foreach (DataRowView rowView in rowViews)
						{
							moduleDescriptors.Add(new ModuleDescriptor(
								(ModuleDataset.Descriptor)rowView.Row));
						}

						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							moduleDescriptors.AddRange(directory.getModuleControl().GetModulesForCategory(moduleCategory));
						}
					}
				}
				return moduleDescriptors;
			}

			/// <summary>
			/// 指定したリレーション ID とモジュール種別に属する全てのモジュール記述を取得します。
			/// </summary>
			public virtual ModuleDescriptorCollection GetModulesForRelation(
				System.Guid relationId, ModuleCategory moduleCategory)
			{
				// Same pattern keyed on relation ID, ModuleType and CategoryType; the chain's
				// matches are appended.
				this.directory.verifyInstance();

				ModuleDescriptorCollection moduleDescriptors = new ModuleDescriptorCollection();
				if (moduleCategory != null)
				{
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						DataRowView[] rowViews = relationView.FindRows(
							new object[] {relationId, moduleCategory.ModuleType, moduleCategory.CategoryType});

						foreach (DataRowView rowView in rowViews)
						{
							moduleDescriptors.Add(new ModuleDescriptor(
								(ModuleDataset.Descriptor)rowView.Row));
						}

						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							moduleDescriptors.AddRange(directory.getModuleControl().GetModulesForRelation(relationId, moduleCategory));
						}
					}
				}
				return moduleDescriptors;
			}

			/// <summary>
			/// 指定したオリジナル ID とモジュール種別に属する全てのモジュール記述を取得します。
			/// </summary>
			public virtual ModuleDescriptorCollection GetModulesForOriginal(
				System.Guid originalId, ModuleCategory moduleCategory)
			{
				// Same pattern keyed on original ID, ModuleType and CategoryType.
				this.directory.verifyInstance();

				ModuleDescriptorCollection moduleDescriptors = new ModuleDescriptorCollection();
				if (moduleCategory != null)
				{
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						DataRowView[] rowViews = originalView.FindRows(
							new object[] {originalId, moduleCategory.ModuleType, moduleCategory.CategoryType});

						foreach (DataRowView rowView in rowViews)
						{
							moduleDescriptors.Add(new ModuleDescriptor(
								(ModuleDataset.Descriptor)rowView.Row));
						}

						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							moduleDescriptors.AddRange(directory.getModuleControl().GetModulesForOriginal(originalId, moduleCategory));
						}
					}
				}
				return moduleDescriptors;
			}

			/// <summary>
			/// モジュール記述をモジュールコレクションに追加します。
			/// </summary>
			public virtual ModuleDescriptor AddModule(ModuleDescriptor moduleDescriptor)
			{
				// Non-forced, so a new ID may spill into the chain once this table is full.
				this.directory.verifyInstance();
				return this.AddModule(moduleDescriptor, false);
			}

			/// <summary>
			/// モジュール記述をモジュールコレクションに追加します。
			/// </summary>
			public ModuleDescriptor AddModule(ModuleDescriptor moduleDescriptor, bool force)
			{
				// A null descriptor is returned as it is. The row goes into this table when the ID
				// is already present, the table is below maxModuleCount, or force is set.
				// Otherwise it goes unforced to the chain, created on first overflow, which may
				// spill into its own chain; the result is the argument or whatever the chain
				// returns.
				this.directory.verifyInstance();

				ModuleDescriptor retDescriptor = moduleDescriptor;

				if (retDescriptor != null)
				{
					int index;
					ModuleDataset.Descriptor descriptorRow;
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						index = primaryView.Find(retDescriptor.ModuleId);

						if (index >= 0 || primaryView.Count < maxModuleCount || force == true)
						{
							descriptorRow = moduleDataset.Descriptors.NewDescriptor();
							retDescriptor.WriteTo(descriptorRow);
							moduleDataset.Descriptors.AddDescriptor(descriptorRow);
							// AcceptChanges makes the row visible through the OriginalRows views,
							// and NotifyModification sets removed when the descriptor carries the
							// Remove bit.
							descriptorRow.AcceptChanges();
							this.directory.NotifyModification(retDescriptor);
						}
						else
						{
							directory = this.directory.getChainDirectory();
							if (directory == null)
							{
								directory = this.directory.createChainDirectory();
							}
							retDescriptor = directory.getModuleControl().AddModule(moduleDescriptor);
						}
					}
				}
				return retDescriptor;
			}

			/// <summary>
			/// モジュール記述をモジュールコレクションで変更します。
			/// </summary>
			public virtual ModuleDescriptor ChangeModule(ModuleDescriptor moduleDescriptor)
			{
				// Overwrites the matching local row; otherwise it tries the chain and returns null
				// when no table holds the ID.
				this.directory.verifyInstance();

				ModuleDescriptor retDescriptor = moduleDescriptor;

				if (retDescriptor != null)
				{
					int index;
					ModuleDataset.Descriptor descriptorRow;
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						index = primaryView.Find(retDescriptor.ModuleId);

						if (index >= 0)
						{
							descriptorRow = (ModuleDataset.Descriptor)primaryView[index].Row;
							retDescriptor.WriteTo(descriptorRow);
							descriptorRow.AcceptChanges();
							this.directory.NotifyModification(retDescriptor);
						}
						else
						{
							retDescriptor = null;

							directory = this.directory.getChainDirectory();
							if (directory != null)
							{
								retDescriptor = directory.getModuleControl().ChangeModule(moduleDescriptor);
							}
						}
					}
				}
				return retDescriptor;
			}

			/// <summary>
			/// 指定したモジュール ID のモジュール記述を削除します。
			/// </summary>
			public virtual void RemoveModule(System.Guid moduleId)
			{
				// Delete followed by AcceptChanges takes the row out of the table; the chain is
				// asked only when the ID is absent here, and an unknown ID is ignored.
				this.directory.verifyInstance();

				int index;
				ModuleDataset.Descriptor descriptorRow;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					index = primaryView.Find(moduleId);

					if (index >= 0)
					{
						descriptorRow = (ModuleDataset.Descriptor)primaryView[index].Row;
						descriptorRow.Delete();	// ベースインターフェイスから見るとメソッド名がちょっと異なるが、
						// Dataset.Descriptor.Delete メソッドであることに注意
						descriptorRow.AcceptChanges();
						this.directory.NotifyModification();
					}
					else
					{
						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							directory.getModuleControl().RemoveModule(moduleId);
						}
					}
				}
			}


			/// <summary>
			/// 指定したモジュール種別に属するモジュール記述を削除します。
			/// </summary>
			public virtual void RemoveModule(ModuleCategory moduleCategory)
			{
				// Removes every local row of the category, notifying once per row, then always
				// asks the chain to do the same.
				this.directory.verifyInstance();

				if (moduleCategory != null)
				{
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						DataRowView[] rowViews = categoryView.FindRows(
							new object[] {moduleCategory.ModuleType, moduleCategory.CategoryType});

						// 見つかかったモジュールを全て削除する．
						foreach (DataRowView rowView in rowViews)
						{
							ModuleDataset.Descriptor descriptorRow =
								(ModuleDataset.Descriptor)rowView.Row;

							descriptorRow.Delete();	// ベースインターフェイスから見るとメソッド名がちょっと異なるが、
							// Dataset.Descriptor.Delete メソッドであることに注意
							descriptorRow.AcceptChanges();
							this.directory.NotifyModification();
						}

						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							directory.getModuleControl().RemoveModule(moduleCategory);
						}
					}
				}
			}
		}

		/// <summary>
		/// ディレクトリ内のモジュールの依存関係に対する操作を提供するクラス
		/// </summary>
		public class DependencyController
		{
			/// <summary>
			/// Keeps dependency pairs in the dataset's Dependencies table, with both IDs stored as
			/// GUID strings in "D" format, and falls through to the chain like ModuleController.
			/// dependentView and dependedView are each keyed on one column for FindRows.
			/// </summary>
			private ModuleDirectory directory = null;
			private ModuleDataset moduleDataset = null;
			private DataView primaryView = null;
			private DataView dependentView = null;
			private DataView dependedView = null;

			/// <summary>
			/// DependencyController クラスのインスタンスを初期化します。
			/// </summary>
			public DependencyController(ModuleDirectory directory)
			{
				this.directory			= directory;
				this.moduleDataset		= directory.getModuleDataset();
				this.primaryView		= this.moduleDataset.Dependencies.DefaultView;
				this.primaryView.RowStateFilter = DataViewRowState.OriginalRows;
				this.primaryView.ApplyDefaultSort = true;

				this.dependentView		= new DataView(
					this.moduleDataset.Dependencies, "", "DependentModule", DataViewRowState.OriginalRows);
				this.dependedView		= new DataView(
					this.moduleDataset.Dependencies, "", "DependedModule", DataViewRowState.OriginalRows);
			}

			/// <summary>
			/// 依存モジュール ID のコレクションを取得します（未確認）．
			/// </summary>
			public virtual GuidCollection GetDependentModules()
			{
				// Collects the dependent ID of every local row, then appends the chain's list.
				this.directory.verifyInstance();

				GuidCollection dependentModules = new GuidCollection();
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					foreach (DataRowView rowView in primaryView)
					{
						dependentModules.Add(new Guid(
							((ModuleDataset.Dependency)rowView.Row).DependentModule));
					}

					directory = this.directory.getChainDirectory();
					if (directory != null)
					{
						dependentModules.AddRange(directory.getDependencyControl().GetDependentModules());
					}
				}
				return dependentModules;
			}

			/// <summary>
			/// 指定したモジュールと依存関係にあるモジュール ID のコレクションを取得します（未確認）．
			/// </summary>
			public virtual GuidCollection GetDependentModules(System.Guid dependedModule)
			{
				this.directory.verifyInstance();

				GuidCollection dependentModules = new GuidCollection();
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					// Rows whose depended ID matches give their dependent IDs, followed by the
					// chain's.
					DataRowView[] rowViews = dependedView.FindRows(dependedModule);

					foreach (DataRowView rowView in rowViews)
					{
						dependentModules.Add(new Guid(
							((ModuleDataset.Dependency)rowView.Row).DependentModule));
					}

					directory = this.directory.getChainDirectory();
					if (directory != null)
					{
						dependentModules.AddRange(directory.getDependencyControl().GetDependentModules(dependedModule));
					}
				}
				return dependentModules;
			}

			/// <summary>
			/// 指定したモジュールと依存関係を作っているモジュール ID のコレクションを取得します（未確認）．
			/// </summary>
			public virtual GuidCollection GetDependedModules(System.Guid dependentModule)
			{
				this.directory.verifyInstance();

				GuidCollection dependedModules = new GuidCollection();
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					DataRowView[] rowViews = dependentView.FindRows(dependentModule);

					foreach (DataRowView rowView in rowViews)
					{
						dependedModules.Add(new Guid(
							((ModuleDataset.Dependency)rowView.Row).DependedModule));
					}

					directory = this.directory.getChainDirectory();
					if (directory != null)
					{
						dependedModules.AddRange(directory.getDependencyControl().GetDependedModules(dependentModule));
					}
				}
				return dependedModules;
			}

			/// <summary>
			/// 依存関係を追加します（未確認）．
			/// </summary>
			public virtual void AddDependencies(
				System.Guid dependentModule, GuidCollection dependedModules)
			{
				// Adds one row per depended ID. A pair that violates a table constraint is skipped
				// silently and triggers no notification. The full list is then also passed to the
				// chain, which adds its own rows; a null or empty list does nothing.
				this.directory.verifyInstance();

				if (dependedModules != null && dependedModules.Count > 0)
				{
					ModuleDataset.Dependency dependencyRow;
					ModuleDirectory directory;

					lock (this.directory.SyncRoot)
					{
						foreach (System.Guid dependedModule in dependedModules)
						{
							dependencyRow = moduleDataset.Dependencies.NewDependency();
							dependencyRow.DependentModule = dependentModule.ToString("D");
							dependencyRow.DependedModule = dependedModule.ToString("D");

							try
							{
								moduleDataset.Dependencies.AddDependency(dependencyRow);
								dependencyRow.AcceptChanges();
								this.directory.NotifyModification();
							}
							catch (ConstraintException)
							{
								// スルー
							}
							catch (InvalidConstraintException)
							{
								// スルー
							}
						}

						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							directory.getDependencyControl().AddDependencies(dependentModule, dependedModules);
						}
					}
				}
			}

			/// <summary>
			/// 依存関係を削除します（未確認）．
			/// </summary>
			public virtual void RemoveDependency(System.Guid dependentModule, System.Guid dependedModule)
			{
				this.directory.verifyInstance();

				int index;
				ModuleDataset.Dependency dependencyRow;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					// Two-part key in primaryView's sort order, dependent then depended; the chain
					// is asked only when the pair is absent here.
					index = primaryView.Find(
						new object [] {dependentModule, dependedModule});

					if (index >= 0)
					{
						dependencyRow = (ModuleDataset.Dependency)primaryView[index].Row;
						dependencyRow.Delete();
						dependencyRow.AcceptChanges();
						this.directory.NotifyModification();
					}
					else
					{
						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							directory.getDependencyControl().RemoveDependency(dependentModule, dependedModule);
						}
					}
				}
			}

			/// <summary>
			/// 指定したモジュールが依存しているモジュールとの依存関係をすべて削除します（未確認）．
			/// </summary>
			public virtual void RemoveDependencies(System.Guid dependentModule)
			{
				this.directory.verifyInstance();

				DataRowView[] rowViews;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					rowViews = dependentView.FindRows(dependentModule);
					// When local rows exist the chain is not consulted; RemoveDependenciesOn, by
					// contrast, always passes the call on.
					if (rowViews.Length > 0)
					{
						this.removeDependencyRows(rowViews);
						this.directory.NotifyModification();
					}
					else
					{
						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							directory.getDependencyControl().RemoveDependencies(dependentModule);
						}
					}
				}
			}

			/// <summary>
			/// 指定したモジュール対する依存関係をすべて削除します（未確認）．
			/// </summary>
			public virtual void RemoveDependenciesOn(System.Guid dependedModule)
			{
				this.directory.verifyInstance();

				DataRowView[] rowViews;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					rowViews = dependedView.FindRows(dependedModule);
					if (rowViews.Length > 0)
					{
						this.removeDependencyRows(rowViews);
						this.directory.NotifyModification();
					}
					// The chain is asked whether or not local rows were removed.
					directory = this.directory.getChainDirectory();
					if (directory != null)
					{
						directory.getDependencyControl().RemoveDependenciesOn(dependedModule);
					}
				}
			}

			/// <summary>
			/// Deletes and accepts each row; the array from FindRows is fixed, so deleting rows
			/// does not disturb the loop.
			/// </summary>
			private void removeDependencyRows(DataRowView[] rows)
			{
				if (rows != null)
				{
					ModuleDataset.Dependency dependencyRow;

					foreach (DataRowView rowView in rows)
					{
						dependencyRow = (ModuleDataset.Dependency)rowView.Row;
						dependencyRow.Delete();
						dependencyRow.AcceptChanges();
					}
				}
			}

			/// <summary>
			/// 指定したモジュールが依存モジュールであるかどうかを返します（未確認）．
			/// </summary>
			public virtual bool IsDependentModule(System.Guid dependentModule)
			{
				// True when a local row or any directory down the chain lists the ID as dependent;
				// IsDependedModule below does the same for the depended column.
				this.directory.verifyInstance();

				bool isDependentModule = false;
				DataRowView[] rowViews;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					rowViews = dependentView.FindRows(dependentModule);
					isDependentModule = (rowViews.Length != 0);
					if (isDependentModule == false)
					{
						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							isDependentModule = directory.getDependencyControl().IsDependentModule(dependentModule);
						}
					}
				}
				return isDependentModule;
			}

			/// <summary>
			/// 指定したモジュールが被依存モジュールであるかどうかを返します（未確認）．
			/// </summary>
			public virtual bool IsDependedModule(System.Guid dependedModule)
			{
				this.directory.verifyInstance();

				bool isDependedModule = false;
				DataRowView[] rowViews;
				ModuleDirectory directory;

				lock (this.directory.SyncRoot)
				{
					rowViews = dependedView.FindRows(dependedModule);
					isDependedModule = (rowViews.Length != 0);
					if (isDependedModule == false)
					{
						directory = this.directory.getChainDirectory();
						if (directory != null)
						{
							isDependedModule = directory.getDependencyControl().IsDependedModule(dependedModule);
						}
					}
				}
				return isDependedModule;
			}
		}

		/// <summary>
		/// コレクションクラスです。
		/// <para>
		/// Add() は、ThreadSafe を実現しています。
		/// </para>
		/// </summary>
		public class ModuleDirectoryCollection : CollectionBase
		{
			/// <summary>
			/// ModuleDirectoryCollection クラスの新しいインスタンスを初期化します。
			/// </summary>
			public ModuleDirectoryCollection()
			{
			}

			/// <summary>
			/// 指定したディレクトリを Collection の末尾に追加します。<p />
			/// </summary>
			/// <param name="directory"><see cref="ModuleDirectory"/> 追加するディレクトリを指定します。</param>
			/// <returns> directory が追加された索引</returns>
			public virtual int Add(ModuleDirectory directory)
			{
				// Every operation locks the inner list's SyncRoot. Add returns the existing index
				// instead of inserting a duplicate, as judged by IndexOf; the lock is re-entrant,
				// so Add, Insert and the setter can call IndexOf or Contains while holding it.
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.IndexOf(directory);
					if (index < 0)
					{
						index = List.Add(directory);
					}
				}
				return index;
			}

			/// <summary>
			/// 指定したコレクションから取得した要素を Collection の末尾に追加します。<p />
			/// </summary>
			/// <param name="directories">末尾に追加する要素を格納しているコレクション。値は null にできません</param>
			public virtual void AddRange(ModuleDirectoryCollection directories)
			{
				lock (this.SyncRoot)
				{
					// Appends straight to the inner list, so duplicates are not filtered and
					// CollectionBase's insert hooks do not run.
					this.InnerList.AddRange(directories);
				}
			}

			/// <summary>
			/// ディレクトリの配列を Collection の末尾に追加します。<p />
			/// </summary>
			/// <param name="directories">末尾に追加する要素を格納している配列。値は null にできません。</param>
			public virtual void AddRange(ModuleDirectory[] directories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(directories);
				}
			}

			/// <summary>
			/// 指定したディレクトリがコレクション内にあるかどうかを判断します。
			/// </summary>
			/// <param name="directory">ModuleDirectory 検索対象の値です。</param>
			/// <returns>directory が見つかった場合は true。それ以外の場合は false。</returns>
			public virtual bool Contains(ModuleDirectory directory)
			{
				bool ret = false;

				lock (this.SyncRoot)
				{
					ret = this.List.Contains(directory);
				}
				return ret;
			}

			/// <summary>
			/// 指定したディレクトリを検索して、Collection 内で最初に見つかった位置を返します。
			/// </summary>
			/// <param name="directory">Collection 内で検索する ModuleDirectory</param>
			/// <returns>値が見つかった場合、Collection 内での値のゼロから始まる索引。それ以外の場合は –1</returns>
			public virtual int IndexOf(ModuleDirectory directory)
			{
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.List.IndexOf(directory);
				}
				return index;
			}

			/// <summary>
			/// 指定したディレクトリを Collection 内の指定した位置に挿入します。
			/// </summary>
			/// <param name="index">Collection 内の要素 (value) を new が挿入されている、ゼロから始まるインデックス。</param>
			/// <param name="directory">ModuleDirectory Collection に挿入するディレクトリを指定します。</param>
			public virtual void Insert(int index, ModuleDirectory directory)
			{
				lock (this.SyncRoot)
				{
					// Silently does nothing when the directory is already present.
					if (this.Contains(directory) == false)
					{
						List.Insert(index, directory);
					}
				}
			}

			/// <summary>
			/// 指定したディレクトリを Collection から削除します。
			/// </summary>
			/// <param name="directory">Collection から削除するディレクトリを指定します。</param>
			public virtual void Remove(ModuleDirectory directory)
			{
				lock (this.SyncRoot)
				{
					if (this.Contains(directory) == true)
					{
						List.Remove(directory);
					}
				}
			}

			/// <summary>
			/// 指定した Collection 内の要素を取得または設定します。
			/// </summary>
			/// <param name="index">取得または設定する要素の、ゼロから始まるインデックス。</param>
			public virtual ModuleDirectory this[int index]
			{
				get
				{
					ModuleDirectory directory;

					lock (this.SyncRoot)
					{
						directory = (ModuleDirectory)List[index];
					}
					return directory;
				}
				set
				{
					lock (this.SyncRoot)
					{
						// A value already present anywhere, even at this same index, is ignored
						// without error.
						if (this.Contains(value) == false)
						{
							List[index] = value;
						}
					}
				}
			}

			/// <summary>
			/// 指定したディレクトリ型配列に Collection の値をコピーします。
			/// </summary>
			/// <param name="directories">ディレクトリ要素の TypedCollection からコピーされる値の格納場所である、1 次元 Array</param>
			public virtual void CopyTo(ModuleDirectory[] directories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.CopyTo(directories);
				}
			}

			/// <summary>
			/// 操作排他用のオブジェクトを取得します。
			/// </summary>
			public Object SyncRoot
			{
				get
				{
					// The inner ArrayList's lock object, the one locked by every method here and
					// by the directory walks.
					return InnerList.SyncRoot;
				}
			}
		}

		/// <summary>
		/// コレクションクラスです。
		/// <para>
		/// Add() は、ThreadSafe を実現しています。
		/// </para>
		/// </summary>
		public class ModuleDescriptorCollection : CollectionBase
		{
			/// <summary>
			/// ModuleDescriptorCollection クラスの新しいインスタンスを初期化します。
			/// </summary>
			public ModuleDescriptorCollection()
			{
			}

			/// <summary>
			/// 指定したモジュール記述を Collection の末尾に追加します。
			/// </summary>
			/// <param name="descriptor">追加するモジュール記述を指定します。</param>
			/// <returns>descriptor が追加された索引。</returns>
			public virtual int Add(ModuleDescriptor descriptor)
			{
				// Same rules as the directory collection: Add skips an element IndexOf already
				// finds, while AddRange, which the controllers use to merge chain results, appends
				// without that check.
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.IndexOf(descriptor);
					if (index < 0)
					{
						index = List.Add(descriptor);
					}
				}
				return index;
			}

			/// <summary>
			/// 指定したコレクションから取得した要素を Collection の末尾に追加します。
			/// </summary>
			/// <param name="descriptors">末尾に追加する要素を格納しているコレクション。値は null にできません。</param>
			public virtual void AddRange(ModuleDescriptorCollection descriptors)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(descriptors);
				}
			}

			/// <summary>
			/// モジュール記述型配列を Collection の末尾に追加します。
			/// </summary>
			/// <param name="descriptors">末尾に追加する要素を格納している配列。値は null にできません。</param>
			public virtual void AddRange(ModuleDescriptor[] descriptors)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(descriptors);
				}
			}

			/// <summary>
			/// 指定したモジュール記述がコレクション内にあるかどうかを判断します。
			/// </summary>
			/// <param name="descriptor">ModuleDescriptor 内で検索する値。</param>
			/// <returns>descriptorが見つかった場合は true。それ以外の場合は false。</returns>
			public virtual bool Contains(ModuleDescriptor descriptor)
			{
				bool ret = false;

				lock (this.SyncRoot)
				{
					ret = this.List.Contains(descriptor);
				}
				return ret;
			}

			/// <summary>
			/// 指定したモジュール記述を検索して、Collection 内で最初に見つかった位置を返します。
			/// </summary>
			/// <param name="descriptor">Collection 内で検索する ModuleDescriptor。</param>
			/// <returns>値が見つかった場合、Collection 内での値のゼロから始まる索引。それ以外の場合は –1。</returns>
			public virtual int IndexOf(ModuleDescriptor descriptor)
			{
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.List.IndexOf(descriptor);
				}
				return index;
			}

			/// <summary>
			/// 指定したモジュール記述を Collection 内の指定した位置に挿入します。
			/// </summary>
			/// <param name="index">Collection 内の要素 (value) を new が挿入されている、ゼロから始まるインデックス。</param>
			/// <param name="descriptor">ModuleDescriptor。挿入する Collection 型の文字列。</param>
			public virtual void Insert(int index, ModuleDescriptor descriptor)
			{
				lock (this.SyncRoot)
				{
					if (this.Contains(descriptor) == false)
					{
						List.Insert(index, descriptor);
					}
				}
			}

			/// <summary>
			/// 指定したモジュール記述を Collection から削除します。
			/// </summary>
			/// <param name="descriptor">Collection から削除するモジュール記述を指定します。</param>
			public virtual void Remove(ModuleDescriptor descriptor)
			{
				lock (this.SyncRoot)
				{
					if (this.Contains(descriptor) == true)
					{
						List.Remove(descriptor);
					}
				}
			}

			/// <summary>
			/// 指定した Collection 内の要素を取得または設定します。
			/// </summary>
			/// <param name="index">取得または設定する要素の、ゼロから始まるインデックス。</param>
			public virtual ModuleDescriptor this[int index]
			{
				get
				{
					ModuleDescriptor descriptor;

					lock (this.SyncRoot)
					{
						descriptor = (ModuleDescriptor)List[index];
					}
					return descriptor;
				}
				set
				{
					lock (this.SyncRoot)
					{
						if (this.Contains(value) == false)
						{
							List[index] = value;
						}
					}
				}
			}

			/// <summary>
			/// 指定したモジュール記述型配列に Collection の値をコピーします。
			/// </summary>
			/// <param name="descriptors">モジュール記述要素の TypedCollection からコピーされる値の格納場所である、1 次元 Array。</param>
			public virtual void CopyTo(ModuleDescriptor[] descriptors)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.CopyTo(descriptors);
				}
			}

			/// <summary>
			/// 操作排他用のオブジェクトを取得します。
			/// </summary>
			public Object SyncRoot
			{
				get
				{
					return InnerList.SyncRoot;
				}
			}
		}

		/// <summary>
		/// コレクションクラスです。
		/// <para>
		/// Add() は、ThreadSafe を実現しています。
		/// </para>
		/// </summary>
		public class ModuleCategoryCollection : CollectionBase
		{
			/// <summary>
			/// ModuleCategoryCollection クラスの新しいインスタンスを初期化します。
			/// </summary>
			public ModuleCategoryCollection()
			{
			}

			/// <summary>
			/// 指定したモジュール種別を Collection の末尾に追加します。
			/// </summary>
			/// <param name="category">追加するモジュール種別を指定します。</param>
			/// <returns>category が追加された索引</returns>
			public virtual int Add(ModuleCategory category)
			{
				// Duplicates are judged by runtime type, not identity: adding a second
				// ModuleDirectoryData instance returns the index of the first and stores nothing.
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.IndexOf(category);
					if (index < 0)
					{
						index = List.Add(category);
					}
				}
				return index;
			}

			/// <summary>
			/// 指定したコレクションから取得した要素を Collection の末尾に追加します。
			/// </summary>
			/// <param name="categories">末尾に追加する要素を格納しているコレクション。
			/// 値は null にできません。</param>
			public virtual void AddRange(ModuleCategoryCollection categories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(categories);
				}
			}

			/// <summary>
			/// モジュール種別の配列を Collection の末尾に追加します。
			/// </summary>
			/// <param name="categories">末尾に追加する要素を格納している配列。
			/// 値は null にできません。</param>
			public virtual void AddRange(ModuleCategory[] categories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(categories);
				}
			}

			/// <summary>
			/// 指定したモジュール種別がコレクション内にあるかどうかを判断します。
			/// </summary>
			/// <param name="category">ModuleCategory 内で検索する値。</param>
			/// <returns>category が見つかった場合は true。それ以外の場合は false。</returns>
			public virtual bool Contains(ModuleCategory category)
			{
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.IndexOf(category);
				}
				return (index >= 0);
			}

			/// <summary>
			/// 指定したモジュール種別を検索して、Collection 内で最初に見つかった位置を返します。
			/// </summary>
			/// <param name="category">Collection 内で検索する ModuleCategory。</param>
			/// <returns>値が見つかった場合、Collection 内での値のゼロから始まる索引。
			/// それ以外の場合は –1。</returns>
			public virtual int IndexOf(ModuleCategory category)
			{
				// Linear scan returning the first element of the argument's exact runtime type;
				// null gives -1, and a subclass instance does not match its base type.
				int index = -1;

				if (category != null)
				{
					lock (this.SyncRoot)
					{
						for (int counter = 0; counter < this.Count; counter ++)
						{
							if (this[counter].GetType() == category.GetType())
							{
								index = counter;
								break;
							}
						}
					}
				}
				return index;
			}

			/// <summary>
			/// 指定したモジュール種別を Collection 内の指定した位置に挿入します。
			/// </summary>
			/// <param name="index">Collection 内の要素 (value) を new が挿入されている、ゼロから始まるインデックス。</param>
			/// <param name="category">ModuleCategory。挿入する Collection 型を指定します。</param>
			public virtual void Insert(int index, ModuleCategory category)
			{
				lock (this.SyncRoot)
				{
					if (this.Contains(category) == false)
					{
						List.Insert(index, category);
					}
				}
			}

			/// <summary>
			/// 指定したモジュール種別を Collection から削除します。
			/// </summary>
			/// <param name="category">Collection から削除するモジュール種別を指定します。</param>
			public virtual void Remove(ModuleCategory category)
			{
				lock (this.SyncRoot)
				{
					int index = this.IndexOf(category);
					if (index >= 0)
					{
						// Removes the first element of the same runtime type, which need not be
						// the object passed.
						this.RemoveAt(index);
					}
				}
			}

			/// <summary>
			/// 指定したコレクション内の要素を取得または設定します。
			/// </summary>
			/// <param name="index">取得または設定する要素の、ゼロから始まるインデックス。</param>
			public virtual ModuleCategory this[int index]
			{
				get
				{
					ModuleCategory category;

					lock (this.SyncRoot)
					{
						category = (ModuleCategory)List[index];
					}
					return category;
				}
				set
				{
					lock (this.SyncRoot)
					{
						if (this.Contains(value) == false)
						{
							List[index] = value;
						}
					}
				}
			}

			/// <summary>
			/// 指定したモジュール種別型配列に Collection の値をコピーします。
			/// </summary>
			/// <param name="categories"><see cref="ModuleCategory"/> カテゴリ要素の
			/// TypedCollection からコピーされる値の格納場所である、1 次元 Array</param>
			public virtual void CopyTo(ModuleCategory[] categories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.CopyTo(categories);
				}
			}

			/// <summary>
			/// 操作排他用のオブジェクトを取得します。
			/// </summary>
			public Object SyncRoot
			{
				get
				{
					return InnerList.SyncRoot;
				}
			}
		}

		/// <summary>
		/// コレクションクラスです。
		/// <para>
		/// Add() は、ThreadSafe を実現しています。
		/// </para>
		/// </summary>
		public class ProfileCategoryCollection : CollectionBase
		{
			/// <summary>
			/// ProfileCategoryCollection クラスの新しいインスタンスを初期化します。
			/// </summary>
			public ProfileCategoryCollection()
			{
			}

			/// <summary>
			/// 指定したプロファイル種別を Collection の末尾に追加します。
			/// </summary>
			/// <param name="category">追加するプロファイル種別を指定します。</param>
			/// <returns>category が追加された索引</returns>
			public virtual int Add(ProfileCategory category)
			{
				// Mirrors ModuleCategoryCollection: Add, Contains, Insert, Remove and the setter
				// all match elements by runtime type through IndexOf.
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.IndexOf(category);
					if (index < 0)
					{
						index = List.Add(category);
					}
				}
				return index;
			}

			/// <summary>
			/// 指定したコレクションから取得した要素を <see cref="ProfileCategory"/>
			/// の末尾に追加します。
			/// </summary>
			/// <param name="categories">末尾に追加する要素を格納しているコレクション。
			/// 値は null にできません。</param>
			public virtual void AddRange(ProfileCategoryCollection categories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(categories);
				}
			}

			/// <summary>
			/// プロファイル種別の配列を <see cref="ProfileCategory"/> の末尾に追加します。
			/// </summary>
			/// <param name="categories">末尾に追加する要素を格納している配列。
			/// 値は null にできません。</param>
			public virtual void AddRange(ProfileCategory[] categories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.AddRange(categories);
				}
			}

			/// <summary>
			/// 指定したプロファイル種別がコレクション内にあるかどうかを判断します。
			/// </summary>
			/// <param name="category">ProfileCategory 内で検索する値。</param>
			/// <returns>category が見つかった場合は true。それ以外の場合は false。</returns>
			public virtual bool Contains(ProfileCategory category)
			{
				int index = -1;

				lock (this.SyncRoot)
				{
					index = this.IndexOf(category);
				}
				return (index >= 0);
			}

			/// <summary>
			/// 指定したプロファイル種別を検索して、Collection 内で最初に見つかった位置を返します。
			/// </summary>
			/// <param name="category">Collection 内で検索する ProfileCategory</param>
			/// <returns>値が見つかった場合、Collection 内での値のゼロから始まる索引。
			/// それ以外の場合は –1。</returns>
			public virtual int IndexOf(ProfileCategory category)
			{
				int index = -1;

				if (category != null)
				{
					lock (this.SyncRoot)
					{
						for (int counter = 0; counter < this.Count; counter ++)
						{
							if (this[counter].GetType() == category.GetType())
							{
								index = counter;
								break;
							}
						}
					}
				}
				return index;
			}

			/// <summary>
			/// 指定したプロファイル種別を Collection 内の指定した位置に挿入します。
			/// </summary>
			/// <param name="index">Collection 内の ProfileCategory
			/// 要素 (value) を new が挿入されている、ゼロから始まるインデックス。</param>
			/// <param name="category"><see cref="ProfileCategory"/> Collection 型を指定します。</param>
			public virtual void Insert(int index, ProfileCategory category)
			{
				lock (this.SyncRoot)
				{
					if (this.Contains(category) == false)
					{
						List.Insert(index, category);
					}
				}
			}

			/// <summary>
			/// 指定したプロファイル種別を Collection から削除します。
			/// </summary>
			/// <param name="category">Collection から削除するプロファイル種別を指定します。</param>
			public virtual void Remove(ProfileCategory category)
			{
				lock (this.SyncRoot)
				{
					int index = this.IndexOf(category);
					if (index >= 0)
					{
						this.RemoveAt(index);
					}
				}
			}

			/// <summary>
			/// 指定した Collection 内の要素を取得または設定します。
			/// </summary>
			/// <param name="index">取得または設定する要素の、ゼロから始まるインデックス。</param>
			public virtual ProfileCategory this[int index]
			{
				get
				{
					ProfileCategory category;

					lock (this.SyncRoot)
					{
						category = (ProfileCategory)List[index];
					}
					return category;
				}
				set
				{
					lock (this.SyncRoot)
					{
						if (this.Contains(value) == false)
						{
							List[index] = value;
						}
					}
				}
			}

			/// <summary>
			/// 指定したプロファイル種別型配列に Collection の値をコピーします。
			/// </summary>
			/// <param name="categories"><see cref="ProfileCategory"/> カテゴリ要素の TypedCollection
			/// からコピーされる値の格納場所である、1 次元 Array</param>
			public virtual void CopyTo(ProfileCategory[] categories)
			{
				lock (this.SyncRoot)
				{
					this.InnerList.CopyTo(categories);
				}
			}

			/// <summary>
			/// 操作排他用のオブジェクトを取得します。
			/// </summary>
			public Object SyncRoot
			{
				get
				{
					return InnerList.SyncRoot;
				}
			}
		}

		/// <summary>
		/// ディレクトリ内ディレクトリであることを表すタグのようなクラスです。
		/// </summary>
		/// <see cref="ModuleDirectory" />
		[Guid("85648011-3118-4e93-922A-3EAF842FBD8B")]
		public class ChainDirectory : ModuleDirectory
		{
			/// <summary>
			/// Adds nothing to ModuleDirectory; its own type GUID becomes the relation ID of
			/// overflow directories, which is how getChainDescriptor tells them apart from other
			/// member directories.
			/// </summary>
			public ChainDirectory()
			{
			}
		}

		/// <summary>
		/// ディレクトリ内ディレクトリであることを表すタグのようなクラスです。
		/// </summary>
		/// <see cref="Library.ServiceInterface.CodeModule" />
		public class ModuleDirectoryCode : CodeModule
		{
			/// <summary>
			/// Both category classes hash a fixed prefix joined with "+" and the runtime type name,
			/// so the two classes feed different strings and a subclass feeds its own name.
			/// </summary>
			public override int CategoryType
			{
				get
				{
					return Category.HashAsciiString(
						"Agilent.B1500.Library.ModuleDirectory" +
						"+" + this.GetType().Name);
				}
			}

			public ModuleDirectoryCode()
			{
			}
		}

		/// <summary>
		/// ディレクトリ内ディレクトリであることを表すタグのようなクラスです。
		/// </summary>
		/// <see cref="Library.ServiceInterface.DataModule" />
		public class ModuleDirectoryData : DataModule
		{
			public override int CategoryType
			{
				get
				{
					// This data category is the default for directory descriptors:
					// CreateDirectory's defaults, member entities and the relation lookups for
					// loading each build a new instance of it.
					return Category.HashAsciiString(
						"Agilent.B1500.Library.ModuleDirectory" +
						"+" + this.GetType().Name);
				}
			}

			public ModuleDirectoryData()
			{
			}
		}
	}
}
