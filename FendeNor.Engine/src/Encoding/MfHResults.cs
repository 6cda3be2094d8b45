using System.Runtime.InteropServices;
using ArmDot.Client;

namespace FendeNor.Engine.Encoding;

/// <summary>Translates raw MF / DXGI / HRESULT values into readable text for log lines.</summary>
[HideStrings, ObfuscateControlFlow]
internal static class MfHResults
{
    public static string Describe(int hr)
    {
        // The value is cast to uint so the case labels can be written as hex literals. Codes with
        // the high bit set would be negative as int.
        return (uint)hr switch
        {
            0x00000000 => "S_OK",
            0x80004001 => "E_NOTIMPL",
            0x80004002 => "E_NOINTERFACE",
            0x80004003 => "E_POINTER",
            0x80004004 => "E_ABORT",
            0x80004005 => "E_FAIL",
            0x80070005 => "E_ACCESSDENIED",
            0x8007000E => "E_OUTOFMEMORY",
            0x80070057 => "E_INVALIDARG",
            0x8000FFFF => "E_UNEXPECTED",
            0x80004006 => "S_FALSE / E_HANDLE",

            0xC00D36B4 => "MF_E_INVALIDMEDIATYPE",
            0xC00D36B5 => "MF_E_INVALIDSTREAMNUMBER",
            0xC00D36B9 => "MF_E_INVALIDREQUEST",
            0xC00D36BA => "MF_E_INVALID_FORMAT",
            0xC00D36C4 => "MF_E_NOTACCEPTING",
            0xC00D366C => "MF_E_NO_MORE_TYPES",
            0xC00D6D60 => "MF_E_TRANSFORM_TYPE_NOT_SET",
            0xC00D6D61 => "MF_E_TRANSFORM_STREAM_CHANGE",
            0xC00D6D72 => "MF_E_TRANSFORM_NEED_MORE_INPUT",
            0xC00D6D6F => "MF_E_TRANSFORM_CANNOT_CHANGE_MEDIATYPE_WHILE_PROCESSING",
            0xC00D6D6A => "MF_E_TRANSFORM_PROCESSING_STAGE_NOT_SUPPORTED",
            0xC00D6D6E => "MF_E_TRANSFORM_OUTPUT_DECODE_FAILED",
            0xC00D6D6B => "MF_E_TRANSFORM_TYPE_NOT_SUPPORTED",
            0xC00D6D6D => "MF_E_TRANSFORM_NEED_MORE_INPUT_DATA",
            0xC00D5212 => "MF_E_TOPO_CODEC_NOT_FOUND",
            0xC00D6D77 => "MF_E_TRANSFORM_NEED_MORE_INPUT_TO_PROCESS",
            0xC00D7102 => "MF_E_HW_MFT_FAILED_START_STREAMING",
            0xC00D36BD => "MF_E_INVALIDPROFILE",

            0x887A0005 => "DXGI_ERROR_DEVICE_REMOVED",
            0x887A0006 => "DXGI_ERROR_DEVICE_HUNG",
            0x887A0007 => "DXGI_ERROR_DEVICE_RESET",
            0x887A002B => "DXGI_ERROR_ACCESS_DENIED",

            _ => "UNKNOWN",
        };
    }

    /// <summary>
    /// The value is printed as eight hex digits. For example, -2147024809 becomes hr=0x80070057
    /// (E_INVALIDARG).
    /// </summary>
    public static string Format(int hr) => $"hr=0x{(uint)hr:X8} ({Describe(hr)})";

    /// <summary>
    /// Any codec value other than H265 is named "H.264".
    /// </summary>
    public static string CodecName(VideoCodec codec) => codec == VideoCodec.H265 ? "H.265" : "H.264";
}
