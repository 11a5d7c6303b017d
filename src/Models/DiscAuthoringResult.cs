/*
 * Immutable records and an exception for disc authoring: the authoring result, source segments
 * built from file byte extents, and chapters.
 */
using System;
using System.IO;
namespace FreeVideoConverter.Models;
public sealed record DiscAuthoringResult(string? DvdFolder, string? IsoPath, long AuthoredBytes, int TitleCount, string DiagnosticLog);
public sealed class DiscSourceException : IOException { public DiscSourceException(DiscSourceErrorCode code,string message,string? sourcePath=null,Exception? innerException=null):base(message,innerException){Code=code;SourcePath=sourcePath;} public DiscSourceErrorCode Code{get;} public string? SourcePath{get;} }
/// <summary>
/// EndOffset is computed with checked arithmetic, so an offset plus length past long.MaxValue
/// throws OverflowException instead of wrapping negative.
/// </summary>
public sealed record DiscSourceFileExtent(string FilePath,long ByteOffset,long ByteLength){public long EndOffset=>checked(ByteOffset+ByteLength);}
public sealed record DiscSourceSegment(int Index,string SourceId,System.Collections.Generic.IReadOnlyList<DiscSourceFileExtent> Extents,TimeSpan InPoint,TimeSpan OutPoint,TimeSpan Duration,uint? FirstSector=null,uint? LastSector=null,bool Seamless=false,int Angle=1);
/// <summary>
/// Duration clamps to zero when End is not after Start, so Start 10s and End 5s gives zero.
/// </summary>
public sealed record DiscSourceChapter(int Number,string Name,TimeSpan Start,TimeSpan End){public TimeSpan Duration=>End>Start?End-Start:TimeSpan.Zero;}
