// Stand-in for the Brevo C# SDK: the client settings.
namespace sib_api_v3_sdk.Client;

public class Configuration
{
    /// <summary>Header name to value; the key sits under "api-key".</summary>
    public Dictionary<string, string> ApiKey { get; set; } = [];
    public string BasePath { get; set; } = "https://api.brevo.com/v3";
}
