using System;

namespace FreeVideoConverter.Models;

/// <summary>
/// Title, der vom DiscSourceReader auf der Disc gefunden wurde, aber von der
/// Auswahl-Logik aus der UI-Liste entfernt wurde. Beispiel-Gründe:
/// "Duplicate of title 12", "Menu duration 42s < 120s threshold".
/// </summary>
public sealed record DiscSourceFilteredTitle(string ControlFile, string Reason, TimeSpan Duration);
