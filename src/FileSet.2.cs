using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dorvara.Utilities
{
	/// <summary>
	/// This is a thread-safe set keyed by full path with case ignored, so "a.txt" and ".\A.TXT"
	/// count as the same file.
	/// </summary>
	public class FileSet<TValue>
	{
		private struct Storage
		{
			public string FullPath;
			public TValue Value;
		}

		private readonly ConcurrentDictionary<string, Storage> files = new ConcurrentDictionary<string, Storage>();
		public int Count { get { return files.Count; } }

		public bool ContainsFile(string filePath)
		{
			return files.ContainsKey(FilePathToKey(filePath));
		}

		public string GetFullPath(string filePath)
		{
			var key = FilePathToKey(filePath);
			Storage storage;
			return files.TryGetValue(key, out storage) ? storage.FullPath : null;
		}

		public bool TryGetValue(string filePath, out TValue value)
		{
			var key = FilePathToKey(filePath);
			Storage storage;
			if (!files.TryGetValue(key, out storage))
			{
				value = default(TValue);
				return false;
			}
			value = storage.Value;
			return true;
		}

		public bool TryAddFile(string filePath, TValue value)
		{
			var storage = new Storage
			              {
			              	FullPath = Path.GetFullPath(filePath),
							Value = value
			              };

			// This must build the same key as FilePathToKey, or lookups would miss files added
			// here.
			var key = storage.FullPath.ToLowerInvariant();

			// This returns false and keeps the first value if the path is already present.
			return files.TryAdd(key, storage);
		}

		public bool TryRemoveFile(string filePath)
		{
			var key = FilePathToKey(filePath);
			Storage storage;
			return files.TryRemove(key, out storage);
		}

		public bool TryRemoveFile(string filePath, out TValue value)
		{
			var key = FilePathToKey(filePath);
			Storage storage;
			if (!files.TryRemove(key, out storage))
			{
				value = default(TValue);
				return false;
			}
			value = storage.Value;
			return true;
		}

		public IEnumerable<string> GetFullPaths()
		{
			// ToArray takes a snapshot, so later adds or removes do not disturb the enumeration.
			return files.ToArray().Select(pair => pair.Value.FullPath);
		}

		private static string FilePathToKey(string filePath)
		{
			// Relative paths resolve against the current directory at call time, so the same
			// string can map to different keys.
			return Path.GetFullPath(filePath).ToLowerInvariant();
		}
	}
}
