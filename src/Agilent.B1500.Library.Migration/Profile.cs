/*
 * Keeps a directory of binary modules indexed by three page-file tables: module info, relation id
 * to module ids, and module-to-module dependencies. It also keeps a user data file and an
 * operation log. A profile built with profiles it depends on registers itself with each of them.
 * Removability checks then walk down through dependents, and removals of modules missing locally
 * are passed up to the profiles depended on. A module is deleted only when nothing still depends
 * on it, and the deletion then cascades to the modules it used. With pending removal on, deletions
 * are queued until Flush or Dispose.
 */
using System;
using System.Collections;
using System.IO;

using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// プロファイルを表すクラスです。
	/// </summary>
	public class Profile : IDisposable
	{
		#region 定数フィールド

		private const string moduleTableName		= "mod.tbl";	// モジュール情報テーブルファイル
		private const string relationIdTableName	= "rel.tbl";	// 関連ID情報テーブルファイル
		private const string dependencyTableName	= "dep.tbl";	// 依存関係情報テーブルファイル
		private const string informationDataName	= "inf.dat";	// ユーザ定義データファイル
		private const string operationLogName		= "ope.log";	// 操作ログファイル

		#endregion

		#region フィールド定義

		private string				basePath;
		private ModuleTable			moduleTable;
		private IdTable				relationIdTable;
		private DependencyTable		dependencyTable;

		/// <summary>
		/// dependentProfiles lists profiles whose constructors registered them as depending on this
		/// one; dependonProfiles, the next field, is the array passed to the constructor and is
		/// never null after construction.
		/// </summary>
		private Profile[]			dependentProfiles;
		private Profile[]			dependonProfiles;
		private bool				ignoreRemoval;

		/// <summary>
		/// Null means removals take effect at once; a list means removeEntity only records the id
		/// here, kept sorted and without duplicates, until Flush performs the real deletions.
		/// </summary>
		private ArrayList			removePending;

		private bool				disposed;

		#endregion

		#region プロパティ定義

		/// <summary>
		/// このプロファイルのパスを取得します。
		/// </summary>
		public string BasePath
		{ get { verifyInstance();  return basePath; } }

		/// <summary>
		/// このプロファイルに依存するプロファイルを取得します。
		/// </summary>
		public Profile[] DependentProfiles
		{ get { verifyInstance();  return dependentProfiles;} }

		/// <summary>
		/// このプロファイルが依存するプロファイルを取得します。
		/// </summary>
		public Profile[] DependonProfiles
		{ get { verifyInstance();  return dependonProfiles; } }

		/// <summary>
		/// モジュールの削除を無視するかどうかを表します。
		/// </summary>
		public bool IgnoreRemoval
		{ get { verifyInstance();  return ignoreRemoval; } }

		/// <summary>
		/// このプロファイルがどのプロファイルにも依存しないプロファイルかどうかを示す値を取得します。
		/// </summary>
		private bool independentProfile
		{ get { return dependonProfiles.Length == 0; } }

		#endregion

		#region プロパティ定義

		/// <summary>
		/// Each file is resolved under basePath, so reading these after Dispose has set basePath to
		/// null throws from Path.Combine.
		/// </summary>
		private string moduleTableFile
		{ get { return createFullPath(moduleTableName);		} }
		private string relationIdTableFile
		{ get { return createFullPath(relationIdTableName);	} }
		private string dependencyTableFile
		{ get { return createFullPath(dependencyTableName);	} }

		private string informationDataFile
		{ get { return createFullPath(informationDataName); } }
		private string operationLogFile
		{ get { return createFullPath(operationLogName);	} }

		#endregion


		#region コンストラクタ/デストラクタ

		/// <summary>
		/// <see cref="Profile" /> クラスをパスとアクセスモードを指定して初期化します。
		/// </summary>
		/// <param name="basePath">プロファイルのパス</param>
		/// <param name="profileAccess">プロファイルのアクセスモードです。</param>
		public Profile(string basePath, Access profileAccess)
			: this(basePath, profileAccess, null, false) {}

		/// <summary>
		/// <see cref="Profile" /> クラスをパステーブル、被依存プロファイルを指定して初期化します。
		/// </summary>
		/// <param name="basePath">プロファイルのパスです。</param>
		/// <param name="profileAccess">プロファイルのアクセスモードです。</param>
		/// <param name="dependonProfiles">このプロファイルが依存するプロファイル配列です。</param>
		/// <param name="ignoreRemoval">モジュールの削除を無視するかどうかを表します。</param>
		public Profile(string basePath, Access profileAccess, Profile[] dependonProfiles, bool ignoreRemoval)
			: this(basePath, profileAccess, dependonProfiles, ignoreRemoval, false) {}

		/// <summary>
		/// <see cref="Profile" /> クラスをパステーブル、被依存プロファイル、保留フラグを指定して初期化します。
		/// </summary>
		/// <param name="basePath">プロファイルのパスです。</param>
		/// <param name="profileAccess">プロファイルのアクセスモードです。</param>
		/// <param name="dependonProfiles">このプロファイルが依存するプロファイル配列です。</param>
		/// <param name="ignoreRemoval">モジュールの削除を無視するかどうかを表します。</param>
		/// <param name="pendingRemoval">削除保留フラグです。</param>
		public Profile(string basePath, Access profileAccess, Profile[] dependonProfiles, bool ignoreRemoval, bool pendingRemoval)
		{
			// Only a non-empty rooted path is accepted: null or empty gives ArgumentNullException,
			// and a relative path gives ArgumentException.
			if(basePath != null && basePath.Length > 0)
			{
				if(Path.IsPathRooted(basePath))
				{
					// Checked before any field is set or any directory is touched, so a null
					// element fails without side effects.
					verifyProfileArray(dependonProfiles);

					this.basePath			= basePath;
					this.moduleTable		= null;
					this.relationIdTable	= null;
					this.dependencyTable	= null;
					this.dependentProfiles	= new Profile[0];
					this.dependonProfiles	= (dependonProfiles != null) ? dependonProfiles : new Profile[0];
					this.ignoreRemoval		= ignoreRemoval;
					this.removePending		= (pendingRemoval)		  ? new ArrayList() : null;

					this.disposed			= false;

					// These defaults fit an existing directory opened read-only; read-write access
					// switches to ReadWrite with Share.Nothing.
					PageOperator.Mode		mode	 = PageOperator.Mode.Read;
					PageOperator.Access		access	 = PageOperator.Access.Read;
					PageOperator.Share		share	 = PageOperator.Share.Read;

					if(Directory.Exists(basePath))
					{
						mode   = PageOperator.Mode.Read;
						if(profileAccess == Access.ReadWrite)
						{
							access = PageOperator.Access.ReadWrite;
							share  = PageOperator.Share.Nothing;
						}
					}
					else
					{
						// A missing directory can only be created with ReadWrite; Read or None on
						// a missing path throws ArgumentException before any table exists.
						mode   = PageOperator.Mode.Create;
						if(profileAccess == Access.ReadWrite)
						{
							access = PageOperator.Access.ReadWrite;
							share  = PageOperator.Share.Nothing;
							Directory.CreateDirectory(basePath);
						}
						else
						{
							throw new ArgumentException();
						}
					}

					// With Access.None no table is opened, so calls going through
					// verifyTableInstance throw InvalidOperationException, while Load, SaveInfo
					// and LoadInfo still work on the directory.
					if(profileAccess != Access.None)
					{
						try
						{
							moduleTable			= new ModuleTable    (moduleTableFile, mode, access, share);
							relationIdTable		= new IdTable		 (relationIdTableFile, mode, access, share);
							dependencyTable		= new DependencyTable(dependencyTableFile, mode, access, share);

							// Registration happens after the tables open and before recovery,
							// because recovery may call RemoveModule on the profiles depended on.
							registerProfile();
							
							if(profileAccess == Access.ReadWrite)
							{
								// Recovery runs only with write access, since it edits the tables
								// and deletes files; at this point dependentProfiles is still
								// empty, so removability rests on this profile's own table.
								validateProfile();
							}
						}
						catch 
						{
							// Dispose(true) closes whichever tables did open and unregisters from
							// the profiles depended on; a directory created by this constructor is
							// then deleted recursively before the exception is rethrown.
							Dispose(true);

							if(mode == PageOperator.Mode.Create)
							{
								Directory.Delete(basePath, true);
							}

							throw; 
						}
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
		/// <summary>
		/// A null array is allowed and means no dependencies; only null elements are rejected.
		/// </summary>
		private void verifyProfileArray(Profile[] profiles)
		{
			// 配列の要素がnull参照ならばエラー
			if(profiles != null && Array.IndexOf(profiles, null) >= 0)
			{
				throw new ArgumentException();
			}
		}

		#endregion


		#region IDisposableメンバ

		/// <summary>
		/// プロファイルを破棄します。
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// プロファイルを破棄します。
		/// </summary>
		/// <param name="disposing">破棄フラグ</param>
		protected virtual void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if(disposing)
				{
					// Pending removals run first, while the tables are still open, because
					// removeEntity needs them.
					Flush();

					this.removePending = null;
					if(moduleTable != null)
					{
						moduleTable.Dispose();
						moduleTable = null;
					}
					if(relationIdTable != null)
					{
						relationIdTable.Dispose();
						relationIdTable = null;
					}
					if(dependencyTable != null)
					{
						dependencyTable.Dispose();
						dependencyTable = null;
					}
					// Each profile depended on checks verifyInstance here and throws
					// ObjectDisposedException if already disposed, so a dependent must be disposed
					// before the profiles it depends on.
					unregisterProfile();
				}

				// Set in both paths, so any later call through verifyInstance throws and a second
				// Dispose does nothing.
				this.disposed			= true;

				this.basePath			= null;
				this.moduleTable		= null;
				this.relationIdTable	= null;
				this.dependencyTable	= null;
				this.dependentProfiles	= null;
				this.dependonProfiles	= null;
				this.removePending		= null;
			}
		}

		/// <summary>
		/// After this, each profile depended on includes this one in its IsRemovable checks.
		/// </summary>
		private void registerProfile()
		{
			foreach(Profile profile in dependonProfiles)
			{
				profile.RegisterDependentProfile(this);
			}
		}
		private void unregisterProfile()
		{
			foreach(Profile profile in dependonProfiles)
			{
				profile.UnregisterDependentProfile(this);
			}
		}

		private void verifyInstance()
		{
			if(disposed)
			{
				throw new ObjectDisposedException(ToString());
			}
		}
		private void verifyTableInstance()
		{
			// The tables are null when the profile was opened with Access.None or has been
			// disposed.
			if(moduleTable == null || relationIdTable == null || dependencyTable == null)
			{
				throw new InvalidOperationException();
			}
		}

		#endregion

		#region プロパティ定義

		private string createFullPath(string path)
		{ return Path.Combine(basePath, path); }

		#endregion


		#region その他メソッド

		/// <summary>
		/// 被依存プロファイルを追加します。
		/// </summary>
		/// <param name="profile">被依存プロファイルです。</param>
		private void RegisterDependentProfile(Profile profile)
		{
			// The dependents array is replaced by a copy one slot longer rather than changed in
			// place; [A] plus B gives [A, B], while [A, B] plus A stays [A, B].
			verifyInstance();

			// 引数チェック
			if(profile != null)
			{
				Profile[] dependents = this.dependentProfiles;

				// 同じプロファイルを登録していないかチェック
				// (プロファイル間の依存関係では存在しないはずだが一応チェック)
				if(Array.IndexOf(dependents, profile) < 0)
				{
					// 登録して returns.
					Profile[] newProfiles = new Profile[dependents.Length + 1];
					dependents.CopyTo(newProfiles, 0);
					newProfiles[newProfiles.Length - 1] = profile;
					this.dependentProfiles = newProfiles;
				}
			}
			else
			{
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// 被依存プロファイルの登録を解除します。
		/// </summary>
		/// <param name="profile">被依存プロファイルです。</param>
		private void UnregisterDependentProfile(Profile profile)
		{
			verifyInstance();

			// 引数チェック
			if(profile != null)
			{
				Profile[] dependents = this.dependentProfiles;

				// 登録しているプロファイルをチェック
				// (普通はチェックせずとも大丈夫だが一応チェック)
				int index = Array.IndexOf(dependents, profile);
				// Removing B from [A, B, C] finds index 1, builds a two-slot array, copies A, then
				// copies one element from index 2 to give [A, C]. Removing the last entry yields
				// an empty array without copying, and a profile not found leaves the array
				// unchanged.
				if(index >= 0)
				{
					// 登録解除して return.
					Profile[] newProfiles = new Profile[dependents.Length - 1];
					if(newProfiles.Length > 0)
					{
						Array.Copy(dependents, 0, newProfiles, 0, index);
						Array.Copy(dependents, index + 1, newProfiles, index, newProfiles.Length - index);
					}
					this.dependentProfiles = newProfiles;
				}
			}
			else
			{
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// モジュールを保存します。
		/// </summary>
		/// <param name="info">モジュール情報です。</param>
		/// <param name="dependonIds">このモジュールが依存するモジュールのID一覧です。</param>
		/// <param name="data">モジュールです。</param>
		/// <exception cref="IOException">モジュール情報の保存が失敗した場合。</exception>
		/// <exception cref="ArgumentException">モジュール情報のファイルパスがnullまたは空文字列の場合です。</exception>
		/// <exception cref="ArgumentNullException">モジュール情報またはモジュールがnullの場合。</exception>
		public void Save(ModuleInfo info, Guid[] dependonIds, byte[] data)
		{
			verifyInstance();
			// Requires open tables, so Save fails on a profile opened with Access.None.
			verifyTableInstance();

			// 引数チェック
			if(info != null && data != null)
			{
				Guid		moduleId	= info .ModuleId;
				Guid		relationId	= info .RelationId;
				string		filePath	= info .FilePath;

				if(filePath != null && filePath.Length > 0)
				{
					// モジュール情報テーブルに保存
					moduleTable.Add(info);
					// Rows are added to the module, relation id and dependency tables in that
					// order, and each nested catch undoes earlier additions in reverse. If
					// dependencyTable.Add throws, the relation id row and then the module row are
					// removed before the exception is rethrown.
					try
					{
						relationIdTable.Add(relationId, moduleId);
						try
						{
							// モジュールの保存先ディレクトリを作成
							filePath = createFullPath(filePath);
							// FilePath may contain subfolders: a FilePath of sub\m.bin creates
							// basePath\sub.
							Directory.CreateDirectory(Path.GetDirectoryName(filePath));

							// 依存関係情報テーブルに保存
							try
							{
								// A module without dependencies gets no dependency row.
								if(dependonIds != null && dependonIds.Length > 0)
								{
									dependencyTable.Add(moduleId, dependonIds);
								}
							}
							catch
							{
								throw;
							}
						}
						catch
						{
							// 関連ID情報テーブルから削除
							relationIdTable.Remove(relationId, moduleId);

							throw;
						}
					}
					catch
					{
						// モジュール情報テーブルから削除
						moduleTable.Remove(moduleId);

						throw;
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

		/// <summary>
		/// 独立のプロファイルならば、指定した被依存IDリストの依存解決を行います。
		/// </summary>
		/// <param name="dependonIds">被依存IDリストです。</param>
		/// <exception cref="ArgumentException">
		/// 独立のプロファイルで依存解決できない被依存モジュールを含む場合です。
		/// </exception>
		private void verifyIndependency(Guid[] dependonIds)
		{
			// Only a profile with no profiles depended on checks this: every given id must already
			// be in its own module table, otherwise ArgumentException.
			verifyTableInstance();

			// 独立のプロファイルならば、依存解決を行う
			if(independentProfile && dependonIds != null && dependonIds.Length > 0)
			{
				ModuleTable moduleTable = this.moduleTable;

				// 全ての被依存IDをチェックして、
				// 依存解決できないモジュールがあった際は例外をスロー
				foreach(Guid dependonId in dependonIds)
				{
					if(moduleTable.Query(dependonId) == null)
					{
						throw new ArgumentException();
					}
				}
			}
		}

		/// <summary>
		/// 指定したモジュール情報のモジュールを読み込みます。
		/// </summary>
		/// <param name="info">モジュール情報です。</param>
		/// <exception cref="ObjectDisposedException">
		/// このインスタンスは既に破棄されています。
		/// </exception>
		/// <exception cref="IOException">
		/// モジュールの読み込みに失敗したか、モジュール情報のパスにネットワークパスが使用された場合。
		/// </exception>
		/// <exception cref="ArgumentNullException">モジュール情報がnullの場合です。</exception>
		/// <returns>モジュールです。</returns>
		public byte[] Load(ModuleInfo info)
		{
			// Only verifyInstance is checked, so Load also works with Access.None; the file is
			// read relative to basePath.
			verifyInstance();

			byte[] data = null;

			// モジュール情報の引数チェック
			if(info != null)
			{
				string filePath = info.FilePath;

				if(filePath != null && filePath.Length > 0)
				{
					// モジュールを読み込んで return
					filePath = createFullPath(filePath);
					data = FileOperator.Load(filePath);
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

			return data;
		}

		/// <summary>
		/// 指定したモジュールとこのモジュールが使用しているモジュールを削除します。
		/// 他のモジュールが依存しているモジュールは、他のモジュールが削除されるまで削除しません。
		/// </summary>
		/// <param name="moduleId">モジュールIDです。</param>
		public void Remove(Guid moduleId)
		{
			verifyInstance();

			// 削除を無視しない場合削除
			if(!ignoreRemoval)
			{
				// With ignoreRemoval set, Remove does nothing and the module stays in all tables.
				remove(moduleId);
			}
		}

		/// <summary>
		/// モジュールを削除します。
		/// 依存関係のあるモジュールは、依存が解消されるまで削除しません。
		/// </summary>
		/// <param name="moduleId">モジュールIDです。</param>
		private void remove(Guid moduleId)
		{
			verifyTableInstance();
			
			ModuleTable moduleTable = this.moduleTable;
			ModuleInfo  info		= moduleTable.Query(moduleId);

			if(info != null)
			{
				// モジュールが存在する場合、
				// 削除保留フラグによる削除なので、
				// 削除ルーチンを通過しているのであれば、すでにマーキングしている。
				if((info.Properties & (ModuleProperties.Registered | ModuleProperties.Referenced | ModuleProperties.Used)) == 0)
				{
					// すでに依存がないので、直接削除
					info.Properties |= ModuleProperties.Removed;
					// A module with none of the Registered, Referenced or Used flags is first
					// flagged Removed and saved. If IsRemovable then returns false, the module
					// stays in place carrying that flag.
					moduleTable.Update(info);
				}

				// 削除できるかチェック
				if(IsRemovable(moduleId))
				{
					// 削除削除しようとするモジュールが使用しているモジュール
					// (依存しているモジュール)の配列を取得してから
					// 削除しようとするモジュールをマーキング。
					Guid[] dependonIds = removeEntity(moduleId);

					// 削除しようとするモジュールが使用しているモジュールの削除をマーキングする。
					extendRemoval(dependonIds);
				}
			}
		}

		/// <summary>
		/// モジュールを削除します。
		/// 削除保留で削除していないモジュールであった場合は、
		/// モジュールが使用しているモジュールの削除もマーキングします。
		/// 依存関係のあるモジュールは、依存が解消されるまで削除しません。
		/// </summary>
		/// <param name="moduleId">モジュールIDです。</param>
		private void RemoveModule(Guid moduleId)
		{
			// Called from a dependent profile's extendRemoval for an id missing there; unlike
			// remove, it skips modules carrying none of the three flags and never sets Removed.
			verifyInstance();
			verifyTableInstance();

			// 削除を無視しない場合、削除
			if(!ignoreRemoval)
			{
				ModuleTable moduleTable = this.moduleTable;
				ModuleInfo  info		= moduleTable.Query(moduleId);

				// モジュールが存在し、上位から使用されている場合、
				// パスや下位からの依存、他プロファイルによる依存を調べ、
				// それもが解消されているのであれば、このプロファイルから削除。
				if(info != null && ((info.Properties & (ModuleProperties.Registered | ModuleProperties.Referenced | ModuleProperties.Used)) != 0) && IsRemovable(moduleId))
				{
					// 削除削除しようとするモジュールが使用しているモジュール
					// (依存しているモジュール)の配列を取得してから
					// 削除しようとするモジュールをマーキング。
					Guid[] dependonIds = removeEntity(moduleId);

					// 削除しようとするモジュールが使用しているモジュールの削除をマーキングする。
					extendRemoval(dependonIds);
				}
			}
		}

		/// <summary>
		/// 指定したモジュールをこのプロファイルから削除します。
		/// </summary>
		/// <param name="moduleId">モジュールIDです。</param>
		/// <returns>削除したモジュールが使用しているモジュールのID配列です。</returns>
		private Guid[] removeEntity(Guid moduleId)
		{
			verifyTableInstance();

			// Stays null in the pending branch, so extendRemoval has nothing to cascade until
			// Flush.
			Guid[] dependonIds = null;

			// 削除保留ならばモジュールIDを保留して終了
			ArrayList		pendingIds = this.removePending;
			if(pendingIds == null)
			{
				// 削除ルーチン
				ModuleTable		moduleTable			= this.moduleTable;
				IdTable			relationIdTable		= this.relationIdTable;
				DependencyTable	dependencyTable		= this.dependencyTable;

				// The id is logged as a secondary id before anything changes. If the process stops
				// inside the try, the log survives, and the next read-write open passes the id to
				// removeEntity again through validateProfile.
				createOperationLog(null, new Guid[] {moduleId});
				try
				{
					// 指定したモジュールが使用しているモジュール一覧を取得
					// 自分が使用しているモジュール(=依存しているモジュール)
					dependonIds = dependencyTable.QueryDependonIds(moduleId);

					// 依存関係情報テーブルから指定したモジュールを削除。
					// 依存関係情報テーブルは、削除していないモジュールへの依存を残す。
					dependencyTable.Remove(moduleId);

					// モジュール情報一覧から指定したモジュールを検索
					ModuleInfo module = moduleTable.Query(moduleId);

					// モジュールをファイルから削除
					if(module != null)
					{
						// モジュール情報クローン
						Guid   entityId		= module.ModuleId;
						Guid   relationId	= module.RelationId;
						string path			= createFullPath(module.FilePath);

						// モジュールをファイルから削除
						// ファイルも削除できなかった場合は処置が行われていないので、
						// 関連ID情報テーブルからの削除もスキップする。
						File.Delete(path);

						// 関連ID情報テーブルから削除
						relationIdTable.Remove(relationId, entityId);

						// モジュール情報テーブルからモジュールを削除
						moduleTable.Remove(entityId);
					}
				}
				finally
				{
					// The log is emptied even when a step throws, so a failure reported by
					// exception is not replayed on the next open.
					clearOperationLog();
				}
			}
			else
			{
				// 削除保留
				int index = pendingIds.BinarySearch(moduleId);

				if(index < 0)
				{
					// BinarySearch returns the complement of the insertion point when the id is
					// absent. In [a, c], searching b returns -2, and ~(-2) = 1 places b between
					// them. An id already present is not queued twice.
					pendingIds.Insert(~index, moduleId);
				}
			}

			return dependonIds;
		}

		/// <summary>
		/// モジュールが依存しているモジュールの削除をマーキングします。
		/// </summary>
		/// <param name="moduleIds">モジュールが依存しているモジュール一覧です。</param>
		private void extendRemoval(Guid[] moduleIds)
		{
			verifyTableInstance();

			ModuleTable moduleTable = this.moduleTable;

			// 依存対象IDを検索して、その依存対象IDの依存をモジュール削除。
			// モジュールは複数に依存する可能性があり、そのうちの１つを削除してもダメ。
			if(moduleIds != null && moduleIds.Length > 0)
			{
				// 依存モジュール一覧を作成
				ArrayList dependonIdList = new ArrayList();

				// Works level by level: each module removed here adds the ids it used to
				// dependonIdList, and the method recurses on that list until a level removes
				// nothing. Removing A that used [B], where B used [C, D], gives calls with [B],
				// then [C, D], then whatever C and D used.
				foreach(Guid id in moduleIds)
				{
					ModuleInfo info = moduleTable.Query(id);

					// (未定義)
					//    |
					//    |----(依存)---[モジュールB]---(依存)---[モジュールC]
					//                      |                       |
					//                      |                       |----(依存)---[モジュールD]
					//                      |
					//                      |----(依存)---[モジュールE]
					if(info != null)
					{
						// 登録以外の上位から使用されていて、かつ、
						// 下位から使用されていなければ、再起的に削除。
						if(((info.Properties & (ModuleProperties.Registered | ModuleProperties.Referenced | ModuleProperties.Used)) != 0) && IsRemovable(id))
						{
							// In pending mode this returns null, so the cascade stops here and
							// resumes from the queued ids when Flush runs.
							Guid[] dependonIds = removeEntity(id);

							// 依存しているモジュールを一覧に追加
							if(dependonIds != null)
							{
								dependonIdList.AddRange(dependonIds);
							}
						}
					}
					else
					{
						// このプロファイルにモジュールがないとき、
						if(!independentProfile)
						{
							// 被依存プロファイルとの依存関係を調べて、
							foreach(Profile profile in dependonProfiles)
							{
								// A module missing here is handed to every profile depended on,
								// and each applies its own flag checks, removability and
								// ignoreRemoval setting.
								profile.RemoveModule(id);
							}
						}
					}
				}
				
				// 依存モジュール一覧を配列に変換
				moduleIds = new Guid[dependonIdList.Count];
				dependonIdList.CopyTo(moduleIds);

				// 依存モジュール一覧
				extendRemoval(moduleIds);
			}
		}

		/// <summary>
		/// 指定したモジュールを削除できるかどうかをチェックします。
		/// </summary>
		/// <param name="moduleId">モジュールIDです。</param>
		/// <returns>指定したモジュールを削除できるならばtrue、削除できないならばfalseです。</returns>
		/// <exception cref="ObjectDisposedException">
		/// このインスタンスは既に破棄されています。
		/// </exception>
		private bool IsRemovable(Guid moduleId)
		{
			verifyInstance();
			verifyTableInstance();

			// 初期値に、まず、被参照のチェックを行う。
			DependencyTable	dependencyTable = this.dependencyTable;
			// A module used by another module in this table is kept. Otherwise every dependent
			// profile must also find it unused, checked recursively down the chain and stopping at
			// the first that says no; with no dependents the table check alone decides.
			bool			removable		= !dependencyTable.IsDepended(moduleId);

			if(removable)
			{
				// 被参照がなければ他のプロファイルをチェック
				foreach(Profile profile in dependentProfiles)
				{
					// 被依存プロファイルにあるモジュールを依存しているかどうかを調べる。
					removable = profile.IsRemovable(moduleId);

					// 依存しているプロファイルがあり、
					// そのプロファイルも依存している場合、削除できないので、抜ける。
					if(!removable)
					{
						break;
					}
				}
			}

			return removable;
		}

		/// <summary>
		/// マーキングしたモジュールをこのプロファイルから削除します。
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// このインスタンスは既に破棄されています。
		/// </exception>
		public void Flush()
		{
			verifyInstance();

			ArrayList pendingIds = this.removePending;

			if(pendingIds != null && pendingIds.Count > 0)
			{
				// 以降の処理モジュールが保留される可能性があるので、
				// 保留フラグをクリア。
				this.removePending = null;
				// removePending is nulled so removeEntity deletes now instead of queueing again,
				// and finally restores it. If a removal throws, Clear is skipped, and the whole
				// list, including ids already removed, stays pending for the next Flush or
				// Dispose.
				try
				{
					foreach(Guid moduleId in pendingIds)
					{
						// 保留したモジュールを削除
						Guid[] dependonIds = removeEntity(moduleId);

						// 依存しているモジュールの削除をマーキング
						extendRemoval(dependonIds);
					}
				
					// クリア
					pendingIds.Clear();
				}
				finally
				{
					this.removePending = pendingIds;
				}
			}
		}

		/// <summary>
		/// モジュールを検索します。
		/// </summary>
		/// <param name="moduleId">モジュールIDです。</param>
		/// <returns>モジュールが存在すればその<see cref="ModuleInfo" />、存在しなければnullです。</returns>
		public ModuleInfo Query(Guid moduleId)
		{
			verifyInstance();
			verifyTableInstance();

			ModuleInfo info = null;

			ModuleTable moduleTable = this.moduleTable;

			// モジュールIDから検索
			info = moduleTable.Query(moduleId);

			return info;
		}

		/// <summary>
		/// 関連IDを指定してモジュールを検索します。
		/// </summary>
		/// <param name="relationId">関連IDです。</param>
		/// <returns>
		/// モジュールが存在すればその<see cref="ModuleInfo" />配列、
		/// 存在しなければnullです。
		/// </returns>
		public ModuleInfo[] QueryByRelationId(Guid relationId)
		{
			verifyInstance();
			verifyTableInstance();

			ModuleInfo[] result			= null;

			ModuleTable moduleTable		= this.moduleTable;
			IdTable		relationIdTable	= this.relationIdTable;

			Guid[]		moduleIds = relationIdTable.Query(relationId);

			// Returns null rather than an empty array when the relation id maps to no modules;
			// otherwise one entry per module id in the relation table's order.
			if(moduleIds != null && moduleIds.Length > 0)
			{
				result = new ModuleInfo[moduleIds.Length];

				for(int i = 0; i < result.Length; i++)
				{
					result[i] = moduleTable.Query(moduleIds[i]);
				}
			}

			return result;
		}

		/// <summary>
		/// ユーザー定義データを保存します。
		/// </summary>
		/// <param name="data">ユーザー定義データです。</param>
		/// <exception cref="ObjectDisposedException">
		/// このインスタンスは既に破棄されています。
		/// </exception>
		public void SaveInfo(byte[] data)
		{
			verifyInstance();

			FileOperator.SaveOnRename(informationDataFile, data);
		}

		/// <summary>
		/// ユーザー定義データを読み込みます。
		/// </summary>
		/// <returns>ユーザー定義データです。</returns>
		/// <exception cref="ObjectDisposedException">
		/// このインスタンスは既に破棄されています。
		/// </exception>
		public byte[] LoadInfo()
		{
			verifyInstance();

			string filePath			= informationDataFile;
			byte[] data				= null;

			// Returns null when no user data has been saved yet.
			if(File.Exists(filePath))
			{
				data = FileOperator.Load(filePath);
			}

			return data;
		}

		/// <summary>
		/// 操作ログを生成します。
		/// </summary>
		/// <param name="primaryId">主要IDです。</param>
		private void createOperationLog(Guid primaryId)
		{
			createOperationLog(new Guid[] {primaryId});
		}

		/// <summary>
		/// 操作ログを生成します。
		/// </summary>
		/// <param name="primaryIds">主要ID配列です。</param>
		private void createOperationLog(Guid[] primaryIds)
		{
			createOperationLog(primaryIds, null);
		}

		/// <summary>
		/// 操作ログを生成します。
		/// </summary>
		/// <param name="primaryIds">主要ID配列です。</param>
		/// <param name="secondaryIds">副次ID配列です。</param>
		private void createOperationLog(Guid[] primaryIds, Guid[] secondaryIds)
		{
			OperationLog log	= new OperationLog(primaryIds, secondaryIds);
			saveOperationLog(log);
		}

		/// <summary>
		/// 操作ログを保存します。
		/// </summary>
		/// <param name="log">操作ログです。</param>
		private void saveOperationLog(OperationLog log)
		{
			byte[] image		= log.CreateImage();
			string filePath		= operationLogFile;

			if(filePath != null)
			{
				FileOperator.Save(filePath, image);
			}
		}

		/// <summary>
		/// 操作ログをクリアします。
		/// </summary>
		private void clearOperationLog()
		{
			// The log is emptied by writing a zero-length file rather than deleting it;
			// loadOperationLog treats an empty file like a missing one.
			byte[] image		= new byte[0];
			string filePath		= operationLogFile;

			if(filePath != null)
			{
				FileOperator.Save(filePath, image);
			}
		}
		
		/// <summary>
		/// 操作ログを復元します。
		/// </summary>
		/// <returns>操作ログです。</returns>
		private OperationLog loadOperationLog()
		{
			OperationLog log	= null;
			string filePath		= operationLogFile;

			if(File.Exists(filePath))
			{
				byte[] image	= FileOperator.Load(filePath);

				if(image != null && image.Length > 0)
				{
					try
					{
						log = OperationLog.CreateInstance(image);
					}
					catch
					{
						// 復元できない操作ログは無視して通常起動する。
					}
				}
			}

			return log;
		}

		/// <summary>
		/// プロファイルの整合性を回復します。
		/// </summary>
		private void validateProfile()
		{
			OperationLog log = loadOperationLog();

			if(log != null)
			{
				ArrayList		removePending			= this.removePending;
				// Pending mode is switched off during replay so replayed removals happen at once
				// instead of being queued, and it is restored afterwards.
				this.removePending = null;

				try
				{
					// ペアレントモジュールの削除処理
					foreach(Guid id in log.PrimaryIds)
					{
						// Primary ids go through the full removal with its flag checks, dependency
						// checks and cascade; removeEntity itself logs only secondary ids.
						remove(id);
					}

					// モジュールの削除処理
					// (依存関係や削除保留により削除されていないモジュールの削除処理)
					foreach(Guid id in log.SecondaryIds)
					{
						// Secondary ids are deleted directly, without checking whether anything
						// still depends on them.
						removeEntity(id);
					}
				}
				finally
				{
					this.removePending = removePending;
				}
			}
		}

		#endregion
		

		#region 内包クラス定義

		/// <summary>
		/// 操作ログを表すクラスです。
		/// </summary>
		[Serializable]
		private class OperationLog
		{
			#region フィールド定義

			public readonly Guid[]		PrimaryIds;
			public readonly Guid[]		SecondaryIds;

			#endregion

			#region コンストラクタ/デストラクタ

			/// <summary>
			/// 操作ログを主要IDリストを指定して初期化します。
			/// </summary>
			/// <param name="primaryIds">主要ID配列です。</param>
			/// <param name="secondaryIds">副次ID配列です。</param>
			public OperationLog(Guid[] primaryIds, Guid[] secondaryIds)
			{
				// Null arrays become empty ones, so writeIds and the replay loops never see null.
				PrimaryIds		= (primaryIds != null)		? primaryIds	 : new Guid[0];
				SecondaryIds	= (secondaryIds != null)	? secondaryIds	 : new Guid[0];
			}

			#endregion

			#region メソッド

			/// <summary>
			/// 自分自身のシリアル化イメージを作成します。
			/// </summary>
			/// <returns>シリアル化イメージです。</returns>
			public byte[] CreateImage()
			{
				byte[] image = null;

				using(MemoryStream stream = new MemoryStream())
				{
					using(BinaryWriter writer = new BinaryWriter(stream))
					{
						// Layout per list is an Int32 count followed by 16 bytes per Guid, primary
						// first; one primary id and no secondary ids gives 4 + 16 + 4 = 24 bytes.
						writeIds(writer, PrimaryIds);
						writeIds(writer, SecondaryIds);
						writer.Flush();

						image = stream.ToArray();
					}
				}

				return image;
			}

			/// <summary>
			/// シリアル化イメージからインスタンスを作成します。
			/// </summary>
			/// <param name="image">シリアル化イメージです。</param>
			/// <exception cref="ArgumentNullException">シリアル化イメージがnullの場合です。</exception>
			/// <exception cref="InvalidDataException">シリアル化イメージが不正な場合です。</exception>
			/// <returns>インスタンスです。</returns>
			public static OperationLog CreateInstance(byte[] image)
			{
				OperationLog log = null;

				if(image != null && image.Length > 0)
				{
					using(MemoryStream stream = new MemoryStream(image))
					{
						using(BinaryReader reader = new BinaryReader(stream))
						{
							Guid[] primaryIds	= readIds(reader);
							Guid[] secondaryIds	= readIds(reader);

							log = new OperationLog(primaryIds, secondaryIds);
						}
					}
				}
				else
				{
					// An empty image is rejected like null; loadOperationLog checks for both
					// before calling.
					throw new ArgumentNullException();
				}

				return log;
			}

			/// <summary>
			/// ID配列を書き込みます。
			/// </summary>
			/// <param name="writer">書き込み先です。</param>
			/// <param name="ids">ID配列です。</param>
			private static void writeIds(BinaryWriter writer, Guid[] ids)
			{
				writer.Write(ids.Length);
				foreach(Guid id in ids)
				{
					writer.Write(id.ToByteArray());
				}
			}

			/// <summary>
			/// ID配列を読み込みます。
			/// </summary>
			/// <param name="reader">読み込み元です。</param>
			/// <returns>ID配列です。</returns>
			private static Guid[] readIds(BinaryReader reader)
			{
				int count = reader.ReadInt32();
				long remain = reader.BaseStream.Length - reader.BaseStream.Position;

				// The count is checked against the bytes left after it, so a damaged count cannot
				// request a huge array; with 20 bytes left, at most 1 Guid is allowed. A too-short
				// image fails in ReadInt32 with an end-of-stream exception instead.
				if(count < 0 || count > remain / 16)
				{
					throw new InvalidDataException();
				}

				Guid[] ids = new Guid[count];
				for(int i = 0; i < count; i++)
				{
					ids[i] = new Guid(reader.ReadBytes(16));
				}

				return ids;
			}

			#endregion
		}

		/// <summary>
		/// プロファイルのアクセスモードを表します。
		/// </summary>
		public enum Access
		{
			/// <summary>
			/// None opens no tables and Read opens an existing directory with Share.Read. ReadWrite
			/// may create the directory, opens the tables with Share.Nothing and replays the
			/// operation log.
			/// </summary>
			None		= 0,
			Read		= 1,
			ReadWrite	= 2,
		}

		#endregion
	}
}
