/*
 * Holds the fixed list of output presets and the two forms in which a conversion's settings
 * travel. ConversionSettings is an immutable snapshot that carries the chosen preset object
 * itself. JobConversionOptions is a mutable copy that carries only that preset's id string. From
 * flattens a snapshot into options, and ToSettings rebuilds a snapshot by looking the id up in
 * PresetCatalog.All, so an options object must name an Id found there. The three enums supply the
 * rate, join and HDR choices, and an unset property of each enum type holds that enum's first
 * member.
 */
namespace FreeVideoConverter.Models;

/// <summary>
/// A static list of presets, each built with 21 positional arguments in one fixed order, so an
/// added entry must match that order exactly. In the earlier block, from mp4-h264 through
/// remux-mkv, every entry passes General as the thirteenth argument and an empty string as the
/// last. Later entries add groups such as Web &amp; creator, Social &amp; target size, Devices,
/// Hardware acceleration, Production and Audio, and they pass space-separated keywords last. The
/// first entry's leading string, mp4-h264, equals the default JobConversionOptions.PresetId.
/// </summary>
public static class PresetCatalog
{
    /// <summary>
    /// Initialized once with the type and read through a get-only property. Keep these patterns
    /// when adding entries. Where the fifth argument is null the ninth is false, and every other
    /// entry passes true. Gif is the only entry with a null sixth argument. Remux-mkv passes copy
    /// for both and is the only entry with true as the tenth. The eighth is 0 whenever the sixth is
    /// flac, a pcm_ codec, alac, copy or null. The five social entries pass TargetSize, true as the
    /// seventeenth, and 95, 95, 24, 9 or 9 as the sixteenth. Only the seven hardware entries pass a
    /// non-null twentieth, equal to their fifth.
    /// </summary>
    public static IReadOnlyList<ConversionPreset> All { get; } =
    [
        new("mp4-h264","MP4 · H.264","Best compatibility · phones, TVs and web",".mp4","libx264","aac",22,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("mp4-hevc","MP4 · H.265 / HEVC","Smaller files · modern devices",".mp4","libx265","aac",25,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("mp4-av1","MP4 · AV1","Newest high-efficiency codec",".mp4","libaom-av1","aac",30,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("mkv-h264","MKV · H.264","Flexible container with subtitle support",".mkv","libx264","aac",22,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("webm-vp9","WebM · VP9","Open web video",".webm","libvpx-vp9","libopus",30,160,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("mov-h264","MOV · H.264","Editing and Apple workflows",".mov","libx264","aac",20,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("avi-mpeg4","AVI · MPEG-4","Legacy players",".avi","mpeg4","libmp3lame",4,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("wmv","WMV · Windows Media","Windows and legacy presentation compatibility",".wmv","wmv2","wmav2",5,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("mpeg2","MPEG-2 video","MPEG program stream for legacy devices",".mpg","mpeg2video","mp2",5,192,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("3gp","3GP · H.264","Compact mobile-video container",".3gp","libx264","aac",27,128,true,false,"Mobile (360p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("flv","FLV · Flash Video","Legacy FLV video file",".flv","flv1","libmp3lame",6,160,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("swf","SWF video","Legacy Flash-compatible video container",".swf","flv1","libmp3lame",6,160,true,false,"SD (480p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("html5-webm","HTML5 · WebM","WebM video ready for an HTML5 video element",".webm","libvpx-vp9","libopus",30,160,true,false,"HD (720p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-sony","Sony device · MP4","H.264/AAC profile for modern Sony playback",".mp4","libx264","aac",22,192,true,false,"Full HD (1080p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-xbox","Xbox · MP4","H.264/AAC profile for Xbox playback",".mp4","libx264","aac",22,192,true,false,"Full HD (1080p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-samsung","Samsung · MP4","H.264/AAC TV and phone compatibility",".mp4","libx264","aac",22,192,true,false,"Full HD (1080p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-android","Android · MP4","Balanced H.264/AAC Android profile",".mp4","libx264","aac",24,160,true,false,"HD (720p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-apple","Apple · MP4","H.264/AAC profile for iPhone, iPad and Apple TV",".mp4","libx264","aac",22,192,true,false,"Full HD (1080p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-nokia","Nokia · MP4","Compact H.264/AAC mobile profile",".mp4","libx264","aac",27,128,true,false,"Mobile (360p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("device-blackberry","BlackBerry · MP4","Compact H.264/AAC mobile profile",".mp4","libx264","aac",27,128,true,false,"Mobile (360p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("youtube-ready","YouTube-ready · MP4","Fast-start H.264/AAC file prepared for upload",".mp4","libx264","aac",20,192,true,false,"Full HD (1080p)","30 fps","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("mp3","MP3 audio","Universal audio extraction",".mp3",null,"libmp3lame",0,192,false,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("aac","AAC audio","Efficient audio for mobile devices",".m4a",null,"aac",0,192,false,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("flac","FLAC audio","Lossless archival audio",".flac",null,"flac",0,0,false,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("wav","WAV audio","Uncompressed PCM audio",".wav",null,"pcm_s16le",0,0,false,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("ogg","Ogg Vorbis audio","Open audio format",".ogg",null,"libvorbis",0,192,false,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("gif","Animated GIF","Short silent animations",".gif","gif",null,0,0,true,false,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,""),
        new("remux-mkv","Remux to MKV","Copy compatible streams without re-encoding",".mkv","copy","copy",0,0,true,true,"Same as source","Same as source","General",EncodingRateMode.Quality,4000,700,false,"Balanced constant quality","Variable size; quality controlled",null,"")
        ,new("general-h264-4k60","MP4 H.264 - 4K 60 fps", "4K creator master with broad AVC compatibility.", ".mp4", "libx264", "aac", 18, 256, true, false, "4K (2160p)", "60 fps", "General", EncodingRateMode.Quality, 4000, 700, false, "High quality CRF-style encoding", "Large variable-size 4K output", null, "uhd 2160p 60fps")
        ,new("general-hevc-4k60","MP4 HEVC - 4K 60 fps", "Efficient 4K output for modern playback devices.", ".mp4", "libx265", "aac", 22, 256, true, false, "4K (2160p)", "60 fps", "General", EncodingRateMode.Quality, 4000, 700, false, "High quality HEVC encoding", "Smaller than comparable H.264", null, "h265 uhd 2160p 60fps")
        ,new("general-hevc-8k-source","MP4 HEVC - preserve 8K source", "Preserves an 8K source at source resolution; never invents detail by upscaling.", ".mp4", "libx265", "aac", 24, 256, true, false, "Same as source", "Same as source", "General", EncodingRateMode.Quality, 4000, 700, false, "8K-capable HEVC constant quality", "Very large; follows source dimensions", null, "8k 4320p uhd preserve source")
        ,new("general-av1-8k-source","MP4 AV1 - preserve 8K source", "Preserves an 8K source using AV1 without artificial upscaling.", ".mp4", "libaom-av1", "aac", 30, 256, true, false, "Same as source", "Same as source", "General", EncodingRateMode.Quality, 4000, 700, false, "8K-capable AV1 constant quality", "Efficient but compute-intensive", null, "8k 4320p av1 preserve source")
        ,new("web-youtube-4k60","YouTube - 4K 60 fps", "High-quality 4K creator upload with fast-start playback.", ".mp4", "libx264", "aac", 18, 256, true, false, "4K (2160p)", "60 fps", "Web & creator", EncodingRateMode.Quality, 4000, 700, false, "High upload quality", "Large 4K upload", null, "youtube uhd creator 2160p")
        ,new("web-youtube-8k-source","YouTube - preserve 8K source", "AV1 upload profile that preserves source resolution up to 8K.", ".mp4", "libaom-av1", "aac", 28, 256, true, false, "Same as source", "Same as source", "Web & creator", EncodingRateMode.Quality, 4000, 700, false, "High-efficiency 8K-capable AV1", "Source-dependent upload size", null, "youtube 8k 4320p creator")
        ,new("web-vimeo-4k","Vimeo - 4K", "High-quality HEVC 4K profile for creator delivery.", ".mp4", "libx265", "aac", 21, 256, true, false, "4K (2160p)", "30 fps", "Web & creator", EncodingRateMode.Quality, 4000, 700, false, "High delivery quality", "Efficient 4K upload", null, "vimeo creator portfolio uhd")
        ,new("web-html5-1080p","HTML5 - WebM 1080p", "VP9 and Opus output for modern browser playback.", ".webm", "libvpx-vp9", "libopus", 29, 160, true, false, "Full HD (1080p)", "30 fps", "Web & creator", EncodingRateMode.Quality, 4000, 700, false, "Balanced VP9 web quality", "Efficient variable-size web video", null, "html5 browser website full hd")
        ,new("social-instagram-reels","Instagram Reels - 95 MiB", "Vertical-ready 1080p delivery with an explicit 95 MiB target.", ".mp4", "libx264", "aac", 22, 128, true, false, "Full HD (1080p)", "30 fps", "Social & target size", EncodingRateMode.TargetSize, 4000, 95, true, "Two-pass size-constrained H.264", "Targets 95 MiB within the converter tolerance", null, "instagram reels vertical social")
        ,new("social-tiktok","TikTok - 95 MiB", "Mobile-first 1080p output with an explicit 95 MiB target.", ".mp4", "libx264", "aac", 22, 128, true, false, "Full HD (1080p)", "30 fps", "Social & target size", EncodingRateMode.TargetSize, 4000, 95, true, "Two-pass size-constrained H.264", "Targets 95 MiB within the converter tolerance", null, "tiktok vertical mobile social")
        ,new("social-discord-25mb","Discord - under 25 MiB", "Compact 720p sharing profile targeting 24 MiB.", ".mp4", "libx264", "aac", 24, 128, true, false, "HD (720p)", "30 fps", "Social & target size", EncodingRateMode.TargetSize, 4000, 24, true, "Two-pass size-constrained H.264", "Targets 24 MiB to retain practical headroom", null, "discord chat share 25mb")
        ,new("social-discord-10mb","Discord - under 10 MiB", "Small 480p sharing profile targeting 9 MiB.", ".mp4", "libx264", "aac", 26, 96, true, false, "SD (480p)", "30 fps", "Social & target size", EncodingRateMode.TargetSize, 4000, 9, true, "Two-pass size-constrained H.264", "Targets 9 MiB to retain practical headroom", null, "discord chat share 10mb")
        ,new("social-email-10mb","Email - under 10 MiB", "Email-friendly 480p profile targeting 9 MiB.", ".mp4", "libx264", "aac", 27, 96, true, false, "SD (480p)", "25 fps", "Social & target size", EncodingRateMode.TargetSize, 4000, 9, true, "Two-pass size-constrained H.264", "Targets 9 MiB to retain attachment headroom", null, "email attachment small share")
        ,new("device-playstation","PlayStation - MP4", "H.264/AAC profile for current PlayStation playback.", ".mp4", "libx264", "aac", 21, 192, true, false, "Full HD (1080p)", "60 fps", "Devices", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "sony ps4 ps5 console")
        ,new("device-smart-tv","Smart TV - MP4", "Conservative H.264/AAC profile for broad television playback.", ".mp4", "libx264", "aac", 22, 192, true, false, "Full HD (1080p)", "30 fps", "Devices", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "television samsung lg roku fire tv")
        ,new("device-android-hevc-4k","Android - HEVC 4K", "Efficient HEVC profile for capable Android devices.", ".mp4", "libx265", "aac", 24, 192, true, false, "4K (2160p)", "30 fps", "Devices", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "android phone tablet h265 uhd")
        ,new("device-apple-hevc-4k","Apple - HEVC 4K", "Efficient HEVC 4K profile for capable Apple devices.", ".mp4", "libx265", "aac", 23, 192, true, false, "4K (2160p)", "30 fps", "Devices", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "iphone ipad apple tv h265 uhd")
        ,new("hardware-h264-nvenc","NVIDIA NVENC - H.264", "Dedicated NVIDIA H.264 encoding; unavailable when a real NVENC session cannot start.", ".mp4", "h264_nvenc", "aac", 22, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "NVENC constant-quality mode", "Fast variable-size hardware output", "h264_nvenc", "nvidia gpu cuda hardware")
        ,new("hardware-hevc-nvenc","NVIDIA NVENC - HEVC", "Dedicated NVIDIA HEVC encoding; unavailable when a real NVENC session cannot start.", ".mp4", "hevc_nvenc", "aac", 24, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "NVENC constant-quality mode", "Efficient hardware output", "hevc_nvenc", "nvidia gpu cuda h265 hardware")
        ,new("hardware-av1-nvenc","NVIDIA NVENC - AV1", "Dedicated NVIDIA AV1 encoding; unavailable when a real NVENC session cannot start.", ".mp4", "av1_nvenc", "aac", 28, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "NVENC AV1 constant-quality mode", "Efficient hardware output", "av1_nvenc", "nvidia gpu av1 hardware")
        ,new("hardware-h264-qsv","Intel Quick Sync - H.264", "Dedicated Intel H.264 encoding; unavailable when a real QSV session cannot start.", ".mp4", "h264_qsv", "aac", 22, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "Quick Sync global quality", "Fast variable-size hardware output", "h264_qsv", "intel qsv gpu hardware")
        ,new("hardware-hevc-qsv","Intel Quick Sync - HEVC", "Dedicated Intel HEVC encoding; unavailable when a real QSV session cannot start.", ".mp4", "hevc_qsv", "aac", 24, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "Quick Sync global quality", "Efficient hardware output", "hevc_qsv", "intel qsv h265 gpu hardware")
        ,new("hardware-h264-amf","AMD AMF - H.264", "Dedicated AMD H.264 encoding; unavailable when a real AMF session cannot start.", ".mp4", "h264_amf", "aac", 22, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "AMF balanced quality", "Fast variable-size hardware output", "h264_amf", "amd radeon gpu hardware")
        ,new("hardware-hevc-amf","AMD AMF - HEVC", "Dedicated AMD HEVC encoding; unavailable when a real AMF session cannot start.", ".mp4", "hevc_amf", "aac", 24, 192, true, false, "Same as source", "Same as source", "Hardware acceleration", EncodingRateMode.Quality, 4000, 700, false, "AMF balanced quality", "Efficient hardware output", "hevc_amf", "amd radeon h265 gpu hardware")
        ,new("production-h264-master","H.264 production master", "High-quality H.264 master for further delivery encoding.", ".mov", "libx264", "aac", 16, 320, true, false, "Same as source", "Same as source", "Production", EncodingRateMode.Quality, 4000, 700, false, "Visually high-quality constant quality", "Large production master", null, "editing master intermediate")
        ,new("production-hevc-master","HEVC production master", "High-quality HEVC master for efficient handoff.", ".mov", "libx265", "aac", 18, 320, true, false, "Same as source", "Same as source", "Production", EncodingRateMode.Quality, 4000, 700, false, "High-quality HEVC", "Large efficient master", null, "editing master intermediate h265")
        ,new("production-prores","ProRes - automatic profile", "Intra-frame ProRes video with uncompressed PCM audio for editing.", ".mov", "prores_ks", "pcm_s16le", 0, 0, true, false, "Same as source", "Same as source", "Production", EncodingRateMode.Quality, 4000, 700, false, "Intra-frame editing codec", "Very large editing file", null, "apple prores editing mezzanine pcm")
        ,new("production-ffv1","FFV1 archival - MKV", "Mathematically lossless FFV1 video with FLAC audio.", ".mkv", "ffv1", "flac", 0, 0, true, false, "Same as source", "Same as source", "Production", EncodingRateMode.Quality, 4000, 700, false, "Lossless archival video", "Very large lossless archive", null, "archive preservation lossless")
        ,new("production-mjpeg","Motion JPEG - MOV", "Intra-frame Motion JPEG video with PCM audio.", ".mov", "mjpeg", "pcm_s16le", 0, 0, true, false, "Same as source", "Same as source", "Production", EncodingRateMode.Quality, 4000, 700, false, "Intra-frame editing codec", "Large editing file", null, "mjpeg editing camera intermediate")
        ,new("audio-opus","Opus audio", "Efficient speech and music output in an Opus container.", ".opus", null, "libopus", 0, 160, false, false, "Same as source", "Same as source", "Audio", EncodingRateMode.Quality, 4000, 700, false, "160 kbps by default", "About 1.2 MiB per minute at 160 kbps", null, "voice podcast open")
        ,new("audio-alac","Apple Lossless - ALAC", "Lossless Apple audio in an M4A container.", ".m4a", null, "alac", 0, 0, false, false, "Same as source", "Same as source", "Audio", EncodingRateMode.Quality, 4000, 700, false, "Lossless audio", "Source-dependent lossless size", null, "apple lossless music archive")
        ,new("audio-ac3","Dolby Digital - AC-3", "AC-3 audio for compatible home-theater workflows.", ".ac3", null, "ac3", 0, 384, false, false, "Same as source", "Same as source", "Audio", EncodingRateMode.Quality, 4000, 700, false, "384 kbps by default", "About 2.8 MiB per minute at 384 kbps", null, "dolby surround home theater")
        ,new("audio-wav24","WAV audio - 24-bit PCM", "Uncompressed 24-bit PCM audio for production.", ".wav", null, "pcm_s24le", 0, 0, false, false, "Same as source", "Same as source", "Audio", EncodingRateMode.Quality, 4000, 700, false, "Uncompressed 24-bit PCM", "Very large fixed-rate audio", null, "wave studio production pcm")
    ];
}

/// <summary>
/// Immutable once built, because every property is init-only. The compiler rejects an object
/// initializer that leaves out Preset or OutputDirectory. The numeric defaults 22, 192, 4000 and
/// 700 are the same numbers the mp4-h264 entry passes.
/// </summary>
public sealed class ConversionSettings
{
    /// <summary>
    /// Holds the preset object itself, whereas JobConversionOptions keeps only its Id and
    /// re-resolves it from PresetCatalog.All.
    /// </summary>
    public required ConversionPreset Preset { get; init; }
    /// <summary>
    /// Required only to be set, so an empty string satisfies it, and ToSettings can pass through
    /// the empty default of JobConversionOptions.OutputDirectory.
    /// </summary>
    public required string OutputDirectory { get; init; }
    /// <summary>
    /// A plain label with no validation here. Catalog entries pass labels such as Same as source,
    /// Mobile (360p), SD (480p), HD (720p), Full HD (1080p) and 4K (2160p); the 8K entries pass
    /// Same as source.
    /// </summary>
    public string Resolution { get; init; } = "Same as source";
    /// <summary>
    /// Catalog entries pass either Same as source or a label such as 25 fps, 30 fps or 60 fps.
    /// </summary>
    public string FrameRate { get; init; } = "Same as source";
    /// <summary>
    /// Same default as the mp4-h264 entry's seventh argument. Catalog values run from 0
    /// (audio-only, gif, copy, ProRes, FFV1 and Motion JPEG entries) up to 30.
    /// </summary>
    public int Quality { get; init; } = 22;
    /// <summary>
    /// Same default as mp4-h264's eighth argument. Catalog values run from 0 on the lossless, PCM,
    /// copy and silent entries up to 384 on audio-ac3.
    /// </summary>
    public int AudioBitrate { get; init; } = 192;
    public bool UseHardwareAcceleration { get; init; } = true;
    /// <summary>
    /// A free string rather than an enum. Besides Auto, the catalog's hardware entries carry names
    /// such as h264_nvenc, h264_qsv and h264_amf as their twentieth argument.
    /// </summary>
    public string PreferredHardwareEncoder { get; init; } = "Auto";
    public bool PreserveMetadata { get; init; } = true;
    public bool PreserveAllTracks { get; init; } = true;
    /// <summary>
    /// HdrHandling and RateMode have no initializer, so they start at their enums' first members,
    /// Auto and Quality.
    /// </summary>
    public HdrHandling HdrHandling { get; init; }
    public EncodingRateMode RateMode { get; init; }
    /// <summary>
    /// Every catalog entry passes 4000 as its fifteenth argument, and every Quality-mode entry
    /// passes 700 as its sixteenth, matching these two defaults.
    /// </summary>
    public int VideoBitrateKbps { get; init; } = 4000;
    public int TargetSizeMb { get; init; } = 700;
    /// <summary>
    /// Stored as a double, so a fractional percentage such as 2.5 is kept as given.
    /// </summary>
    public double TargetSizeTolerancePercent { get; init; } = 5;
    public int TargetSizeMaximumAttempts { get; init; } = 3;
    /// <summary>
    /// Defaults to false even though the target-size catalog entries pass true as their seventeenth
    /// argument, because this class does not derive it from Preset.
    /// </summary>
    public bool TwoPass { get; init; }
    /// <summary>
    /// JobConversionOptions does not carry this value. ToSettings always sets it to false, so a
    /// true value is lost on a From then ToSettings round trip.
    /// </summary>
    public bool JoinFiles { get; init; }
    /// <summary>
    /// From does not copy this either. ToSettings takes it as a parameter instead, which defaults
    /// to Auto.
    /// </summary>
    public JoinStrategy JoinStrategy { get; init; }
}

/// <summary>
/// The mutable counterpart of ConversionSettings, which names the preset by id string and omits
/// JoinFiles and JoinStrategy. Every other property has the same name, type and default as in
/// ConversionSettings, so From and ToSettings copy them one to one.
/// </summary>
public sealed class JobConversionOptions
{
    /// <summary>
    /// Must equal some catalog entry's Id by the time ToSettings runs. That comparison uses the
    /// ordinal, case-sensitive string ==, so MP4-H264 does not match mp4-h264.
    /// </summary>
    public string PresetId { get; set; } = "mp4-h264";
    /// <summary>
    /// Empty until set. ToSettings passes it through unchanged.
    /// </summary>
    public string OutputDirectory { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public int Quality { get; set; } = 22;
    public int AudioBitrate { get; set; } = 192;
    public bool UseHardwareAcceleration { get; set; } = true;
    public string PreferredHardwareEncoder { get; set; } = "Auto";
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; } = true;
    public HdrHandling HdrHandling { get; set; }
    public EncodingRateMode RateMode { get; set; }
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public double TargetSizeTolerancePercent { get; set; } = 5;
    public int TargetSizeMaximumAttempts { get; set; } = 3;
    public bool TwoPass { get; set; }

    /// <summary>
    /// Copies field by field but keeps only Preset.Id. ToSettings later returns the catalog's
    /// instance with that Id rather than the original object, and it throws if no catalog entry
    /// carries that Id.
    /// </summary>
    public static JobConversionOptions From(ConversionSettings settings) => new()
    {
        PresetId = settings.Preset.Id,
        OutputDirectory = settings.OutputDirectory,
        Resolution = settings.Resolution,
        FrameRate = settings.FrameRate,
        Quality = settings.Quality,
        AudioBitrate = settings.AudioBitrate,
        UseHardwareAcceleration = settings.UseHardwareAcceleration,
        PreferredHardwareEncoder = settings.PreferredHardwareEncoder,
        PreserveMetadata = settings.PreserveMetadata,
        PreserveAllTracks = settings.PreserveAllTracks,
        HdrHandling = settings.HdrHandling,
        RateMode = settings.RateMode,
        VideoBitrateKbps = settings.VideoBitrateKbps,
        TargetSizeMb = settings.TargetSizeMb,
        TargetSizeTolerancePercent = settings.TargetSizeTolerancePercent,
        TargetSizeMaximumAttempts = settings.TargetSizeMaximumAttempts,
        TwoPass = settings.TwoPass
    };

    /// <summary>
    /// Resolves PresetId with First, which scans PresetCatalog.All in order: the earliest match
    /// wins, and an id with no match throws InvalidOperationException. For example, PresetId
    /// social-discord-10mb returns that entry, whose sixteenth argument is 9 and rate mode
    /// TargetSize. RateMode, TargetSizeMb (default 700) and TwoPass still come from this object,
    /// not from the preset. JoinFiles is fixed to false, and JoinStrategy comes from the parameter.
    /// </summary>
    public ConversionSettings ToSettings(JoinStrategy joinStrategy = JoinStrategy.Auto) => new()
    {
        Preset = PresetCatalog.All.First(preset => preset.Id == PresetId),
        OutputDirectory = OutputDirectory,
        Resolution = Resolution,
        FrameRate = FrameRate,
        Quality = Quality,
        AudioBitrate = AudioBitrate,
        UseHardwareAcceleration = UseHardwareAcceleration,
        PreferredHardwareEncoder = PreferredHardwareEncoder,
        PreserveMetadata = PreserveMetadata,
        PreserveAllTracks = PreserveAllTracks,
        HdrHandling = HdrHandling,
        RateMode = RateMode,
        VideoBitrateKbps = VideoBitrateKbps,
        TargetSizeMb = TargetSizeMb,
        TargetSizeTolerancePercent = TargetSizeTolerancePercent,
        TargetSizeMaximumAttempts = TargetSizeMaximumAttempts,
        TwoPass = TwoPass,
        JoinFiles = false,
        JoinStrategy = joinStrategy
    };
}

/// <summary>
/// Quality is member 0, the value an unset RateMode holds. The catalog's social entries pick
/// TargetSize, and every other entry picks Quality.
/// </summary>
public enum EncodingRateMode { Quality, AverageBitrate, TargetSize }

/// <summary>
/// Auto is member 0, the default both for ConversionSettings.JoinStrategy and for the ToSettings
/// parameter.
/// </summary>
public enum JoinStrategy { Auto, Encode, LosslessOnly }

/// <summary>
/// Auto is member 0, the value both settings classes hold when HdrHandling is not set.
/// </summary>
public enum HdrHandling { Auto, Preserve, ToneMapToSdr }
