namespace DarkMemory.Launcher.Core;

/// <summary>Codigo de cada falha da verificacao do manifesto.</summary>
public enum ManifestError
{
    UnknownKey,
    BadSignature,
    Malformed,
    UnsupportedSchema,
    LauncherTooOld,
}

/// <summary>Falha estruturada: o chamador escolhe a mensagem ao jogador pelo <see cref="Error"/>.</summary>
public sealed class ManifestException(ManifestError error, string message) : Exception(message)
{
    public ManifestError Error { get; } = error;
}
