using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Text;

namespace Advisories;

/// <summary>
/// GLCRPAK1 container: the index is read once, entries are read on demand, either
/// from an in-memory byte array or with positioned reads from a file on disk.</summary>
public sealed class PakArchive {

	// In-memory pak: reads are slices copied out of the array.
	private readonly byte[]? _data;
	/// <summary>
	/// Offsets and lengths are stored as 32-bit ints, so every entry must lie within the first 2 GB
	/// of the archive.
	/// </summary>
	private readonly Dictionary<string, (int Off, int Len)> _index = new(StringComparer.Ordinal);

	/// <summary>Index keys.</summary>
	public IEnumerable<string> Keys => _index.Keys;

	// On-disk pak: only the index is read up front; each entry read opens its own
	// handle and closes it again, so no handle is held for the archive's lifetime.
	private readonly string _path = null!;

	public PakArchive(byte[] data) {
		_data = data;
		using var ms = new MemoryStream(data, writable: false);
		ReadIndex(ms, data.Length);
	}

	private PakArchive(string path) {
		_path = path;
		// The share flags let other processes keep writing, replacing or deleting the file while
		// the index is read.
		using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 32768);
		ReadIndex(fs, fs.Length);
	}

	/// <summary>Open a pak on disk, reading just its index.</summary>
	public static PakArchive OpenFile(string path) {
		return new PakArchive(path);
	}

	private void ReadIndex(Stream fs, long total) {
		// A header is 12 bytes: the 8-byte magic followed by a 4-byte entry count. Anything
		// shorter is rejected before reading.
		if (total < 12) throw new InvalidDataException(StringTable.aGY());
		Span<byte> hdr = stackalloc byte[12];
		ReadExact(fs, hdr);
		if (!hdr[..8].SequenceEqual("GLCRPAK1"u8)) throw new InvalidDataException(StringTable.aGY());
		int count = BitConverter.ToInt32(hdr.Slice(8, 4));
		if (count < 0) throw new InvalidDataException(StringTable.aGy());
		Span<byte> nlb = stackalloc byte[2], table = stackalloc byte[8];
		byte[] nameBuf = Array.Empty<byte>();
		for (int i = 0; i < count; i++) {
			// Each bound is checked against the total length before reading, so a truncated index
			// fails with InvalidDataException rather than a partial read.
			if (fs.Position + 2 > total) throw new InvalidDataException(StringTable.aGy());
			ReadExact(fs, nlb);
			int nlen = BitConverter.ToUInt16(nlb);
			if (fs.Position + nlen + 8 > total) throw new InvalidDataException(StringTable.aGy());
			// The name buffer is reused across entries and only grows, to at least 64 bytes, to
			// avoid one allocation per name.
			if (nameBuf.Length < nlen) nameBuf = new byte[Math.Max(nlen, 64)];
			ReadExact(fs, nameBuf.AsSpan(0, nlen));
			ReadExact(fs, table);
			string key = Encoding.UTF8.GetString(nameBuf, 0, nlen);
			int off = BitConverter.ToInt32(table[..4]);
			int len = BitConverter.ToInt32(table.Slice(4, 4));
			// The sum is widened to long so that a large offset plus length cannot wrap to a
			// negative value and pass the check.
			if (off < 0 || len < 0 || (long)off + len > total)
				throw new InvalidDataException(StringTable.aGZ() + key + StringTable.aGz());
			// If a key appears twice, the later index entry replaces the earlier one.
			_index[key] = (off, len);
		}
	}

	private static void ReadExact(Stream s, Span<byte> span) {
		try { s.ReadExactly(span); }
		catch (EndOfStreamException) { throw new InvalidDataException(StringTable.aGy()); }
	}

	/// <summary>Whether the index holds the given key.</summary>
	public bool HasEntry(string key) => _index.ContainsKey(key);

	/// <summary>Read one entry's bytes. On-disk paks are read with positioned reads
	/// through a handle opened for this call only.</summary>
	public byte[] GetEntry(string key) {
		if (!_index.TryGetValue(key, out var e)) throw new KeyNotFoundException(key);
		// The slice is copied, so callers can modify the result without touching the archive
		// bytes.
		if (_data != null) return _data.AsSpan(e.Off, e.Len).ToArray();
		byte[] buf = new byte[e.Len];
		using var handle = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete) { Position = e.Off };
		int read = 0;
		while (read < buf.Length) {
			// A positioned read may return fewer bytes than asked, so the loop continues from the
			// new position. A zero return means the file is shorter than the index claims.
			int n = handle.Read(buf, read, buf.Length - read);
			if (n == 0) throw new InvalidDataException(StringTable.aGy());
			read += n;
		}
		return buf;
	}

	/// <summary>Build a pak from named clips: header, index sorted by name (ordinal),
	/// then the clip bytes in index order.</summary>
	public static byte[] CreateArchive(IEnumerable<(string Name, byte[] Data)> clips) {
		List<(byte[] Name, byte[] Data)> entries = clips
			.OrderBy(c => c.Name, StringComparer.Ordinal)
			.Select(c => (Name: Encoding.UTF8.GetBytes(c.Name), c.Data))
			.ToList();
		// The index size is known before writing, so data offsets can be written inline. For names
		// "a" and "bc" it is 12 + (2+1+8) + (2+2+8) = 33, so the first clip starts at byte 33.
		int headerSize = 12 + entries.Sum(e => 2 + e.Name.Length + 8);
		using var ms = new MemoryStream();
		using var writer = new BinaryWriter(ms);
		writer.Write("GLCRPAK1"u8.ToArray());
		writer.Write(entries.Count);
		int offset = headerSize;
		foreach (var (name, data) in entries) {
			writer.Write((ushort)name.Length);
			writer.Write(name);
			writer.Write(offset);
			writer.Write(data.Length);
			offset += data.Length;
		}
		// Clip bytes are written in the same sorted order as the index, which keeps each running
		// offset correct.
		foreach (var (_, data) in entries) {
			writer.Write(data);
		}
		return ms.ToArray();
	}
}
