/// <summary>
/// Constants naming each weaver and its version. Nothing reads them.
/// </summary>
internal class DetourDance_ProcessedByFody
{
    internal const string FodyVersion = "6.6.4.0";
    internal const string MethodBoundaryAspect = "2.0.148.0";
    internal const string CalvanexWeaver = "0.0.0.0";
    internal const string Costura = "5.7.0";
}
