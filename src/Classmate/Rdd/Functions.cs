/*
 * Holds static RDD descriptor arrays and an alias generator used when opening tables. A
 * one-element array names a built-in driver. A two-element array names an assembly file and a type
 * inside it, which cDBServer.Open loads by reflection.
 */
using XSharp;

namespace Classmate_Rdd
{
	public static class Functions
	{
		public static __Usual DBFCDX = new __Array(new __Usual[] { "DBFCDX" });
		public static __Usual DBFMDX = new __Array(new __Usual[] { "DBFMDX" });
		public static __Usual DBFNTX = new __Array(new __Usual[] { "DBFNTX" });
		/// <summary>
		/// These entries are loaded from the file named in element 0, resolved against the folder
		/// that PathHelper.ModulePath returns.
		/// </summary>
		public static __Usual ADSADT = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.ADSADT" });
		public static __Usual AXDBFCDX = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXDBFCDX" });
		public static __Usual AXDBFNTX = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXDBFNTX" });
		public static __Usual AXDBFVFP = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXDBFVFP" });
		public static __Usual AXSQLADT = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXSQLADT" });
		public static __Usual AXSQLCDX = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXSQLCDX" });
		public static __Usual AXSQLNTX = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXSQLNTX" });
		public static __Usual AXSQLVFP = new __Array(new __Usual[] { "AdvantageRDD.dll", "Advantage.AXSQLVFP" });

		/// <summary>
		/// Tries numbered aliases in sequence until it finds one that no open area uses. Str(i, 5,
		/// 0) pads the number to width 5 and AllTrim removes the padding, so the first candidate is
		/// "_XYZ1". The loop continues while Select reports an area for the candidate.
		/// </summary>
		public static string GetUniqueAlias()
		{
			int i;
			string cAlias;

			i = 1;
			cAlias = "_XYZ" + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(i, 5, 0));

			while (XSharp.RT.Functions.Select(cAlias) > 0)
			{
				i++;
				cAlias = "_XYZ" + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(i, 5, 0));
			}

			return cAlias;
		}

		/// <summary>
		/// Called once by the module initializer and has no body.
		/// </summary>
		public static void InitProcs()
		{
		}
	}
}
