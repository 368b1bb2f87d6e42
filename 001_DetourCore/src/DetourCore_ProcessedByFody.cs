/*
 * Internal string constants naming tool versions; CS0436 conflicting-type warnings are silenced.
 */
#pragma warning disable CS0436

internal class DetourCore_ProcessedByFody {
	internal const string FodyVersion = "6.6.4.0";
	internal const string CalvanexWeaver = "0.0.0.0";
	internal const string MethodBoundaryAspect = "2.0.148.0";
}
