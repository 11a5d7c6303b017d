using FreeVideoConverter.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace FreeVideoConverter.Services;

public sealed record OnlineDownloadProgress(
    double Percent,
    string Speed,
    string Eta,
    string Message);

/// <summary>Completed output paths and an optional warning.</summary>
public sealed record OnlineDownloadResult(
    IReadOnlyList<string> Files,
    string? Warning);
