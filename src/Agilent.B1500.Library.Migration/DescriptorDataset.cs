using System;
using System.Data;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Base of the typed datasets that directories keep: a table "Descriptors" of rows keyed by module identifier.
	/// </summary>
	public class DescriptorDataset<TTable> : DataSet where TTable : DataTable, new()
	{
		public DescriptorDataset(string dataSetName)
		{
			this.DataSetName = dataSetName;
			this.Tables.Add(new TTable());
		}

		public TTable Descriptors
		{
			get { return (TTable)this.Tables["Descriptors"]; }
		}
	}

	/// <summary>
	/// Base of the tables of the typed datasets: its rows are of the row class.
	/// </summary>
	public class DescriptorTable<TRow> : DataTable where TRow : DataRow
	{
		public DescriptorTable(string tableName)
			: base(tableName)
		{
		}

		public TRow NewDescriptor()
		{
			return (TRow)this.NewRow();
		}

		public void AddDescriptor(TRow row)
		{
			this.Rows.Add(row);
		}

		protected override Type GetRowType()
		{
			return typeof(TRow);
		}

		protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
		{
			return (TRow)Activator.CreateInstance(typeof(TRow), builder);
		}
	}

	/// <summary>
	/// Base of the descriptor rows: the module identifier that keys them, and a category type.
	/// </summary>
	public class DescriptorRow : DataRow
	{
		public DescriptorRow(DataRowBuilder builder)
			: base(builder)
		{
		}

		public string ModuleId
		{
			get { return (string)this["ModuleId"]; }
			set { this["ModuleId"] = value; }
		}

		public int CategoryType
		{
			get { return (int)this["CategoryType"]; }
			set { this["CategoryType"] = value; }
		}
	}
}
