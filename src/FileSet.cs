/*
 * Maps file paths to values in a ConcurrentDictionary keyed by the absolute path in lower case, so
 * relative and absolute spellings, or spellings that differ only in letter case, reach the same
 * entry. Every lookup, add and remove normalizes its argument the same way, while each stored
 * entry keeps the absolute path with its casing as first added, for GetFullPath and GetFullPaths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dorvara.Utilities
{
	public class FileSet<TValue>
	{
		public int Count
		{
			get
			{
				return files.Count;
			}
		}

		public bool ContainsFile(string filePath)
		{
			return files.ContainsKey(FilePathToKey(filePath));
		}

		public string GetFullPath(string filePath)
		{
			var key = FilePathToKey(filePath);
			Storage fileInfo;

			return files.TryGetValue(key, out fileInfo) ? fileInfo.FullPath : null;
		}

		public bool TryGetValue(string filePath, out TValue value)
		{
			var key = FilePathToKey(filePath);
			Storage fileInfo;

			if (!files.TryGetValue(key, out fileInfo))
			{
				value = default(TValue);
				return false;
			}

			value = fileInfo.Value;
			return true;
		}

		public bool TryAddFile(string filePath, TValue value)
		{
			// The key is built as in FilePathToKey, but FullPath keeps the original casing; if the
			// path is already present under any casing, TryAdd returns false and the first entry
			// stays.
			var fileInfo = new Storage { FullPath = System.IO.Path.GetFullPath(filePath), Value = value };
			var key = fileInfo.FullPath.ToLowerInvariant();
			return files.TryAdd(key, fileInfo);
		}

		public bool TryRemoveFile(string filePath)
		{
			var key = FilePathToKey(filePath);
			Storage fileInfo;
			return files.TryRemove(key, out fileInfo);
		}

		public bool TryRemoveFile(string filePath, out TValue value)
		{
			var key = FilePathToKey(filePath);
			Storage fileInfo;
			if (!files.TryRemove(key, out fileInfo))
			{
				value = default(TValue);
				return false;
			}

			value = fileInfo.Value;
			return true;
		}

		public IEnumerable<string> GetFullPaths()
		{
			// ToArray takes a snapshot of the pairs, so adds and removes made while the result is
			// enumerated do not affect it.
			return files.ToArray().Select((pair => pair.Value.FullPath));
		}

		private readonly ConcurrentDictionary<string, Storage> files = new ConcurrentDictionary<string, Storage>();

		/// <summary>
		/// Relative paths resolve against the process current directory, e.g. "a\B.txt" under C:\w
		/// gives "c:\w\a\b.txt", so the same string can give another key after that directory
		/// changes.
		/// </summary>
		private static string FilePathToKey(string filePath)
		{
			return System.IO.Path.GetFullPath(filePath).ToLowerInvariant();
		}

		private struct Storage
		{
			public string FullPath;
			public TValue Value;
		}
	}
}
