using System;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>A normalized progress event. Percent is always 0-100 when known.</summary>
public sealed record ConversionProgress(MediaItem Item, double Percent, string Speed, TimeSpan? Eta, string Message);
