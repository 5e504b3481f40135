/*
 * Keeps, for each key Guid, a list of distinct Guids in memory, loaded record by record when the
 * file opens and rewritten in full by Flush after each public change. Each record is a 16-byte
 * key, an Int32 count and that many 16-byte identifiers.
 */
using System;
using System.Collections;
using System.IO;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// A table of identifiers under a key identifier, such as the modules of a relation identifier (rel.tbl).
	/// </summary>
	public class IdTable : PageOperator
	{
		private Hashtable keys = new Hashtable();	// key -> ArrayList of identifiers

		public IdTable(string file, Mode mode, Access access, Share share)
			: base(file, mode, access, share)
		{
		}

		public void Add(Guid key, Guid id)
		{
			Insert(key, id);
			Flush();
		}

		public void Remove(Guid key, Guid id)
		{
			ArrayList ids = (ArrayList)keys[key];
			if (ids != null)
			{
				ids.Remove(id);
				// A key left with no identifiers is dropped, so no record with a zero count is
				// written.
				if (ids.Count == 0)
				{
					keys.Remove(key);
				}
			}
			Flush();
		}

		/// <returns>The identifiers under the key; empty if there is none.</returns>
		public Guid[] Query(Guid key)
		{
			ArrayList ids = (ArrayList)keys[key];
			return ids != null ? (Guid[])ids.ToArray(typeof(Guid)) : new Guid[0];
		}

		protected void Insert(Guid key, Guid id)
		{
			ArrayList ids = (ArrayList)keys[key];
			if (ids == null)
			{
				ids = new ArrayList();
				keys[key] = ids;
			}
			// Identifiers stay distinct under a key, which also collapses any duplicates read from
			// the file.
			if (!ids.Contains(id))
			{
				ids.Add(id);
			}
		}

		protected void RemoveKey(Guid key)
		{
			keys.Remove(key);
		}

		protected bool ContainsId(Guid id)
		{
			// This scans every key's list, so its cost grows with the size of the whole table.
			foreach (ArrayList ids in keys.Values)
			{
				if (ids.Contains(id))
				{
					return true;
				}
			}
			return false;
		}

		protected override void ReadPage(BinaryReader reader)
		{
			Guid key = new Guid(reader.ReadBytes(16));
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				Insert(key, new Guid(reader.ReadBytes(16)));
			}
		}

		protected override void WritePages(BinaryWriter writer)
		{
			foreach (DictionaryEntry entry in keys)
			{
				ArrayList ids = (ArrayList)entry.Value;
				writer.Write(((Guid)entry.Key).ToByteArray());
				writer.Write(ids.Count);
				foreach (Guid id in ids)
				{
					writer.Write(id.ToByteArray());
				}
			}
		}
	}
}
