/*
 * Immutable records pairing a display label with a timeline position or an export format.
 */
using Oblezo.Audio;

namespace Oblezo.App.ViewModels;

public sealed record TimelineTick(string Label, double X);
public sealed record FormatPillOption(string Label, ExportFormat Format);
