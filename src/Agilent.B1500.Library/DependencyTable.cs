using System;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// The table of the modules that each module of a profile depends on (dep.tbl).
	/// </summary>
	public class DependencyTable : IdTable
	{
		public DependencyTable(string file, Mode mode, Access access, Share share)
			: base(file, mode, access, share)
		{
		}

		public void Add(Guid moduleId, Guid[] dependonIds)
		{
			foreach (Guid dependonId in dependonIds)
			{
				Insert(moduleId, dependonId);
			}
			Flush();
		}

		public void Remove(Guid moduleId)
		{
			RemoveKey(moduleId);
			Flush();
		}

		/// <returns>The identifiers of the modules that the module depends on.</returns>
		public Guid[] QueryDependonIds(Guid moduleId)
		{
			return Query(moduleId);
		}

		/// <returns>true if a module depends on the module; otherwise, false.</returns>
		public bool IsDepended(Guid moduleId)
		{
			return ContainsId(moduleId);
		}
	}
}
