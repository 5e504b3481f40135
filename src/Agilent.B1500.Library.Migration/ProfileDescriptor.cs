/*
 * Carries one profile between code and a ProfileDataset row: the row constructor parses the stored
 * identifier and copies the other four cells, and WriteTo writes all five back into a row.
 */
using System;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Describes a profile of a profileset directory.
	/// </summary>
	public class ProfileDescriptor
	{
		private Guid moduleId;
		private int profileType;
		private int categoryType;
		private int properties;
		private string name;

		public ProfileDescriptor(Guid moduleId, int profileType, int categoryType, int properties, string name)
		{
			this.moduleId = moduleId;
			this.profileType = profileType;
			this.categoryType = categoryType;
			this.properties = properties;
			this.name = name;
		}

		public ProfileDescriptor(ProfileDataset.Descriptor descriptor)
			: this(new Guid(descriptor.ModuleId), descriptor.ProfileType, descriptor.CategoryType, descriptor.Properties, descriptor.Name)
		{
		}

		public Guid ModuleId
		{
			get { return moduleId; }
			// Unlike the other values, the identifier has a setter, so a descriptor read from one
			// row can be written to another row under a different identifier.
			set { moduleId = value; }
		}

		public int ProfileType
		{
			get { return profileType; }
		}

		public int CategoryType
		{
			get { return categoryType; }
		}

		public void WriteTo(ProfileDataset.Descriptor descriptor)
		{
			descriptor.ModuleId = moduleId.ToString("D");
			descriptor.ProfileType = profileType;
			descriptor.CategoryType = categoryType;
			descriptor.Properties = properties;
			descriptor.Name = name;
		}
	}
}
