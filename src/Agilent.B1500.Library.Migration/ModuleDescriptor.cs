using System;
using System.Reflection;
using System.IO;

using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.Migration 
{
	public class ModuleDescriptor													 
	{
		/// <summary>
		/// Process-wide switch, set from /F before any migration. It changes what FilePath returns
		/// for every descriptor.
		/// </summary>
		public static bool				UseBuiltinFiles = false;

		/// <summary>
		/// Property bits that the library sets on a descriptor beside the module's own properties.
		/// </summary>
		public class PropertyBits
		{
			/// <summary>A module that the library keeps for itself, which is not migrated.</summary>
			public const ModuleProperties InternalModule = (ModuleProperties)0x10000;
		}

		private int						moduleType = 0;
		private int						categoryType = 0; //ModuleCategory
		private string					filePath = string.Empty; //"ScopyA2.dll"
        private string                  fileName = string.Empty; //"Scopy for Option 2 of B2183A.dll"
        private Guid                    moduleId = Guid.Empty; //GUID for module

		//Set for recovery
		//relationId is "ConfigurationID" for group but only used recovery otherwise.
		//Actually, ConfigurationID for group should never change. but it is simpler to copy.
		private Guid					relationId = Guid.Empty; 

		//importing only. if not zero, then it is used new moduleId when adding a module.
		//this happens when importing '.xml' settings file. 
		private Guid					originalId = Guid.Empty;

        private ModuleProperties 		 properties;

		public ModuleDescriptor()
			: this(Guid.Empty, 0, 0, string.Empty, string.Empty,  Guid.Empty, Guid.Empty, default(ModuleProperties))
		{}
		
		//Constructor takes if moduleId != Guid.Empty
		//- just copy the value to the local field
		public ModuleDescriptor
        (
            Guid					moduleId,
            int						moduleType, 
			int						categoryType, 
            string                  filePath, 
            string					fileName, 
			Guid					relationId, 
			Guid					originalId, 
            ModuleProperties        properties
        ) 
		{
            this.moduleId = moduleId; 
			this.moduleType = moduleType;
			this.categoryType = categoryType;
			this.filePath = (filePath != null)? filePath : string.Empty; 
			this.fileName = (fileName != null)? fileName : string.Empty; 
			this.relationId = relationId;
            this.originalId = originalId;
			this.properties = properties; 
		}

		//When creating from Dataset.Descriptor, it may have 
		//any problem with data in suite file. 
		//nothing can be done 
		public ModuleDescriptor(ModuleDataset.Descriptor descriptor) 
		{
			// validateDescriptor resets unreadable fields to empty or zero, so a damaged row still
			// yields a descriptor. Only a null row throws, with ArgumentNullException.
			validateDescriptor(descriptor);
			
			moduleId = new Guid(descriptor.ModuleId); 
			moduleType = descriptor.ModuleType;
			categoryType = descriptor.CategoryType; 
			filePath = descriptor.FilePath;
			fileName = descriptor.FileName;
			relationId = new Guid(descriptor.RelationId);			
			originalId = new Guid(descriptor.OriginalId);
			properties = (ModuleProperties)descriptor.Properties;				
		}

		public Guid ModuleId 
		{
			get {return moduleId;}
			set {moduleId = value;}
		}

		public int ModuleType 
		{
			get {return moduleType;}
			set {moduleType = value;}
		}

		public int CategoryType 
		{
			get {return categoryType;}
			set {categoryType = value;}
		}

		public string FilePath 
		{
			get 
			{
				// Only a path starting with this exact, case-sensitive prefix is mapped. The
				// result is always the Service folder beside this assembly, whatever follows the
				// prefix. WriteTo and Copy use the stored field, so the mapping never reaches the
				// dataset.
				if
				(
					UseBuiltinFiles
					&&
					filePath.StartsWith
					(
						@"C:\Program Files\Agilent\B1500\EasyEXPERT\Service"
					)
				)
				{
					string currentDirectory = Path.GetDirectoryName
					(
						Assembly.GetExecutingAssembly().Location
					);					
					return Path.Combine(currentDirectory, @"Service");
				}
				else
				{
					return filePath;
				}
			}

			set {filePath = (value != null)? value : string.Empty;}
		}

		public string FileName 
		{
			get {return fileName;}
			set {fileName = (value != null)? value : string.Empty;}
		}

		public Guid RelationId 
		{
			get {return relationId;}
			set {relationId = value;}
		}
	
		public Guid OriginalId 
		{
			get {return originalId;}
			set {originalId = value;}
		}

		public ModuleProperties Properties 
		{
            get { return properties; }
            set { properties = value; }
        }

		public ModuleDescriptor Copy()
		{
			// A shallow copy is independent here, because every field is a value type or an
			// immutable string.
			return (ModuleDescriptor)this.MemberwiseClone();
		}
		
		public void WriteTo(ModuleDataset.Descriptor descriptor) 
		{
			validateDescriptor(descriptor);		
			// Ids are written in "D" form, hyphenated and without braces, which the constructor
			// parses back.
			descriptor.ModuleId = moduleId.ToString("D");
			descriptor.ModuleType = moduleType;
			descriptor.CategoryType = categoryType;
			descriptor.FilePath = filePath; 
			descriptor.FileName = fileName; 
			descriptor.RelationId = relationId.ToString("D");
			descriptor.OriginalId = originalId.ToString("D");
			descriptor.Properties = (int)properties;
		}
		
        private void validateDescriptor(ModuleDataset.Descriptor descriptor) 
		{
			if (descriptor != null) 
			{
				try 
				{
					new Guid(descriptor.ModuleId);
				}  
				catch 
				{
					descriptor.ModuleId = Guid.Empty.ToString("D");
				}

				try 
				{
					// Reading a typed column throws when the cell cannot be read as its type, and
					// the field is then reset to zero. The other fields follow the same pattern.
					int value = descriptor.ModuleType;
				}
				catch 
				{
					descriptor.ModuleType = 0;
				}

				try 
				{
					int value = descriptor.CategoryType;
				}
				catch 
				{
					descriptor.CategoryType = 0;
				}

				try 
				{
					if (descriptor.FilePath == null) descriptor.FilePath = string.Empty;
				}
				catch 
				{
					descriptor.FilePath = string.Empty;
				}

				try 
				{
					if (descriptor.FileName == null) descriptor.FileName = string.Empty;
				}
				catch 
				{
					descriptor.FileName = string.Empty;
				}

				try 
				{
					new Guid(descriptor.RelationId);

				}  
				catch 
				{
					descriptor.RelationId = Guid.Empty.ToString("D");
				}

				try 
				{
					new Guid(descriptor.OriginalId);

				}  
				catch 
				{
					descriptor.OriginalId = Guid.Empty.ToString("D");
				}

                try { ModuleProperties value = (ModuleProperties)descriptor.Properties; } catch { descriptor.Properties = 0; }
			} 
			else 
			{
				throw new ArgumentNullException();
			}
		}
	}
}
