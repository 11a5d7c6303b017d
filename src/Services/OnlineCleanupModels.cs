/*
 * Immutable records for cleanup results; the journal, ownership and owned-directory records each
 * carry a job id and nonce.
 */
using System;

namespace FreeVideoConverter.Services;

/// <summary>
/// Error defaults to null, so a result can be built from only the flag and path.
/// </summary>
public sealed record OnlineCleanupResult(bool Succeeded, string? Path, string? Error = null);
internal sealed record OnlineCleanupJournalEntry(string JobId, string Nonce, DateTimeOffset CreatedUtc);
internal sealed record OnlineCleanupOwnership(string Product, int SchemaVersion, string JobId, string Nonce);
internal sealed record OwnedOnlineCleanupDirectory(string JobId, string Nonce, string Path);
