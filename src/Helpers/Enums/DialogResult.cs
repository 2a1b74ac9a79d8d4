namespace VelleRen.Helpers.Enums;

public enum DialogResult
{
    Ok,
    Cancel,
    Error
}
