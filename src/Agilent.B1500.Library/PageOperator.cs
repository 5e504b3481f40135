using System;
using System.IO;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Base of a table file: the file stays open while the table lives, is read at the start and rewritten on each change.
	/// </summary>
	public abstract class PageOperator : IDisposable
	{
		public enum Mode { Read, Create }
		public enum Access { Read, ReadWrite }
		public enum Share { Read, Nothing }

		private FileStream stream;

		protected PageOperator(string file, Mode mode, Access access, Share share)
		{
			this.stream = new FileStream(file,
				mode == Mode.Create ? FileMode.Create : FileMode.Open,
				access == Access.ReadWrite ? FileAccess.ReadWrite : FileAccess.Read,
				share == Share.Read ? FileShare.Read : FileShare.None);
			try
			{
				BinaryReader reader = new BinaryReader(this.stream);
				while (this.stream.Position < this.stream.Length)
				{
					this.ReadPage(reader);
				}
			}
			catch
			{
				this.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Reads one record of the file.
		/// </summary>
		protected abstract void ReadPage(BinaryReader reader);

		/// <summary>
		/// Writes all the records of the table.
		/// </summary>
		protected abstract void WritePages(BinaryWriter writer);

		/// <summary>
		/// Rewrites the file with the records of the table; a table opened for reading refuses it.
		/// </summary>
		protected void Flush()
		{
			using (MemoryStream memory = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(memory))
				{
					this.WritePages(writer);
					writer.Flush();
					this.stream.Position = 0;
					this.stream.Write(memory.GetBuffer(), 0, (int)memory.Length);
					this.stream.SetLength(memory.Length);
					this.stream.Flush(true);
				}
			}
		}

		public void Dispose()
		{
			if (this.stream != null)
			{
				this.stream.Dispose();
				this.stream = null;
			}
		}
	}
}
