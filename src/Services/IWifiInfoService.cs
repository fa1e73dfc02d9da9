/*
 * Declares one synchronous call returning the current WifiInfoSnapshot.
 */
namespace PrivoLor.Services;

public interface IWifiInfoService
{
    WifiInfoSnapshot GetCurrentInfo();
}
