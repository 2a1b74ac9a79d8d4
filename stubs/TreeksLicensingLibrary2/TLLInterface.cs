// Stand-in for the commercial TreeksLicensingLibrary2 licensing library, which can't be had.
// It ALWAYS refuses: the product is never activated, and every activation attempt, online or
// offline, is refused with a message saying so. It holds no keys, generates none and contacts
// no server.

using System.Security.Cryptography;
using System.Text;
using TreeksLicensingLibrary2.TLLServices;

namespace TreeksLicensingLibrary2;

/// <summary>
/// The licence object the program creates at start. Every question about activation answers
/// "not activated", and every activation attempt is refused.
/// </summary>
public sealed class TLLInterface
{
    /// <summary>The message every refused activation carries.</summary>
    public const string RefusalMessage =
        "Activation is refused: the licensing server is not available, so this copy runs in demo mode.";

    private readonly byte[] _initChunk;

    /// <summary>Creates the licence object from the program's initialisation chunk.</summary>
    public TLLInterface(byte[] initChunk)
    {
        _initChunk = initChunk is null ? [] : (byte[])initChunk.Clone();
    }

    /// <summary>Whether the product is activated: always false.</summary>
    public bool IsActivated() => false;

    /// <summary>
    /// Online activation with a licence key. Always refused (an empty key is refused with a
    /// message asking for one).
    /// </summary>
    public ActivationResult ActivateOnline(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return ActivationResult.Refused("Please enter a licence key.");
        return ActivationResult.Refused(RefusalMessage);
    }

    /// <summary>
    /// Offline activation with an activation code made for <see cref="GetRequestCode"/>. Always
    /// refused (an empty code is refused with a message asking for one).
    /// </summary>
    public ActivationResult ActivateOffline(string activationCode)
    {
        if (string.IsNullOrWhiteSpace(activationCode))
            return ActivationResult.Refused("Please enter an activation code.");
        return ActivationResult.Refused(
            "Activation is refused: the activation code cannot be verified because the licensing server is not available, so this copy runs in demo mode.");
    }

    /// <summary>
    /// The offline request code for this machine: a plain code derived from the machine and user
    /// names, in the form XXXX-XXXX-XXXX-XXXX. It identifies the machine only; it grants nothing.
    /// </summary>
    public string GetRequestCode()
    {
        var seed = Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}");
        var hash = SHA256.HashData([.. _initChunk, .. seed]);
        var hex = Convert.ToHexString(hash, 0, 8);
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
