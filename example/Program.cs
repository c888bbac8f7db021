using GalviVo.Licensing;

// Runs one licensing job the way the app does: status, activate <email> <key>, refresh or
// deactivate <key>.
using var manager = LicenseManager.CreateDefault();
try
{
    var snapshot = args switch
    {
        ["status"] => manager.ReadLocalState(),
        ["activate", var email, var key] => await manager.ActivatePersonalAsync(email, key),
        ["refresh"] => await manager.RefreshOnlineAsync(),
        ["deactivate", var key] => await manager.DeactivateThisDeviceAsync(key),
        _ => null
    };
    if (snapshot is null)
    {
        Console.Error.WriteLine("usage: status | activate <email> <key> | refresh | deactivate <key>");
        return 2;
    }
    Console.WriteLine(snapshot);
    return 0;
}
catch (LicenseApiException ex)
{
    Console.WriteLine($"{ex.Code} (HTTP {ex.StatusCode})");
    return 1;
}
catch (LicenseTokenException ex)
{
    Console.WriteLine(ex.Code);
    return 1;
}
