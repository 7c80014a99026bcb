/*
 * Value record: installed package id, version, adopted flag and install time.
 */
namespace Solronia.Core;

public sealed record InstallMarker(string Id, string Version, bool Adopted, long InstalledAt);
