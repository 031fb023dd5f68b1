namespace DalroLia.V2.Engineer;
using System;
using DalroLia.V2.Contracts;

/// Circuit-specifieke algoritmecontext uit het centrale strategie-dashboard.
public sealed class EngineerTrackContext
{
    public string TrackIdentifier { get; set; }
    public string DisplayName     { get; set; }
    public string ProfileSource   { get; set; }
    public bool   HasConfiguredProfile { get; set; }
    public string Notes           { get; set; }
}

/// Leest circuitcontext uitsluitend uit het centrale strategie-dashboard.
public sealed class EngineerTrackContextProvider
{
    private readonly IModuleContentTelemetryReader _reader;

    public EngineerTrackContextProvider(IModuleContentTelemetryReader reader)
    {
        _reader = reader;
    }

    /// <summary>
    /// Returns the generic context when there is no reader, the read fails or the content is null.
    /// A profile counts as configured only when its source equals "DalroLia-configuratie", ignoring
    /// case. Otherwise its notes are replaced by the generic text.
    /// </summary>
    public EngineerTrackContext Read()
    {
        if (_reader == null ||
            !_reader.TryReadContentTelemetry(out var content) ||
            content == null)
            return Generic("geen centrale contenttelemetrie");

        var track = content.TrackProfile;
        // A missing track profile yields source "geen", which never matches the configured source.
        var source = track == null ? "geen" : track.Source;
        var configured = string.Equals(source, "DalroLia-configuratie",
                                       StringComparison.OrdinalIgnoreCase);

        return new EngineerTrackContext
        {
            TrackIdentifier = content.TrackIdentifier ?? string.Empty,
            DisplayName = string.IsNullOrWhiteSpace(content.TrackDisplayName)
                        ? "Onbekend circuit"
                        : content.TrackDisplayName,
            ProfileSource = source ?? "geen",
            HasConfiguredProfile = configured,
            Notes = configured && track != null
                  ? (track.Notes ?? string.Empty)
                  : "Generieke live strategie; geen circuitspecifiek advies."
        };
    }

    /// <summary>
    /// The reason is placed after the shared generic prefix and ends with a full stop.
    /// </summary>
    private static EngineerTrackContext Generic(string reason) => new EngineerTrackContext
    {
        TrackIdentifier = string.Empty,
        DisplayName = "Onbekend circuit",
        ProfileSource = "geen",
        HasConfiguredProfile = false,
        Notes = "Generieke live strategie; " + reason + "."
    };
}
