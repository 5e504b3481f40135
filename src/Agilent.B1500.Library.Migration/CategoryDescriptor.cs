/*
 * Carries one module category between code and a CategoryDataset row: the row constructor parses
 * the stored identifier string into a Guid and copies both types, and WriteTo stores all three
 * values back into a row.
 */
using System;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Describes the module category of a generic directory of a profile directory.
	/// </summary>
	public class CategoryDescriptor
	{
		private Guid moduleId;
		private int moduleType;
		private int categoryType;

		public CategoryDescriptor(Guid moduleId, int moduleType, int categoryType)
		{
			this.moduleId = moduleId;
			this.moduleType = moduleType;
			this.categoryType = categoryType;
		}

		public CategoryDescriptor(CategoryDataset.Descriptor descriptor)
			: this(new Guid(descriptor.ModuleId), descriptor.ModuleType, descriptor.CategoryType)
		{
		}

		public Guid ModuleId
		{
			get { return moduleId; }
		}

		public void WriteTo(CategoryDataset.Descriptor descriptor)
		{
			// The "D" format writes 32 hex digits in hyphenated groups, which new Guid(string) in
			// the row constructor parses back to the same value.
			descriptor.ModuleId = moduleId.ToString("D");
			descriptor.ModuleType = moduleType;
			descriptor.CategoryType = categoryType;
		}
	}
}
