/*
 * Tells whether a file exists at the given path, through File.Exists.
 */
using System.IO;

namespace Libs.Utils
{
	public static class FileUtils
	{
		public static bool FileExists(string path)
		{
			return File.Exists(path);
		}
	}
}
