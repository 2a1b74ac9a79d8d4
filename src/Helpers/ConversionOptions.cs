using Aspose.Email.Storage.Pst;

namespace VelleRen.Helpers;

/// <summary>PST conversion settings read by ProgressWindow's ExportToPST.</summary>
public class ConversionOptions
{
    public bool PasswordProtection { get; set; }
    public string Password { get; set; } = "";
    public bool ChangePassword { get; set; }
    public bool IsSplit { get; set; }
    /// <summary>1, 2 or 3: split into 2, 3 or 5 parts; 0: no split.</summary>
    public int SplittingOptions { get; set; }
    /// <summary>0 to 5: 2 GB, 20 MB, 100 MB, 200 MB, 500 MB, 1 GB.</summary>
    public int SplitSizeOptions { get; set; }
    public string SplitFilePath { get; set; } = "";
    public string ExportPath { get; set; } = "";
    public bool MergeSplitFiles { get; set; }
    public string MergeExportFilePath { get; set; } = "";
    public bool IsSkipDuplicate { get; set; }

    /// <summary>The PST format to create; only Unicode PST is written.</summary>
    public FileFormatVersion GetAnsi3() => FileFormatVersion.Unicode;
}
