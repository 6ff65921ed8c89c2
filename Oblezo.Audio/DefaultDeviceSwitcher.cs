using System.Runtime.InteropServices;

namespace Oblezo.Audio;

/// <summary>
/// Points Windows' default recording endpoint at another device via the undocumented
/// IPolicyConfig interface (the same one the Windows Sound control panel uses to flip defaults).
/// All three engine roles are set so nothing keeps recording from the old device.
/// </summary>
public static class DefaultDeviceSwitcher
{
    public static void SetDefaultRecordingDevice(string deviceId)
    {
        // The COM object is created per call and released in finally even when one role fails.
        var policy = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            // Setting a single role would leave the other roles on the previous device.
            policy.SetDefaultEndpoint(deviceId, ERole.Console);
            policy.SetDefaultEndpoint(deviceId, ERole.Multimedia);
            policy.SetDefaultEndpoint(deviceId, ERole.Communications);
        }
        finally
        {
            Marshal.ReleaseComObject(policy);
        }
    }
}
