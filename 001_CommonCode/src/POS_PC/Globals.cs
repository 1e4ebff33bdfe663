/*
 * Holds static strings giving this library's release date, version and runtime type.
 */
namespace CommonCode.POS_PC 
{
	public class Globals
	{
		public Globals()
		{
		}				
		public static string DllReleaseDate = "1396/4/24";
		public static string dllVersion = "010500";
		public static string dllType = ".NET";		
	}
}
