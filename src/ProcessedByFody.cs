/// <summary>
/// Holds the Fody and Costura version strings as compile-time constants.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "3.2.2.0";
    internal const string Costura = "3.1.0.0";
}
