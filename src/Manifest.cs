using System.Text.Json;

namespace DarkMemory.Launcher.Core;

/// <summary>Arquivo do jogo listado no manifesto, com seu SHA-256 em hex.</summary>
public sealed record ManifestFile(string Path, string Sha256);

/// <summary>Manifesto de release, schema 1.</summary>
public sealed record Manifest(string Version, string? MinLauncher, IReadOnlyList<ManifestFile> Files)
{
    private static readonly JsonSerializerOptions Options =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Interpreta os bytes ja verificados; JSON fora do formato vira Malformed.</summary>
    public static Manifest Parse(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize<Manifest>(bytes, Options)!;
        }
        catch (JsonException ex)
        {
            throw new ManifestException(ManifestError.Malformed, "manifesto ilegivel: " + ex.Message);
        }
    }

    /// <summary>Confere versao e arquivos; caminhos nunca saem da pasta do jogo.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Version))
            throw new ManifestException(ManifestError.Malformed, "manifesto sem version");
        if (Files is not { Count: > 0 })
            throw new ManifestException(ManifestError.Malformed, "manifesto sem arquivos");
        foreach (var f in Files)
        {
            if (string.IsNullOrEmpty(f?.Path) || Path.IsPathRooted(f.Path) || f.Path.Contains('\\') ||
                f.Path.Split('/').Contains(".."))
                throw new ManifestException(ManifestError.Malformed, $"caminho invalido no manifesto: '{f?.Path}'");
            if (f.Sha256 is not { Length: 64 } || !f.Sha256.All(char.IsAsciiHexDigit))
                throw new ManifestException(ManifestError.Malformed, $"sha256 invalido para '{f.Path}'");
        }
    }
}
