namespace UriStorage;

/// <summary>
/// What to do with an explicitly insecure address like plain <c>http</c>.
/// </summary>
public enum InsecureTransportPolicy
{
    /// <summary>
    /// Reject the address outright — the data (and any credentials) would travel unencrypted.
    /// </summary>
    Reject,

    /// <summary>
    /// Honour the address as-is.
    /// </summary>
    Allow,
}
