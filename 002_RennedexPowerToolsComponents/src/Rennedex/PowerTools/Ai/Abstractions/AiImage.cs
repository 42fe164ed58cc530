namespace Rennedex.PowerTools.Ai.Abstractions;

/// <param name="Bytes">Raw image bytes.</param>
/// <param name="MimeType">MIME type of the image (e.g. <c>image/png</c>, <c>image/jpeg</c>).</param>
/// <param name="Width">Image width in pixels, or null when unknown.</param>
/// <param name="Height">Image height in pixels, or null when unknown.</param>
public sealed record AiImage(byte[] Bytes, string MimeType, int? Width, int? Height);
