/*
 * Defines enums for content kinds, numeric item types and export formats.
 */
namespace VelleRen.Helpers
{
    /// <summary>
    /// Unknown is zero, so a default NotesContentType value reads as Unknown.
    /// </summary>
    public enum NotesContentType
    {
        Unknown,
        RichText,
        Mime,
        PlainText,
        Html,
        Rfc822
    }

    public enum NotesItemType
    {
        RichText = 1,
        Html = 21,
        MimePart = 25,
        Attachment = 1084,
        Text = 1280,
        Rfc822Text = 1282
    }

    public enum ExportOptions
    {
        PST,
        MSG,
        EML,
        EMLX,
        HTML,
        MHTML,
        SingleMBOX,
        SeparateMBOX
    }
}
