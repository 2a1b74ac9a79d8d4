using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Aspose.Email.Mapi;
using Microsoft.Playwright;

namespace VelleRen.Helpers;

/// <summary>
/// Prints a message to PDF: its HTML form (header block, then body, images as data URIs) is
/// rendered by Chromium through Playwright. The browser is the system's Chromium, from the
/// VELLEREN_CHROMIUM environment variable or /usr/bin/chromium; nothing is downloaded.
/// </summary>
public static class PdfHelper
{
    private static readonly string[] ChromiumArgs =
        ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"];

    /// <summary>Writes the PDF to <paramref name="pdfPath"/>.</summary>
    /// <param name="includeHeaders">Print the From/Sent/To/Cc/Subject block above the body.</param>
    /// <param name="fullAddresses">Show "Name &lt;address&gt;" in that block rather than names only.</param>
    public static async Task SaveAsPdfAsync(MapiMessage message, string pdfPath, bool includeHeaders, bool fullAddresses)
    {
        await using var file = new FileStream(pdfPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await SaveAsPdfAsync(message, file, pdfPath, CancellationToken.None, includeHeaders, fullAddresses);
    }

    /// <summary>Writes the PDF to <paramref name="output"/>; <paramref name="pdfPath"/> names it (only for messages).</summary>
    public static async Task SaveAsPdfAsync(MapiMessage message, Stream output, string pdfPath, CancellationToken token, bool includeHeaders, bool fullAddresses)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(output);
        var html = ToHtml(message, includeHeaders, fullAddresses);
        token.ThrowIfCancellationRequested();

        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            ExecutablePath = Environment.GetEnvironmentVariable("VELLEREN_CHROMIUM") is { Length: > 0 } path ? path : "/usr/bin/chromium",
            Headless = true,
            Args = ChromiumArgs,
        });
        var page = await browser.NewPageAsync();
        token.ThrowIfCancellationRequested();
        await page.SetContentAsync(html, new PageSetContentOptions { WaitUntil = WaitUntilState.Load });
        var pdf = await page.PdfAsync(new PagePdfOptions
        {
            Format = "A4",
            PrintBackground = true,
            Margin = new Margin { Top = "15mm", Bottom = "15mm", Left = "12mm", Right = "12mm" },
        });
        token.ThrowIfCancellationRequested();
        await output.WriteAsync(pdf, token);
        await output.FlushAsync(token);
    }

    /// <summary>The message as HTML through the same save path the HTML export uses.</summary>
    private static string ToHtml(MapiMessage message, bool includeHeaders, bool fullAddresses)
    {
        var format = includeHeaders ? HtmlFormatOptions.WriteHeader : HtmlFormatOptions.None;
        if (includeHeaders && fullAddresses)
            format |= HtmlFormatOptions.WriteCompleteEmailAddress | HtmlFormatOptions.WriteCompleteToEmailAddress | HtmlFormatOptions.WriteCompleteCcEmailAddress;
        using var ms = new MemoryStream();
        message.Save(ms, new HtmlSaveOptions { ResourceRenderingMode = ResourceRenderingMode.InlineDataUriBase64, HtmlFormatOptions = format });
        return System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, checked((int)ms.Length));
    }
}
