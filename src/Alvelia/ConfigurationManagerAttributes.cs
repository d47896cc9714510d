namespace Alvelia;

/// <summary>
/// Handed to a setting's ConfigDescription as a tag, for a configuration manager to read.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
}
