/*
 * Wraps CollectionBase as a list of Guid values; Add returns the new index, and CopyTo fills an
 * array that the caller must size.
 */
using System;
using System.Collections;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Specifies a collection of identifiers.
	/// </summary>
	public class GuidCollection : CollectionBase
	{
		public int Add(Guid id)
		{
			return List.Add(id);
		}

		public void AddRange(GuidCollection ids)
		{
			InnerList.AddRange(ids);
		}

		public void CopyTo(Guid[] ids)
		{
			InnerList.CopyTo(ids);
		}
	}
}
