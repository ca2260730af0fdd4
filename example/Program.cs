/*
 * Verifies a signed manifest against one DER key and prints its version and each file's path and
 * SHA-256, exiting 2 on too few arguments and 1 on a ManifestException.
 */
using DarkMemory.Launcher.Core;

if (args.Length < 3)
{
    Console.Error.WriteLine("uso: <manifest.json> <manifest.sig> <key.der> [kid] [launcher-version]");
    return 2;
}
var verifier = new ManifestVerifier(
    [new TrustedKey(Path.GetFileNameWithoutExtension(args[2]), File.ReadAllBytes(args[2]))]);
try
{
    var manifest = verifier.VerifyAndParse(File.ReadAllBytes(args[0]), File.ReadAllBytes(args[1]),
        args.Length > 3 ? args[3] : null, args.Length > 4 ? Version.Parse(args[4]) : null).Manifest;
    Console.WriteLine($"versao {manifest.Version}");
    foreach (var file in manifest.Files)
        Console.WriteLine($"{file.Path} {file.Sha256}");
    return 0;
}
catch (ManifestException ex)
{
    Console.WriteLine($"{ex.Error}: {ex.Message}");
    return 1;
}
