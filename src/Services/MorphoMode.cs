namespace QUADETRA.Services;

/// <summary>
/// The Morpho RD Service mode that the config file's IsSSLEnabled holds; Unknown when it can't be read.
/// </summary>
public enum MorphoMode
{
    Unknown,
    Sbi,
    Other
}
