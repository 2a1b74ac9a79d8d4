// Stands in for Aspose.Email's SaveOptions family (SaveOptions, HtmlSaveOptions, MhtSaveOptions and their flag enums).
// The work is done by MapiMessage.Save through MimeKit (EML, EMLX, MHTML, HTML) and MsgKit (MSG, OFT).
//
// Which flags change the output:
//  - HtmlFormatOptions.WriteHeader / AddEmailHeaders / Default (= WriteHeader): the HTML gets the From/Sent/To/Cc/
//    Subject/Attachments header block; without any of them only the body is written.
//  - HtmlFormatOptions.WriteCompleteEmailAddress / ...To/Cc/BccEmailAddress: show "Name <address>" instead of only the name
//    for the sender / To / Cc / Bcc lines (Bcc is shown only with WriteCompleteBccEmailAddress).
//  - MhtFormatOptions: the same meanings for the HTML inside the MHTML (WriteHeader, Default, WriteComplete*).
//  - MhtSaveOptions.SaveAttachments: non-inline attachments are added to the MHTML as attachment parts.
//  - MhtSaveOptions.PreserveOriginalDate: the MHTML's Date header is the message's date (else the time of saving).
//  - ResourceRenderingMode (every value): inline images always become data URIs in HTML, and MIME parts in MHTML.
//  Accepted and ignored: RenderCalendarEvent, DisplayAsOutlook, AddResourceHeader, ConvertContentIdentifiers,
//  RetainUnsubscribeHeader, HideExtraPrintHeader.
namespace Aspose.Email;

internal enum SaveKind { Eml, Emlx, Msg, MsgUnicode, Oft, Html, Mht }

public class SaveOptions
{
    internal SaveKind Kind { get; }
    internal SaveOptions(SaveKind kind) => Kind = kind;

    public static SaveOptions DefaultEml => new(SaveKind.Eml);
    public static SaveOptions DefaultEmlx => new(SaveKind.Emlx);
    /// <summary>Written as Unicode .msg too (MsgKit writes Unicode only).</summary>
    public static SaveOptions DefaultMsg => new(SaveKind.Msg);
    public static SaveOptions DefaultMsgUnicode => new(SaveKind.MsgUnicode);
    public static SaveOptions DefaultOft => new(SaveKind.Oft);
}

public class HtmlSaveOptions : SaveOptions
{
    public HtmlSaveOptions() : base(SaveKind.Html)
    {
    }
    public HtmlFormatOptions HtmlFormatOptions { get; set; } = HtmlFormatOptions.WriteHeader;
    public ResourceRenderingMode ResourceRenderingMode { get; set; } = ResourceRenderingMode.DataURI;
}

public class MhtSaveOptions : SaveOptions
{
    public MhtSaveOptions() : base(SaveKind.Mht)
    {
    }
    public MhtFormatOptions MhtFormatOptions { get; set; } = MhtFormatOptions.WriteHeader;
    public bool PreserveOriginalDate { get; set; } = true;
    public bool SaveAttachments { get; set; }
}

[Flags]
public enum HtmlFormatOptions
{
    None = 0,
    WriteHeader = 1,
    WriteCompleteEmailAddress = 2,
    WriteCompleteToEmailAddress = 4,
    WriteCompleteCcEmailAddress = 8,
    WriteCompleteBccEmailAddress = 16,
    RenderCalendarEvent = 32,
    HideExtraPrintHeader = 64,
    AddEmailHeaders = 128,
    Default = WriteHeader,
}

[Flags]
public enum MhtFormatOptions
{
    None = 0,
    WriteHeader = 1,
    WriteCompleteEmailAddress = 2,
    WriteCompleteToEmailAddress = 4,
    WriteCompleteCcEmailAddress = 8,
    WriteCompleteBccEmailAddress = 16,
    RenderCalendarEvent = 32,
    HideExtraPrintHeader = 64,
    DisplayAsOutlook = 128,
    AddResourceHeader = 256,
    ConvertContentIdentifiers = 512,
    RetainUnsubscribeHeader = 1024,
    Default = WriteHeader,
}

public enum ResourceRenderingMode { None, EmbedIntoHtml, SaveToFile, SubstituteFromFile, DataURI, InlineDataUriBase64 }
