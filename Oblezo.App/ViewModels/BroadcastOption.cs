using Oblezo.Audio;

namespace Oblezo.App.ViewModels;

/// <summary>
/// An entry in the broadcast console's "Diffusion" list.
/// </summary>
public sealed record BroadcastOption(string Label, OutputDeviceInfo? Device, bool IsDisabled);
