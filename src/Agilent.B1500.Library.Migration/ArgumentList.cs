using System;
using System.Collections.Specialized;

namespace Agilent.B1500.Library.Migration
{
	/// <summary>
	/// Encapsulates the basic implementation of a list of formatted arguments.
	/// </summary>
	/// <remarks>
	/// Defines the basic functionality for handling a list of formatted
	/// arguments.  Provides methods to get string values from
	/// arguments as well as to determine the existence of key word arguments
	/// (argKey).  Arguments are formatted in the following way:
	/// <list type="Bullet">
	/// <item>
	/// <b>ArgString = "[-|/]ArgKey[:ArgValue]"</b> (e.g.
	/// /SettingsFile:\tmp\setup)
	/// </item>
	/// </list>
	/// </remarks>
	public class ArgumentList
	{
		#region private data members and constructors --------------------------

		private StringCollection argList;

		/// <summary>
		/// Initializes a new instance of the ArgumentList class.
		/// </summary>
		public ArgumentList() : this(null)
		{ }

		/// <summary>
		/// Initializes a new instance of the ArgumentList class with the
		/// specified list of arguments.
		/// </summary>
		/// <param name="args">
		/// An array of formatted strings, one per argument.
		/// </param>
		/// <remarks>
		/// Arguments are formatted in the following way:
		/// <list type="Bullet">
		/// <item>
		/// <b>ArgString = "/ArgKey[:ArgValue]"</b> (e.g.
		/// /SettingsFile:\tmp\setup)
		/// </item>
		/// </list>
		/// </remarks>
		public ArgumentList(string []args)
		{
			// The collection must exist before AddArgs runs, because AddArgs adds into it. A null
			// args array leaves it empty.
			argList = new StringCollection();
			AddArgs(args);
		}

		#endregion

		#region public methods -------------------------------------------------

		/// <summary>
		/// Adds arguments to the argument list.
		/// </summary>
		/// <param name="args">
		/// An array of formatted strings, one per argument.
		/// </param>
		/// <remarks>
		/// Arguments are formatted in the following way:
		/// <list type="Bullet">
		/// <item>
		/// <b>ArgString = "/ArgKey[:ArgValue]"</b> (e.g.
		/// /SettingsFile:\tmp\setup)
		/// </item>
		/// </list>
		/// </remarks>
		public void AddArgs(string []args)
		{
			StringCollection myList = argList;
			// A null or empty array adds nothing, and null or empty strings inside it are skipped.
			if(args != null && args.Length > 0)
			{
				foreach(string s in args)
				{
					if(s != null && s.Length > 0)
					{
						// Only exact, case-sensitive duplicate strings are skipped. Entries that
						// share a key but differ in value or case are all added, in input order.
						if(!myList.Contains(s))
						{
							myList.Add(s);
						}						
					}
				}
			}
		}

		/// <summary>
		/// Indicates whether or not the specified argument key exists in the
		/// argument list.
		/// </summary>
		/// <param name="argKey">
		/// The case insensitive argument key to search for in the curent
		/// argument list.
		/// </param>
		/// <returns>
		/// Boolean where true = the argument key exists and false = the
		/// argumnet key does not exist.
		/// </returns>
		public bool Contains(string argKey)
		{
			return Contains(argKey, false);
		}

		/// <summary>
		/// Indicates whether or not the specified argument key exists in the
		/// argument list.
		/// </summary>
		/// <param name="argKey">
		/// The argument key to search for in the curent
		/// argument list.
		/// </param>
		/// <param name="caseSensitive">
		/// Indicates whether argKey is case sensitive or not.
		/// </param>
		/// <returns>
		/// Boolean where true = the argument key exists and false = the
		/// argumnet key does not exist.
		/// </returns>
		public bool Contains(string argKey, bool caseSensitive)
		{
			return ((indexOf(argKey, caseSensitive) == -1) ? false : true);
		}

		/// <summary>
		/// Returns the value of the passed argument key.
		/// </summary>
		/// <param name="argKey">
		/// The case insensitive argument key to search for in the curent
		/// argument list.
		/// </param>
		/// <remarks>
		/// Returns string.Empty if argKey does not exist.
		/// </remarks>
		public string GetArgValue(string argKey)
		{
			return GetArgValue(argKey, false);
		}


		/// <summary>
		/// Returns the value of the passed argument key.
		/// </summary>
		/// <param name="argKey">
		/// The argument key to search for in the curent
		/// argument list.
		/// </param>
		/// <param name="caseSensitive">
		/// Indicates whether argKey is case sensitive or not.
		/// </param>
		/// <remarks>
		/// Returns string.Empty if argKey does not exist.
		/// </remarks>
		public string GetArgValue(string argKey, bool caseSensitive)
		{
			StringCollection myList = argList;
			int index = indexOf(argKey, caseSensitive);
			// An absent key and a key with no ':' both return string.Empty, so only Contains tells
			// them apart.
			string argVal = string.Empty;

			if(index != -1)
			{
				string s = myList[index];
				int i = s.IndexOf(':');
				if(i != -1)
				{
					// Everything after the first ':' is the value, so "/File:C:\tmp" yields
					// "C:\tmp".
					argVal = s.Substring(i + 1);
				}
			}

			return argVal;
		}

		/// <summary>
		/// Returns the index of a given argument key.  If argKey does
		/// not exist, -1 is returned.
		/// </summary>
		/// <param name="argKey">
		/// The argument key to search for in the curent
		/// argument list.
		/// </param>
		/// <param name="caseSensitive">
		/// Indicates whether argKey is case sensitive or not.
		/// </param>
		/// <returns>
		/// The index of the given argument key.  If argKey does not exist,
		/// -1 is returned.
		/// </returns>
		private int indexOf(string argKey, bool caseSensitive)
		{
			StringCollection myList = argList;
			int theIndex = -1;

			if(argKey != null && argKey.Length>0)
			{
				argKey = (caseSensitive) ? argKey : argKey.ToUpper();
				for(int i=0; i<myList.Count; i++)
				{
					string s = myList[i];
					// Any run of leading '/' and '-' is stripped, so "--Key" and "/-Key" both
					// match "Key". Only stored entries are trimmed, so an argKey passed as "/Key"
					// never matches.
					s = s.TrimStart("/-".ToCharArray());
					// The key is the text before the first ':'. For "/File:C:\tmp" the key is
					// "File". Without case sensitivity, both sides are compared upper-cased.
					string temp = (caseSensitive) ? s.Split(':')[0] : s.Split(':')[0].ToUpper();
					if(temp == argKey)
					{
						theIndex = i;
						// The first match wins. "/A:1" and "/A:2" are both kept, and a lookup of
						// "A" returns index of "/A:1".
						break;
					}
				}
			}

			return theIndex;
		}
	
		/// <summary>
		/// Generates a formatted string representation of the current
		/// argument list.
		/// </summary>
		/// <returns>
		/// A formatted string representation of the current argument list.
		/// </returns>
		public override string ToString()
		{
			StringCollection myList = argList;
			string s = string.Empty;
			// An empty list renders as "(none)". Otherwise entries are joined with ", " in
			// insertion order.
			if(myList.Count > 0)
			{
				s += myList[0];
				for(int i=1; i<myList.Count; i++)
				{
					s += ", " + myList[i];
				}
			}
			else
			{
				s += "(none)";
			}
			return s;
		}

		#endregion
	}
}
