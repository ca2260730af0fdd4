using System.Security.Cryptography;
using System.Text.Json;

namespace DarkMemory.Launcher.Core;

/// <summary>
/// Verificador de manifesto assinado. O contrato:
/// a ASSINATURA e conferida sobre os BYTES EXATOS recebidos, e so depois o JSON e
/// interpretado. Nunca reserializar antes de verificar — a serializacao pode reordenar
/// ou alterar bytes e invalidar a assinatura.
///
/// Algoritmo: ECDSA P-256 sobre SHA-256, assinatura como R||S em 64 bytes
/// (IEEE P1363 fixed field). Chaves publicas em SPKI DER.
/// </summary>
public sealed class ManifestVerifier
{
    private readonly IReadOnlyList<TrustedKey> _keys;

    public ManifestVerifier(IEnumerable<TrustedKey> keys)
    {
        // The keys are copied into a list, so later changes to the caller's sequence do not reach
        // this verifier.
        _keys = keys.ToList();
        foreach (var key in _keys)
        {
            using var ec = ECDsa.Create();
            // Each key is checked once here, so a key that is not P-256 fails at construction and
            // never shows up later as a plain bad signature.
            ec.ImportSubjectPublicKeyInfo(key.Spki, out _);
            if (ec.KeySize != 256 ||
                ec.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw new ArgumentException($"a chave '{key.Kid}' nao e ECDSA P-256");
        }
    }

    public IReadOnlyList<TrustedKey> Keys => _keys;

    /// <summary>
    /// Checagem pura de assinatura, sem validar o conteudo: a assinatura de
    /// <paramref name="manifest"/> bate com a chave publica <paramref name="kid"/>?
    /// </summary>
    public bool IsValid(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> signature, string? kid = null)
    {
        // P1363 for P-256 is r and s at 32 bytes each, so 32 + 32 = 64; any other length is
        // rejected without trying any key.
        if (signature.Length != 64)
            return false; // P-256 exige exatamente 64 bytes (r,s)
        foreach (var key in _keys)
        {
            // With no kid, every key is tried and the first that verifies accepts the signature.
            if (kid is not null && key.Kid != kid)
                continue;
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(key.Spki, out _);
            if (ec.VerifyData(manifest, signature, HashAlgorithmName.SHA256,
                              DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Verifica e, so entao, interpreta. Erro estruturado em cada falha — o chamador
    /// decide a mensagem ao jogador, o cliente NUNCA cai em silencio.
    /// </summary>
    /// <param name="launcherVersion">Se informado, aplica min_launcher.</param>
    public SignedManifest VerifyAndParse(
        byte[] manifestBytes, byte[] signature,
        string? kid = null, Version? launcherVersion = null)
    {
        if (_keys.Count == 0)
            throw new ManifestException(ManifestError.UnknownKey,
                "nenhuma chave publica configurada no launcher");
        // A kid this launcher does not know gets UnknownKey rather than BadSignature, so the
        // player is told to update the launcher instead of being told the manifest was tampered
        // with.
        if (kid is not null && !_keys.Any(k => k.Kid == kid))
            throw new ManifestException(ManifestError.UnknownKey,
                $"o manifesto foi assinado pela chave '{kid}', desconhecida deste launcher " +
                "(atualize o launcher)");
        if (!IsValid(manifestBytes, signature, kid))
            throw new ManifestException(ManifestError.BadSignature,
                "assinatura do manifesto invalida: o manifesto foi adulterado ou nao e do Dark Memory");

        // Schema antes de interpretar o resto, para dar o erro mais util.
        int schema;
        try
        {
            // This parses the same byte array the signature was checked over, not a re-serialized
            // copy.
            using var doc = JsonDocument.Parse(manifestBytes);
            // The ManifestException thrown here is not a JsonException, so it leaves the catch
            // below untouched.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("schema", out var s) ||
                s.ValueKind != JsonValueKind.Number ||
                !s.TryGetInt32(out schema))
                throw new ManifestException(ManifestError.Malformed, "manifesto sem schema");
        }
        catch (JsonException ex)
        {
            throw new ManifestException(ManifestError.Malformed, "manifesto ilegivel: " + ex.Message);
        }
        // The schema is rejected before Manifest.Parse, so a newer format gives UnsupportedSchema
        // and not a parse error.
        if (schema != 1)
            throw new ManifestException(ManifestError.UnsupportedSchema,
                $"schema {schema} desconhecido (este launcher entende o 1); atualize o launcher");

        var manifest = Manifest.Parse(manifestBytes);
        manifest.Validate();

        // The check is skipped when launcherVersion is null or when MinLauncher does not parse as
        // a Version.
        if (launcherVersion is not null && Version.TryParse(manifest.MinLauncher, out var min) &&
            launcherVersion < min)
            throw new ManifestException(ManifestError.LauncherTooOld,
                $"esta versao exige o launcher {min} ou mais novo");

        return new SignedManifest(manifest, manifestBytes, signature, kid);
    }
}
