namespace Agilent.B1500.Library.ServiceInterface
{
	/// <summary>
	/// Specifies the category of a profile.
	/// </summary>
	public abstract class ProfileCategory
	{
		/// <summary>
		/// Gets the profile type.
		/// </summary>
		public abstract int ProfileType { get; }

		/// <summary>
		/// Gets the category type.
		/// </summary>
		public int CategoryType
		{
			get { return Category.HashAsciiString(this.GetType().FullName); }
		}
	}

	/// <summary>
	/// Specifies the profile of the system itself, such as its directories.
	/// </summary>
	public class SystemProfile : ProfileCategory
	{
		public override int ProfileType
		{
			get { return 1; }
		}
	}

	/// <summary>
	/// Specifies the profile of the machine.
	/// </summary>
	public class MachineProfile : ProfileCategory
	{
		public override int ProfileType
		{
			get { return 2; }
		}
	}

	/// <summary>
	/// Specifies the profile that all users share.
	/// </summary>
	public class CommonProfile : ProfileCategory
	{
		public override int ProfileType
		{
			get { return 3; }
		}
	}

	/// <summary>
	/// Specifies the profile of one user.
	/// </summary>
	public class PrivateProfile : ProfileCategory
	{
		public override int ProfileType
		{
			get { return 4; }
		}
	}
}
