using System.Runtime.CompilerServices;
using System.Reflection;
using XSharp;

internal static class Module {
	[ModuleInitializer]
	public static void RunInitProcs( ) {
		
		Classmate_Rdd.Functions.InitProcs();
	} 
}
