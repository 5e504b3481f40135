using System.Data;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// The module categories of a profile directory, one generic directory each; serialized inside its file.
	/// </summary>
	public class CategoryDataset : DataSet
	{
		public CategoryDataset()
		{
			this.DataSetName = "CategoryDataset";
			this.Tables.Add(new DescriptorsDataTable());
		}

		public DescriptorsDataTable Descriptors
		{
			get { return (DescriptorsDataTable)this.Tables["Descriptors"]; }
		}

		public class DescriptorsDataTable : DescriptorTable<Descriptor>
		{
			public DescriptorsDataTable()
				: base("Descriptors")
			{
				this.PrimaryKey = new DataColumn[] { this.Columns.Add("ModuleId", typeof(string)) };
				this.Columns.Add("ModuleType", typeof(int));
				this.Columns.Add("CategoryType", typeof(int));
			}
		}

		public class Descriptor : DataRow
		{
			public Descriptor(DataRowBuilder builder)
				: base(builder)
			{
			}

			public string ModuleId
			{
				get { return (string)this["ModuleId"]; }
				set { this["ModuleId"] = value; }
			}

			public int ModuleType
			{
				get { return (int)this["ModuleType"]; }
				set { this["ModuleType"] = value; }
			}

			public int CategoryType
			{
				get { return (int)this["CategoryType"]; }
				set { this["CategoryType"] = value; }
			}
		}
	}
}
