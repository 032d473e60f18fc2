/*
 * Returns the folder of the executing assembly with a trailing directory separator, so a file name
 * can be appended directly.
 */
namespace Classmate_Rdd
{
	internal static class PathHelper
	{
		internal static string ModulePath()
		{
			System.Reflection.Assembly oAssembly;
			string cPath;

			oAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			cPath = System.IO.Path.GetDirectoryName(oAssembly.Location);

			return cPath + System.IO.Path.DirectorySeparatorChar.ToString();
		}
	}
}
