using System;

namespace ElteVo.Services.Sharing;

/// <summary>A shared file on the backend: what a download needs to fetch it.</summary>
public sealed record ShareDescriptor(string ShareId, string Token, string FileName, long SizeBytes, DateTime ExpiresUtc);
