using System;
using System.Linq;
using System.Security.Cryptography;

namespace RemoteControl.Shared;

[Flags]
internal enum FileTransferRights
{
    None = 0,
    Upload = 1,
    Download = 2
}

/// <summary>
/// The rules for a personal password: a generated one of ten characters, or a typed phrase.
/// </summary>
internal static class PersonalPassword
{
    // No look-alikes (0/O, 1/I/l), so a password read off the screen is typed back right.
    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
    private const int GeneratedLength = 10;

    internal static string Generate() => RandomNumberGenerator.GetString(Alphabet, GeneratedLength);

    internal static string Display(string secret) => secret[..5] + " " + secret[5..];

    /// <summary>
    /// A generated password is short, so it is accepted only once the server protects it against
    /// guessing (protection version 1); a typed phrase is long enough at any version.
    /// </summary>
    internal static bool CanSet(string secret, bool generated, int protectionVersion) =>
        generated
            ? protectionVersion >= 1 && secret.Length == GeneratedLength && secret.All(Alphabet.Contains)
            : secret.Length is >= 15 and <= 128;
}
