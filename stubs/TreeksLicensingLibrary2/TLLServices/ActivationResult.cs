// Stand-in for the result type of the commercial TreeksLicensingLibrary2 licensing
// library, which can't be had. The stand-in ALWAYS refuses, so every result it hands out is a
// refusal.

namespace TreeksLicensingLibrary2.TLLServices;

/// <summary>The outcome of an activation attempt.</summary>
public sealed class ActivationResult
{
    private ActivationResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    /// <summary>Whether the attempt activated the product: always false here.</summary>
    public bool Success { get; }

    /// <summary>The text to show the user.</summary>
    public string Message { get; }

    /// <summary>A refused attempt with the given message.</summary>
    public static ActivationResult Refused(string message) => new(false, message);

    public override string ToString() => Message;
}
