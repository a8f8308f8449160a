namespace Allevik.Platform.Application;

/// <summary>
/// The licence state that the central licence service reports; Settings is null when the package
/// is not defined there.
/// </summary>
public sealed record WebSoapLicenseState(string LicenseId, DateTime? LicenseExpiresUtc, WebLicenseSettings? Settings);

public sealed record WebLicenseSettings(string Paket, int[] EkModuller, int? MobilKullaniciSayisi);
