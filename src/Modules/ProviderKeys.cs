namespace Notchy.Modules;

/// <summary>Storage keys for per-provider API keys.
/// OpenAI/Anthropic/xAI management keys live here so the billing/usage views
/// can read them.</summary>
public static class ProviderKeys
{
    /// <summary>
    /// These are storage key names. Renaming one loses access to keys already saved under the old
    /// name.
    /// </summary>
    public const string OpenAIAdmin = "openai.adminKey";
    public const string AnthropicAdmin = "anthropic.adminKey";
    public const string XaiApi = "xai.apiKey";
    public const string XaiManagement = "xai.managementKey";
    public const string KiloApi = "kilo.apiKey";
}
