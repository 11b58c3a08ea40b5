using System;
using System.IO;
using System.IO.Compression;

namespace JALMEFEN.Archiver
{
	/// <summary>
	/// A zip archive opened for update, whose entries are read and written as streams. Calls are
	/// serialized on the archive; dispose the wrapper to write the archive out.
	/// </summary>
	public class ZipArchiveWrapper : IDisposable
	{
		private readonly object syncRoot = new object();
		private readonly ZipArchive archive;
		private readonly Stream archiveStream;
		private readonly bool ownStream;

		/// <summary>
		/// The stream must be readable, writable and seekable; an empty stream becomes a new archive.
		/// </summary>
		public ZipArchiveWrapper(Stream stream, bool ownStream = false)
		{
			this.archiveStream = stream;
			this.ownStream = ownStream;
			this.archive = new ZipArchive(stream, ZipArchiveMode.Update, true);
		}

		public bool FileExists(string entryName)
		{
			lock (syncRoot)
			{
				return archive.GetEntry(normalize(entryName)) != null;
			}
		}

		/// <summary>
		/// Gives the contents of the entry (empty for a new entry) as a stream positioned at its
		/// start. The first write cuts the contents at the current position, so writing from the
		/// start replaces them; written contents go into the archive when the stream is disposed.
		/// A stream that is only read needs no disposing.
		/// </summary>
		public Stream GetStream(string entryName)
		{
			string name = normalize(entryName);
			byte[] contents = Array.Empty<byte>();
			lock (syncRoot)
			{
				var entry = archive.GetEntry(name);
				if (entry != null)
				{
					using (var entryStream = entry.Open())
					using (var copy = new MemoryStream())
					{
						entryStream.CopyTo(copy);
						contents = copy.ToArray();
					}
				}
			}
			return new EntryBuffer(this, name, contents);
		}

		private void commit(string name, byte[] contents)
		{
			lock (syncRoot)
			{
				archive.GetEntry(name)?.Delete();
				using (var entryStream = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
				{
					entryStream.Write(contents, 0, contents.Length);
				}
			}
		}

		private static string normalize(string entryName)
		{
			return entryName.Replace('\\', '/');
		}

		public void Dispose()
		{
			lock (syncRoot)
			{
				archive.Dispose();
				if (ownStream)
					archiveStream.Dispose();
			}
		}

		/// <summary>
		/// Contents of one entry in memory, written back to the archive on dispose once changed.
		/// </summary>
		private sealed class EntryBuffer : MemoryStream
		{
			private readonly ZipArchiveWrapper owner;
			private readonly string name;
			private bool changed;
			private bool committed;

			public EntryBuffer(ZipArchiveWrapper owner, string name, byte[] contents)
			{
				this.owner = owner;
				this.name = name;
				base.Write(contents, 0, contents.Length);
				Position = 0;
			}

			private void beforeWrite()
			{
				if (!changed && Position < Length)
					base.SetLength(Position);
				changed = true;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				beforeWrite();
				base.Write(buffer, offset, count);
			}

			public override void Write(ReadOnlySpan<byte> buffer)
			{
				beforeWrite();
				base.Write(buffer);
			}

			public override void WriteByte(byte value)
			{
				beforeWrite();
				base.WriteByte(value);
			}

			public override void SetLength(long value)
			{
				changed = true;
				base.SetLength(value);
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing && changed && !committed)
				{
					committed = true;
					owner.commit(name, ToArray());
				}
				base.Dispose(disposing);
			}
		}
	}
}
