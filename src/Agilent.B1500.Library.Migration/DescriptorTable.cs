using System;
using System.Data;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Base of the tables of the typed datasets that directories keep: its rows are of the row class.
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
}
