// Stand-in for the Notes client's COM type NotesEmbeddedObject, reading a <file> element of a
// DXL $FILE item: <file name="..."><filedata>BASE64</filedata></file>.
#nullable enable
using System.Xml.Linq;

namespace Domino;

public class NotesEmbeddedObject
{
    private readonly string data;

    internal NotesEmbeddedObject(XElement file)
    {
        Name = (string?)file.Attribute("name") ?? "";
        data = (string?)file.Element(Dxl.Ns + "filedata") ?? "";
    }

    public string Name { get; }

    /// <summary>Writes the decoded file to <paramref name="path"/>, replacing any file there.</summary>
    public void ExtractFile(string path) => File.WriteAllBytes(path, Convert.FromBase64String(data));
}
