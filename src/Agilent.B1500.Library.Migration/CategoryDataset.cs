using System.Data;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// The module categories of a profile directory, one generic directory each; serialized inside its file.
	/// </summary>
	public class CategoryDataset : DescriptorDataset<CategoryDataset.DescriptorsDataTable>
	{
		public CategoryDataset()
			: base("CategoryDataset")
		{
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

		public class Descriptor : DescriptorRow
		{
			public Descriptor(DataRowBuilder builder)
				: base(builder)
			{
			}

			public int ModuleType
			{
				get { return (int)this["ModuleType"]; }
				set { this["ModuleType"] = value; }
			}
		}
	}
}
