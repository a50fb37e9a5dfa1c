namespace EarnTime.Windows.App.Models;

/// <summary>A one-time pairing code made by the cloud for this device's wallet.</summary>
public class PairingCodeResult
{
    public string Code { get; set; } = "";
    /// <summary>The code as shown to the user, ddd-ddd.</summary>
    public string FormattedCode { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public int TtlSeconds { get; set; }
}

/// <summary>A device that shares this device's wallet. UserId is what UnlinkDeviceAsync takes.</summary>
public class PairedDeviceInfo
{
    public string UserId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime LastSeenAtUtc { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsOwner { get; set; }
}
