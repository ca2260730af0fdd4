namespace DarkMemory.Launcher.Core;

/// <summary>Manifesto verificado, com os bytes e a assinatura que foram conferidos.</summary>
public sealed record SignedManifest(Manifest Manifest, byte[] Bytes, byte[] Signature, string? Kid);
