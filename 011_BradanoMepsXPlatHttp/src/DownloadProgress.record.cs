/*
 * Immutable snapshot of a download's state, source, destination, progress and description.
 */
using System;

namespace Bradano.Meps.XPlat.Http;

/// <summary>
/// Positional record, so two instances are equal when all five values match.
/// </summary>
public record DownloadProgress(
    DownloadState State,
    Uri Source,
    Uri Destination,
    double Progress,
    string Description
);
