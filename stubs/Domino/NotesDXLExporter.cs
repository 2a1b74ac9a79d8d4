// Stand-in for the Notes client's COM type NotesDXLExporter: exports a document of a database
// read from a DXL file as its stored <document> element.
#nullable enable
using System.Xml.Linq;

namespace Domino;

public class NotesDXLExporter
{
    /// <summary>Pictures are stored as gif/png/jpeg already, so there is nothing to convert.</summary>
    public bool ConvertNotesbitmapsToGIF { get; set; }

    /// <summary>The same flag under the spelling the dynamic callers use.</summary>
    public bool ConvertNotesBitmapsToGIF
    {
        get => ConvertNotesbitmapsToGIF;
        set => ConvertNotesbitmapsToGIF = value;
    }

    public bool OutputDOCTYPE { get; set; } = true;

    /// <summary>The document's &lt;document&gt; element as DXL text in the default namespace http://www.lotus.com/dxl.</summary>
    public string Export(NotesDocument doc) =>
        (OutputDOCTYPE ? "<!DOCTYPE document SYSTEM 'xmlschemas/domino_12_0_2.dtd'>\n" : "")
        + doc.Element.ToString(SaveOptions.DisableFormatting);
}
