/*
 * Defines a typed DataSet holding two tables: a "Descriptors" table of modules, keyed by
 * identifier string, and a "Dependencies" table of identifier pairs that link a module to each
 * module it depends on. Each row property reads and writes its cell by column name, so a column
 * renamed in a table constructor must be renamed in its property too.
 */
using System.Data;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// The modules of a directory and their dependencies; serialized inside the directory's file.
	/// </summary>
	public class ModuleDataset : DescriptorDataset<ModuleDataset.DescriptorsDataTable>
	{
		public ModuleDataset()
			: base("ModuleDataset")
		{
			// This runs after the base constructor has added the descriptor table, and the
			// Dependencies getter finds this table by its name "Dependencies".
			this.Tables.Add(new DependenciesDataTable());
		}

		public DependenciesDataTable Dependencies
		{
			get { return (DependenciesDataTable)this.Tables["Dependencies"]; }
		}

		public class DescriptorsDataTable : DescriptorTable<Descriptor>
		{
			public DescriptorsDataTable()
				: base("Descriptors")
			{
				// Columns.Add returns the new column, so the identifier column is created and made
				// the primary key in one step; adding a second row with the same identifier throws
				// a ConstraintException.
				this.PrimaryKey = new DataColumn[] { this.Columns.Add("ModuleId", typeof(string)) };
				this.Columns.Add("RelationId", typeof(string));
				this.Columns.Add("OriginalId", typeof(string));
				this.Columns.Add("ModuleType", typeof(int));
				this.Columns.Add("CategoryType", typeof(int));
				this.Columns.Add("Properties", typeof(int));
				this.Columns.Add("FilePath", typeof(string));
				this.Columns.Add("FileName", typeof(string));
			}
		}

		public class DependenciesDataTable : DescriptorTable<Dependency>
		{
			public DependenciesDataTable()
				: base("Dependencies")
			{
				// The key is the pair, so a module may depend on many modules and be depended on
				// by many, but each pair can be stored only once.
				this.PrimaryKey = new DataColumn[] {
					this.Columns.Add("DependentModule", typeof(string)),
					this.Columns.Add("DependedModule", typeof(string)) };
			}

			public Dependency NewDependency()
			{
				return this.NewDescriptor();
			}

			public void AddDependency(Dependency row)
			{
				this.AddDescriptor(row);
			}
		}

		public class Descriptor : DescriptorRow
		{
			public Descriptor(DataRowBuilder builder)
				: base(builder)
			{
			}

			public string RelationId
			{
				get { return (string)this["RelationId"]; }
				set { this["RelationId"] = value; }
			}

			public string OriginalId
			{
				get { return (string)this["OriginalId"]; }
				set { this["OriginalId"] = value; }
			}

			public int ModuleType
			{
				get { return (int)this["ModuleType"]; }
				set { this["ModuleType"] = value; }
			}

			public int Properties
			{
				get { return (int)this["Properties"]; }
				set { this["Properties"] = value; }
			}

			public string FilePath
			{
				get { return (string)this["FilePath"]; }
				set { this["FilePath"] = value; }
			}

			public string FileName
			{
				get { return (string)this["FileName"]; }
				set { this["FileName"] = value; }
			}
		}

		public class Dependency : DataRow
		{
			public Dependency(DataRowBuilder builder)
				: base(builder)
			{
			}

			public string DependentModule
			{
				get { return (string)this["DependentModule"]; }
				set { this["DependentModule"] = value; }
			}

			public string DependedModule
			{
				get { return (string)this["DependedModule"]; }
				set { this["DependedModule"] = value; }
			}
		}
	}
}
