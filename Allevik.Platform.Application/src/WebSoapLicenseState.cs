namespace Allevik.Platform.Application;

/// <summary>
/// The licence state that the central licence service reports; Settings is null when the package
/// is not defined there.
/// </summary>
public sealed record WebSoapLicenseState(string LicenseId, DateTime? LicenseExpiresUtc, WebLicenseSettings? Settings);

/// <summary>
/// The package, its add-on module ids, the mobile users and the web users of a licence.
/// </summary>
public sealed record WebLicenseSettings(string Paket, int[] EkModuller, int? MobilKullaniciSayisi, int KullaniciSayisi);
