/*
 * Turns every reported error into an XSharp.Error whose message joins the subsystem, operation and
 * description, ignoring the three numeric codes.
 */
namespace Classmate_Function
{
	public static class Functions
	{
		public static void ThrowError(string cSubSystem, uint nGenCode, uint nSubCode, uint nOSCode, string cOperation, string cDescription) => throw new XSharp.Error(cSubSystem + " " + cOperation + ": " + cDescription);
	}
}
