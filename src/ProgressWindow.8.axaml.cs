/*
 * Exports one MAPI message to disk. It first builds a target path from the chosen naming pattern,
 * using the subject, the sender address and the delivery time. It then picks a writer by the
 * lowercased format. The msg, emlx, html, mhtml and eml formats go through the library's Save with
 * format-specific options, rtf renders HTML in memory and converts it, and pdf streams through a
 * helper. Every branch passes the path through AppendFileNumberIfExists before writing.
 */
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Html2OpenRtf;
using VelleRen.ViewModels;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelleRen;

public partial class ProgressWindow : Avalonia.Controls.Window
{
	private async Task ExportMessage(MapiMessage message, string folderPath, string exportFormat, string namingConvention)
	{
		string name = SanitizeFileName(message.Subject, 30);
		// A null sender becomes empty, so the sender-based patterns then produce an empty "[]"
		// part.
		string sender = ToFileNamePart(message.SenderEmailAddress ?? "");
		// The lowercased format is both the file extension and the key of the second switch, so
		// "PDF" selects the pdf branch and gives a ".pdf" file.
		string prefix = exportFormat.ToLower() ?? "";
		string fileName = name;
		// Each case joins folderPath with a pattern, e.g. the "Subject" case with name "Report"
		// and format "pdf" yields folderPath/Report.pdf.
		switch (namingConvention)
		{
			case "Subject":
				fileName = Path.Combine(folderPath, $"{name}.{prefix}");
				break;
			case "Subject+Date(YYYY-MM-DD)":
				fileName = Path.Combine(folderPath, $"{name} ({message.DeliveryTime:yyyy-MM-dd}).{prefix}");
				break;
			case "Subject+Date(DD-MM-YYYY)":
				fileName = Path.Combine(folderPath, $"{name} ({message.DeliveryTime:dd-MM-yyyy}).{prefix}");
				break;
			case "Date(YYYY-MM-DD)+Subject":
				fileName = Path.Combine(folderPath, $"({message.DeliveryTime:yyyy-MM-dd}) {name}.{prefix}");
				break;
			case "Date(DD-MM-YYYY)+Subject":
				fileName = Path.Combine(folderPath, $"({message.DeliveryTime:dd-MM-yyyy}) {name}.{prefix}");
				break;
			case "From+Subject+Date(DD-MM-YYYY)":
				fileName = Path.Combine(folderPath, $"[{sender}] {name} ({message.DeliveryTime:dd-MM-yyyy}).{prefix}");
				break;
			case "From+Subject+Date(YYYY-MM-DD)":
				fileName = Path.Combine(folderPath, $"[{sender}] {name} ({message.DeliveryTime:yyyy-MM-dd}).{prefix}");
				break;
			case "Date(DD-MM-YYYY)+From+Subject":
				fileName = Path.Combine(folderPath, $"({message.DeliveryTime:dd-MM-yyyy}) [{sender}] {name}.{prefix}");
				break;
			case "Date(YYYY-MM-DD)+From+Subject":
				fileName = Path.Combine(folderPath, $"({message.DeliveryTime:yyyy-MM-dd}) [{sender}] {name}.{prefix}");
				break;
			// The "N" format gives 32 hex digits without hyphens, while the default case uses the
			// hyphenated form, so an unrecognised convention still gets a unique name.
			case "Unique Id":
				fileName = Path.Combine(folderPath, $"{Guid.NewGuid():N}.{prefix}");
				break;
			default:
				fileName = Path.Combine(folderPath, $"{Guid.NewGuid()}.{prefix}");
				break;
		}

		switch (prefix)
		{
			case "msg":
				message.Save(AppendFileNumberIfExists(fileName, ""), Aspose.Email.SaveOptions.DefaultMsg);
				break;
			case "emlx":
				message.Save(AppendFileNumberIfExists(fileName, ""), Aspose.Email.SaveOptions.DefaultEmlx);
				break;
			case "html":
				var htmlOptions = new Aspose.Email.HtmlSaveOptions
				{
					ResourceRenderingMode = Aspose.Email.ResourceRenderingMode.InlineDataUriBase64,
					HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.Default | Aspose.Email.HtmlFormatOptions.AddEmailHeaders
				};
				message.Save(AppendFileNumberIfExists(fileName, ""), htmlOptions);
				break;
			case "mhtml":
				var mhtmlOptions = new Aspose.Email.MhtSaveOptions
				{
					MhtFormatOptions = Aspose.Email.MhtFormatOptions.Default |
								   Aspose.Email.MhtFormatOptions.AddResourceHeader |
								   Aspose.Email.MhtFormatOptions.ConvertContentIdentifiers |
								   Aspose.Email.MhtFormatOptions.RetainUnsubscribeHeader,
					PreserveOriginalDate = true,
					SaveAttachments = true
				};
				message.Save(AppendFileNumberIfExists(fileName, ""), mhtmlOptions);
				break;
			case "rtf":
				using (var stream = new MemoryStream())
				{
					var htmlOption = new Aspose.Email.HtmlSaveOptions
					{
						ResourceRenderingMode = Aspose.Email.ResourceRenderingMode.InlineDataUriBase64,
						HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.Default | Aspose.Email.HtmlFormatOptions.AddEmailHeaders
					};
					message.Save(stream, htmlOption);
					// GetBuffer can return an array longer than the written data, so Length bounds
					// the decode, and checked throws OverflowException above int.MaxValue bytes.
					string htmlContent = System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
					// Each CR and each LF is replaced separately, so a CRLF pair becomes two
					// consecutive breaks.
					htmlContent = htmlContent.Replace("<br>", "<br/>").Replace("\r", "<br/>").Replace("\n", "<br/>");

					var rtfBytes = HtmlToRtfConverter.ConvertHtmlToRtf(htmlContent);

					string rtfContent = rtfBytes;
					await File.WriteAllTextAsync(AppendFileNumberIfExists(fileName, ""), rtfContent);
				}
				break;
			case "pdf":
				string combinedFileName = AppendFileNumberIfExists(fileName, "");
				// FileMode.Create truncates an existing file, and FileShare.None keeps other
				// openers out until the stream is disposed.
				await using (var fileStream = new FileStream(combinedFileName, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					await Helpers.PdfHelper.SaveAsPdfAsync(message, fileStream, combinedFileName, CancellationToken.None, true, false);
					await fileStream.FlushAsync();
				}
				break;
			default:
				// Any other format, including "eml", is saved as EML under the computed extension.
				message.Save(AppendFileNumberIfExists(fileName, ""), Aspose.Email.SaveOptions.DefaultEml);
				break;
		}
	}

	/// <summary>
	/// Splitting on invalid characters and rejoining with "_" replaces each such character with one
	/// underscore, so "a/b" becomes "a_b", and empty input stays empty.
	/// </summary>
	private static string ToFileNamePart(string value)
	{
		return string.Join("_", value.Split(Path.GetInvalidFileNameChars()));
	}
}
