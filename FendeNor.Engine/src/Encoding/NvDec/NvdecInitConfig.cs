using System;
using Lennox.NvEncSharp;

namespace FendeNor.Engine.Encoding.NvDec;

/// <summary>
/// Configuration constants and lifecycle helpers for the NVDEC decode path.
///
/// NVDEC's API is a parser callback chain (sequence → decode picture → display picture),
/// with a CUDA context and surface lifecycle layered underneath; these helpers keep the
/// setup values in one place.
/// </summary>
[ArmDot.Client.VirtualizeCode]
[ArmDot.Client.ObfuscateControlFlow]
[ArmDot.Client.HideStrings]
internal static class NvdecInitConfig
{
    /// <summary>
    /// Quick check: can we create a CUDA context on the first device for an NVDEC worker?
    ///
    /// Returns <c>false</c> if CUDA cannot be initialized, if no CUDA devices are
    /// enumerated, or if context creation fails for any reason; <paramref name="error"/>
    /// then holds the reason.
    /// </summary>
    public static bool TryInitCudaContext(out CuContext context, out CuVideoContextLock contextLock, out string? firstDeviceName, out string? error)
    {
        // Outs are set before the try so every false path returns them in a known state.
        context = default!;
        contextLock = default!;
        firstDeviceName = string.Empty;
        error = null;

        try
        {
            // Runs inside the try so an initialization failure ends up in error instead of
            // throwing to the caller.
            LibCuda.Initialize();

            CuDeviceDescription first = default;
            bool found = false;
            // Only the first enumerated device is used; the loop exits after one item.
            foreach (var device in CuDevice.GetDescriptions())
            {
                first = device;
                found = true;
                break;
            }

            if (!found)
            {
                error = "No CUDA devices found.";
                return false;
            }

            // CU_CTX_SCHED_BLOCKING_SYNC: worker threads block on CUDA sync
            // instead of spinning.
            const CuContextFlags flags = CuContextFlags.BlockingSync;
            // Creation failure of the context or its lock throws and is reported through error.
            context = first.Device.CreateContext(flags);
            contextLock = context.CreateLock();
            // The device name may carry trailing NULs or spaces; a null name becomes empty.
            firstDeviceName = (first.Name ?? string.Empty).TrimEnd('\0', ' ');
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Constructs the parser params callback table for an NVDEC worker. The parser drives
    /// the frame-decode loop: feed bitstream packets via <c>Parse(packet)</c>, parser hands
    /// us sequence / decode-ready / display-ready callbacks.
    /// </summary>
    public static CuVideoParserParams BuildParserParams(
        VideoCodec codec,
        LibCuVideo.VideoSequenceCallback seqCallback,
        LibCuVideo.VideoDecodeCallback decodeCallback,
        LibCuVideo.VideoDisplayCallback displayCallback)
    {
        return new CuVideoParserParams
        {
            CodecType = codec == VideoCodec.H265 ? CuVideoCodec.HEVC : CuVideoCodec.H264,
            MaxNumDecodeSurfaces = 1,    // sequence-callback overrides; this is just the parser→decoder handshake hint
            MaxDisplayDelay = 0,         // no display reorder buffer (low-latency streaming)
            ErrorThreshold = 100,        // tolerate transient lossy-reference state
            UserData = IntPtr.Zero,
            SequenceCallback = seqCallback,
            DecodePicture = decodeCallback,
            DisplayPicture = displayCallback,
        };
    }

    /// <summary>
    /// Builds the <c>VideoDecodeCreateInfo</c> the worker hands to <c>CuVideoDecoder.Create</c>
    /// when the parser's sequence callback fires. Initial size = stream's coded dims; the
    /// maximum size also covers the expected dimensions.
    /// </summary>
    public static CuVideoDecodeCreateInfo BuildDecoderCreateInfo(ref CuVideoFormat format, int expectedWidth, int expectedHeight, CuVideoContextLock contextLock)
    {
        return new CuVideoDecodeCreateInfo
        {
            CodecType = format.Codec,
            ChromaFormat = format.ChromaFormat,
            OutputFormat = format.GetSurfaceFormat(),
            BitDepthMinus8 = format.BitDepthLumaMinus8,
            DeinterlaceMode = (bool)format.ProgressiveSequence ? CuVideoDeinterlaceMode.Weave : CuVideoDeinterlaceMode.Adaptive,
            NumOutputSurfaces = 8,
            CreationFlags = CuVideoCreateFlags.PreferCUVID,
            NumDecodeSurfaces = format.MinNumDecodeSurfaces,                             // from the sequence callback
            VideoLock = contextLock,
            Width = format.CodedWidth,
            Height = format.CodedHeight,
            MaxWidth = Math.Max(format.CodedWidth, expectedWidth),
            MaxHeight = Math.Max(format.CodedHeight, expectedHeight),
            TargetWidth = format.CodedWidth,
            TargetHeight = format.CodedHeight,
        };
    }
}
