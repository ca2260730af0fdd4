namespace DarkMemory.Launcher.Core;

/// <summary>Chave publica confiavel do launcher: identificador e chave em SPKI DER.</summary>
public sealed record TrustedKey(string Kid, byte[] Spki);
