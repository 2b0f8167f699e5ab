/*
 * Licensing constants: the service base address, a Base64 public key, the pricing page addresses,
 * and a builder for the subscription link.
 */
namespace Valdemex.Services;

/// <summary>
/// Licensing endpoints and keys.
/// </summary>
public static class LicenseConfig
{
    public const string ApiBase = "https://api.vendor.example";
    public const string PublicKeyBase64 = "gHWbp+e/Dn4TuSDJaZ6FzPCdMN1pTO7RyUnzLFUZlOM=";

    public const string PricingUrl = "https://vendor.example/pricing.html";
    public const string ManageUrl = "https://vendor.example/pricing.html";

    /// <summary>
    /// A null or empty email gives the bare page; otherwise it is percent-escaped, so characters
    /// like '&amp;' or '+' stay inside the query value.
    /// </summary>
    public static string SubscribeUrl(string email) =>
        "https://vendor.example/subscribe.html" + (string.IsNullOrEmpty(email)
            ? ""
            : "?email=" + Uri.EscapeDataString(email));
}
