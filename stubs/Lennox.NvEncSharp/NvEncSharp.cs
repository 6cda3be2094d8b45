// Stand-in for Lennox.NvEncSharp (the NVENC/NVDEC/CUDA binding; not served on NuGet here, and no NVIDIA GPU).
// Only the members the engine calls. Every entry point answers "unavailable": the CUDA/NVENC natives cannot be
// loaded, so the calls throw the exceptions the engine already catches.
using System;
using System.Collections.Generic;

namespace Lennox.NvEncSharp;

public class LibNvEncException : Exception
{
    public LibNvEncException(string message) : base(message) { }
}

public static class NvEncVersionSupport
{
    /// <summary>No driver loaded, so no runtime API version.</summary>
    public static uint RuntimeApiVersion => 0;
}

public static class NvEncPresetGuids
{
    // Opaque identifiers: only compared with each other by the engine.
    public static readonly Guid P1 = new("00000000-0000-0000-0000-000000000001");
    public static readonly Guid P2 = new("00000000-0000-0000-0000-000000000002");
    public static readonly Guid P3 = new("00000000-0000-0000-0000-000000000003");
    public static readonly Guid P4 = new("00000000-0000-0000-0000-000000000004");
    public static readonly Guid P5 = new("00000000-0000-0000-0000-000000000005");
    public static readonly Guid P6 = new("00000000-0000-0000-0000-000000000006");
    public static readonly Guid P7 = new("00000000-0000-0000-0000-000000000007");
}

public enum NvEncTuningInfo
{
    Undefined = 0,
    HighQuality = 1,
    LowLatency = 2,
    UltraLowLatency = 3,
    Lossless = 4,
}

public struct NvEncPresetConfig { }

public sealed class NvEncoder
{
    private NvEncoder() { }

    public IntPtr Handle => IntPtr.Zero;

    public IReadOnlyList<Guid> GetEncodePresetGuids(Guid codecGuid)
        => throw new LibNvEncException("NVENC is not available (nvEncodeAPI not loaded).");

    public NvEncPresetConfig GetEncodePresetConfigEx(Guid codecGuid, Guid presetGuid, NvEncTuningInfo tuning)
        => throw new LibNvEncException("NVENC is not available (nvEncodeAPI not loaded).");
}

[Flags]
public enum CuContextFlags
{
    SchedAuto = 0,
    BlockingSync = 4,
}

public static class LibCuda
{
    public static void Initialize()
        => throw new DllNotFoundException("CUDA driver (nvcuda) is not available: no NVIDIA GPU.");
}

public struct CuDevice
{
    public static IEnumerable<CuDeviceDescription> GetDescriptions()
        => throw new DllNotFoundException("CUDA driver (nvcuda) is not available: no NVIDIA GPU.");

    public CuContext CreateContext(CuContextFlags flags)
        => throw new DllNotFoundException("CUDA driver (nvcuda) is not available: no NVIDIA GPU.");
}

public struct CuDeviceDescription
{
    public CuDevice Device { get; set; }
    public string? Name { get; set; }
}

public sealed class CuContext
{
    private CuContext() { }

    public CuVideoContextLock CreateLock()
        => throw new DllNotFoundException("CUDA video (nvcuvid) is not available: no NVIDIA GPU.");
}

public sealed class CuVideoContextLock
{
    private CuVideoContextLock() { }
}

public enum CuVideoCodec { H264 = 4, HEVC = 8 }
public enum CuVideoChromaFormat { Monochrome = 0, Yuv420 = 1, Yuv422 = 2, Yuv444 = 3 }
public enum CuVideoSurfaceFormat { NV12 = 0, P016 = 1, YUV444 = 2, YUV444_16Bit = 3 }
public enum CuVideoDeinterlaceMode { Weave = 0, Bob = 1, Adaptive = 2 }

[Flags]
public enum CuVideoCreateFlags { Default = 0, PreferCUDA = 1, PreferDXVA = 2, PreferCUVID = 4 }

public static class LibCuVideo
{
    public delegate int VideoSequenceCallback(IntPtr userData, ref CuVideoFormat format);
    public delegate int VideoDecodeCallback(IntPtr userData, IntPtr picParams);
    public delegate int VideoDisplayCallback(IntPtr userData, IntPtr dispInfo);
}

public struct CuVideoFormat
{
    public CuVideoCodec Codec;
    public CuVideoChromaFormat ChromaFormat;
    public int BitDepthLumaMinus8;
    public bool ProgressiveSequence;
    public int MinNumDecodeSurfaces;
    public int CodedWidth;
    public int CodedHeight;

    public CuVideoSurfaceFormat GetSurfaceFormat() => ChromaFormat == CuVideoChromaFormat.Yuv444
        ? (BitDepthLumaMinus8 > 0 ? CuVideoSurfaceFormat.YUV444_16Bit : CuVideoSurfaceFormat.YUV444)
        : (BitDepthLumaMinus8 > 0 ? CuVideoSurfaceFormat.P016 : CuVideoSurfaceFormat.NV12);
}

public struct CuVideoParserParams
{
    public CuVideoCodec CodecType;
    public int MaxNumDecodeSurfaces;
    public int MaxDisplayDelay;
    public int ErrorThreshold;
    public IntPtr UserData;
    public LibCuVideo.VideoSequenceCallback? SequenceCallback;
    public LibCuVideo.VideoDecodeCallback? DecodePicture;
    public LibCuVideo.VideoDisplayCallback? DisplayPicture;
}

public struct CuVideoDecodeCreateInfo
{
    public CuVideoCodec CodecType;
    public CuVideoChromaFormat ChromaFormat;
    public CuVideoSurfaceFormat OutputFormat;
    public int BitDepthMinus8;
    public CuVideoDeinterlaceMode DeinterlaceMode;
    public int NumOutputSurfaces;
    public CuVideoCreateFlags CreationFlags;
    public int NumDecodeSurfaces;
    public CuVideoContextLock? VideoLock;
    public int Width;
    public int Height;
    public int MaxWidth;
    public int MaxHeight;
    public int TargetWidth;
    public int TargetHeight;
}
