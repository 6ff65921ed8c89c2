/*
 * Wraps a Windows Core Audio device enumerator to list active playback and recording endpoints as
 * `OutputDeviceInfo` records, look up the default devices, and pick virtual-cable endpoints by
 * their friendly names. The constructor registers the instance for endpoint notifications, so
 * device additions, removals, state changes and default changes raise `DevicesChanged` until
 * `Dispose` unregisters it. Listing and default lookups copy a device's ID and name and then
 * dispose the COM device. `GetDevice` and `TryGetDevice` instead hand the live `MMDevice` to the
 * caller, who must dispose it.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Oblezo.Audio;

public sealed record OutputDeviceInfo(string Id, string FriendlyName, bool IsVirtualCable);

public sealed class DeviceDiscoveryService : IMMNotificationClient, IDisposable
{
    /// <summary>
    /// One enumerator serves every lookup and also holds the notification registration, so it lives
    /// until `Dispose`.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();

    public event EventHandler? DevicesChanged;

    public DeviceDiscoveryService()
    {
        _enumerator.RegisterEndpointNotificationCallback(this);
    }

    public IReadOnlyList<OutputDeviceInfo> GetRenderDevices()
    {
        var list = new List<OutputDeviceInfo>();
        foreach (MMDevice device in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // The `using` releases each device's COM object once its ID and name have been copied
            // into the record.
            using (device) list.Add(new OutputDeviceInfo(device.ID, device.FriendlyName, IsVirtualCableName(device.FriendlyName)));
        }
        return list;
    }

    /// <summary>
    /// Playback default for the multimedia role. A failing lookup, such as when no active playback
    /// endpoint exists, surfaces as a `COMException` and becomes null.
    /// </summary>
    public OutputDeviceInfo? GetDefaultSpeakersDevice()
    {
        try
        {
            using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return new OutputDeviceInfo(device.ID, device.FriendlyName, IsVirtualCableName(device.FriendlyName));
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Enumerates afresh on every call and returns null when no playback device's name matches
    /// `IsVirtualCableName`.
    /// </summary>
    public OutputDeviceInfo? FindVirtualCableDevice()
    {
        var cables = GetRenderDevices().Where(d => d.IsVirtualCable).ToList();
        // Prefer the playback (input) side of a cable pair; fall back to any cable device.
        return cables.FirstOrDefault(d => d.FriendlyName.StartsWith("CABLE Input", StringComparison.OrdinalIgnoreCase))
               ?? cables.FirstOrDefault();
    }

    public IReadOnlyList<OutputDeviceInfo> GetCaptureDevices()
    {
        var list = new List<OutputDeviceInfo>();
        foreach (MMDevice device in _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            // Capture entries are always flagged false. `FindMatchingCaptureCableDevice` re-tests
            // the names itself instead of relying on this flag.
            using (device) list.Add(new OutputDeviceInfo(device.ID, device.FriendlyName, false));
        }
        return list;
    }

    public OutputDeviceInfo? GetDefaultMicrophoneDevice()
    {
        try
        {
            using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            return new OutputDeviceInfo(device.ID, device.FriendlyName, false);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// The default recording device for the multimedia role, which may differ from the
    /// communications default returned by <see cref="GetDefaultMicrophoneDevice"/>.
    /// </summary>
    public OutputDeviceInfo? GetDefaultRecordingDevice()
    {
        try
        {
            using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            return new OutputDeviceInfo(device.ID, device.FriendlyName, false);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike `TryGetDevice`, this call is unguarded, and the caller owns the returned device.
    /// </summary>
    public MMDevice GetDevice(string deviceId) => _enumerator.GetDevice(deviceId);

    /// <summary>
    /// Null if <paramref name="deviceId"/> no longer exists (e.g. the cable was uninstalled) or is
    /// not active (an unplugged headset, a disabled device), which could not be opened.
    /// </summary>
    public MMDevice? TryGetDevice(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;
        try
        {
            var device = _enumerator.GetDevice(deviceId);
            // The caller takes ownership of an active device. An inactive one is disposed here so
            // that its COM reference is not kept alive.
            if (device.State == DeviceState.Active) return device;
            device.Dispose();
            return null;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// A case-insensitive substring test for either of two name fragments. It sets the flag on
    /// playback entries and filters capture cables.
    /// </summary>
    public static bool IsVirtualCableName(string friendlyName) =>
        friendlyName.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase) ||
        friendlyName.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolve the recording side of a virtual cable that pairs with the given render cable device.
    /// </summary>
    public OutputDeviceInfo? FindMatchingCaptureCableDevice(string renderCableFriendlyName)
    {
        var cables = GetCaptureDevices().Where(d => IsVirtualCableName(d.FriendlyName)).ToList();
        // With zero or one capture cable, this returns null or that single device without
        // comparing names.
        if (cables.Count <= 1) return cables.FirstOrDefault();

        // Derives the expected recording name from the playback name. For example, "CABLE Input
        // (Virtual Cable)" becomes "CABLE Output (Virtual Cable)", and "Line In 2" becomes "Line
        // Out 2". The search then falls back to an exact match, then a "CABLE Output" prefix, then
        // the first cable found.
        var expected = renderCableFriendlyName
            .Replace("Input", "Output", StringComparison.OrdinalIgnoreCase)
            .Replace(" In ", " Out ", StringComparison.OrdinalIgnoreCase);
        return cables.FirstOrDefault(d => string.Equals(d.FriendlyName, expected, StringComparison.OrdinalIgnoreCase))
            ?? cables.FirstOrDefault(d => d.FriendlyName.StartsWith("CABLE Output", StringComparison.OrdinalIgnoreCase))
            ?? cables.FirstOrDefault();
    }

    public void Dispose()
    {
        _enumerator.UnregisterEndpointNotificationCallback(this);
        _enumerator.Dispose();
    }

    /// <summary>
    /// Each of these four notifications raises `DevicesChanged` with empty arguments, so
    /// subscribers must query the device lists again. Property changes are ignored.
    /// </summary>
    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
}
