/*
 * Tests sign variants of the Ok manifest with K2 and give them to a shared verifier that trusts k1
 * and k2. They check success, the IsValid results, each ManifestError code and the refusal of a
 * P-384 key. Each variant is re-signed, so a failure comes from its content, not from the
 * signature.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DarkMemory.Launcher.Core.Tests;

public sealed class ManifestVerifierTests
{
    static readonly ECDsa K1 = ECDsa.Create(ECCurve.NamedCurves.nistP256), K2 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly ManifestVerifier Verifier =
        new([new("k1", K1.ExportSubjectPublicKeyInfo()), new("k2", K2.ExportSubjectPublicKeyInfo())]);
    /// <summary>
    /// The 64 hex digits end in uppercase, so Validate's hex check accepts either case.
    /// </summary>
    const string H = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF";
    /// <summary>
    /// min_launcher 2.1 is the threshold the launcher-version test probes, and the keys are
    /// snake_case to match Manifest's naming policy.
    /// </summary>
    const string Ok = $$"""{"schema": 1, "version": "1.4.0", "min_launcher": "2.1", "files": [{"path": "data/a.pak", "sha256": "{{H}}"}, {"path": "b", "sha256": "{{H}}"}]}""";

    static (byte[], byte[]) Sign(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // P1363 form gives a fixed 64-byte P-256 signature, r then s, so the 63-byte slice below
        // has the wrong length.
        return (bytes, K2.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Theory]
    [InlineData("k2")]
    [InlineData(null)]
    public void VerifiesAndParses(string? kid)
    {
        var (bytes, sig) = Sign(Ok);
        // With a null kid the k2 signature is still accepted, although k1 is listed first.
        var m = Verifier.VerifyAndParse(bytes, sig, kid).Manifest;
        Assert.Equal("1.4.0", m.Version);
        Assert.Equal([new("data/a.pak", H), new("b", H)], m.Files);
    }

    [Fact]
    public void IsValidRejectsOtherKeyAndShortSignature()
    {
        var (bytes, sig) = Sign(Ok);
        Assert.True(Verifier.IsValid(bytes, sig, "k2"));
        Assert.False(Verifier.IsValid(bytes, sig, "k1"));
        Assert.False(Verifier.IsValid(bytes, sig[..63]));
    }

    [Theory]
    [InlineData("{\"schema\"", "{\"schema\"]")]
    [InlineData("\"schema\": 1", "\"s\": 1")]
    [InlineData("\"1.4.0\"", "140")]
    [InlineData("\"1.4.0\"", "\" \"")]
    [InlineData("\"files\": [", "\"files\": [], \"x\": [")]
    [InlineData("data/a.pak", "")]
    [InlineData("data/a.pak", "/a.pak")]
    [InlineData("data/a.pak", @"data\\a.pak")]
    [InlineData("data/a.pak", "data/../../a.pak")]
    [InlineData("\"0123", "\"123")]
    [InlineData("\"0123", "\"g123")]
    public void RejectsMalformed(string from, string to)
    {
        var (bytes, sig) = Sign(Ok.Replace(from, to));
        Assert.Equal(ManifestError.Malformed, Assert.Throws<ManifestException>(() => Verifier.VerifyAndParse(bytes, sig)).Error);
    }

    [Fact]
    public void RejectsKeySignatureSchemaAndOldLauncher()
    {
        ManifestError Error(Action verify) => Assert.Throws<ManifestException>(verify).Error;
        var (bytes, sig) = Sign(Ok.Replace("\"schema\": 1", "\"schema\": 2"));
        Assert.Equal(ManifestError.UnsupportedSchema, Error(() => Verifier.VerifyAndParse(bytes, sig)));
        (bytes, sig) = Sign(Ok);
        // Launcher 2.1 equals min_launcher, so no exception is thrown.
        Verifier.VerifyAndParse(bytes, sig, launcherVersion: new Version(2, 1));
        Assert.Equal(ManifestError.LauncherTooOld, Error(() => Verifier.VerifyAndParse(bytes, sig, null, new Version(2, 0))));
        Assert.Equal(ManifestError.UnknownKey, Error(() => new ManifestVerifier([]).VerifyAndParse(bytes, sig)));
        Assert.Equal(ManifestError.UnknownKey, Error(() => Verifier.VerifyAndParse(bytes, sig, "k3")));
        // Flipping one bit of the signed bytes gives BadSignature, and this runs last because it
        // mutates the bytes.
        bytes[20] ^= 1;
        Assert.Equal(ManifestError.BadSignature, Error(() => Verifier.VerifyAndParse(bytes, sig)));
    }

    [Fact]
    public void RefusesP384Key()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.Throws<ArgumentException>(() => new ManifestVerifier([new("p384", ec.ExportSubjectPublicKeyInfo())]));
    }
}
