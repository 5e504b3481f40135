using System;
using System.Collections;
using System.IO;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// The table of the modules of a profile (mod.tbl), keyed by module identifier.
	/// </summary>
	public class ModuleTable : PageOperator
	{
		private Hashtable modules = new Hashtable();

		public ModuleTable(string file, Mode mode, Access access, Share share)
			: base(file, mode, access, share)
		{
		}

		/// <summary>
		/// Adds a module, or replaces the one with the same identifier.
		/// </summary>
		public void Add(ModuleInfo info)
		{
			modules[info.ModuleId] = copy(info);
			Flush();
		}

		public void Update(ModuleInfo info)
		{
			Add(info);
		}

		public void Remove(Guid moduleId)
		{
			modules.Remove(moduleId);
			Flush();
		}

		/// <returns>A copy of the module; otherwise, null.</returns>
		public ModuleInfo Query(Guid moduleId)
		{
			ModuleInfo info = (ModuleInfo)modules[moduleId];
			return info != null ? copy(info) : null;
		}

		private static ModuleInfo copy(ModuleInfo info)
		{
			return new ModuleInfo(info.ModuleId, info.RelationId, info.Properties, info.ModuleType, info.CategoryType, info.FilePath);
		}

		protected override void ReadPage(BinaryReader reader)
		{
			ModuleInfo info = new ModuleInfo(new Guid(reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)),
				(ModuleProperties)reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadString());
			modules[info.ModuleId] = info;
		}

		protected override void WritePages(BinaryWriter writer)
		{
			foreach (ModuleInfo info in modules.Values)
			{
				writer.Write(info.ModuleId.ToByteArray());
				writer.Write(info.RelationId.ToByteArray());
				writer.Write((int)info.Properties);
				writer.Write(info.ModuleType);
				writer.Write(info.CategoryType);
				writer.Write(info.FilePath);
			}
		}
	}
}
