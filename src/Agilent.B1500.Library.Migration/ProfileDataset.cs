/*
 * Defines a typed DataSet whose single "Descriptors" table holds one row per profile, keyed by its
 * module identifier string. ProfileDescriptor fills and reads these rows, and each property reads
 * its cell by column name.
 */
using System.Data;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// The profiles of a profileset directory; serialized inside its file.
	/// </summary>
	public class ProfileDataset : DescriptorDataset<ProfileDataset.DescriptorsDataTable>
	{
		public ProfileDataset()
			: base("ProfileDataset")
		{
		}

		public class DescriptorsDataTable : DescriptorTable<Descriptor>
		{
			public DescriptorsDataTable()
				: base("Descriptors")
			{
				// The key column is added and made primary in one step, so two profiles with the
				// same identifier string cannot both be added.
				this.PrimaryKey = new DataColumn[] { this.Columns.Add("ModuleId", typeof(string)) };
				this.Columns.Add("ProfileType", typeof(int));
				this.Columns.Add("CategoryType", typeof(int));
				this.Columns.Add("Properties", typeof(int));
				this.Columns.Add("Name", typeof(string));
			}
		}

		public class Descriptor : DescriptorRow
		{
			public Descriptor(DataRowBuilder builder)
				: base(builder)
			{
			}

			public int ProfileType
			{
				get { return (int)this["ProfileType"]; }
				set { this["ProfileType"] = value; }
			}

			public int Properties
			{
				get { return (int)this["Properties"]; }
				set { this["Properties"] = value; }
			}

			public string Name
			{
				get { return (string)this["Name"]; }
				set { this["Name"] = value; }
			}
		}
	}
}
