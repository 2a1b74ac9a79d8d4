namespace VelleRen.Helpers.Enums;

/// <summary>How a dialog ended. Cancel comes first so that a window's Result starts as Cancel.</summary>
public enum DialogResult
{
    Cancel,
    Ok,
    Error
}
