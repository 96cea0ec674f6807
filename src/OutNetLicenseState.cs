/// <summary>
/// Holds a product key with the UTC tick count of its verification.
/// </summary>
public sealed class OutNetLicenseState {
    public string ProductKey { get; set; }
    public long VerifiedUtcTicks { get; set; }
}
