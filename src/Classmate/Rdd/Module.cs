/*
 * Runs Classmate_Rdd.Functions.InitProcs once, when this assembly's module is initialized.
 */
using System.Runtime.CompilerServices;

internal static class Module {
	[ModuleInitializer]
	public static void RunInitProcs( ) {
		
		Classmate_Rdd.Functions.InitProcs();
	} 
}
