namespace ValheimDeepWaters;

// A ConfigDescription tag read by reflection (Jotunn, the Configuration Manager):
// IsAdminOnly marks the settings that the server owns and sends to every client.
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
