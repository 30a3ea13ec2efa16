/*
 * Provides PDF utilities built on several libraries. PdfPig extracts text, and PdfSharpCore
 * merges, splits, recompresses and watermarks files and lays Word paragraphs into new documents.
 * DocumentFormat.OpenXml reads Word files, and PDFtoImage with SkiaSharp renders pages to PNG.
 * Each method runs its synchronous work inside Task.Run, so errors such as a missing or unreadable
 * file surface when the returned task is awaited. The methods share no state, and inputs opened
 * with using are released when each lambda finishes.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace SelneRia.Services;

public class PdfService : IPdfService
{
    public Task<string> ExtractTextAsync(string pdfPath)
    {
        return Task.Run(() =>
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
            var sb = new System.Text.StringBuilder();
            foreach (var page in document.GetPages())
            {
                var text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page);
                // Each page's text is followed by an extra blank line, so page breaks show as
                // empty lines in the result.
                sb.AppendLine(text);
                sb.AppendLine();
            }
            return sb.ToString();
        });
    }

    public Task MergeAsync(List<string> pdfPaths, string outputPath)
    {
        return Task.Run(() =>
        {
            // Pages are appended in list order, so the order of pdfPaths decides the order of
            // pages in the merged file.
            var outputDocument = new PdfDocument();
            foreach (var path in pdfPaths)
            {
                // Import mode is what allows this file's pages to be copied into the new document.
                using var inputDocument = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                for (var i = 0; i < inputDocument.PageCount; i++)
                {
                    outputDocument.AddPage(inputDocument.Pages[i]);
                }
            }
            // Nothing is written until every input has been read, so a bad path faults the task
            // before the output file exists.
            outputDocument.Save(outputPath);
        });
    }

    public Task SplitAsync(string pdfPath, string outputDir, int pagesPerFile)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(outputDir);
            using var inputDocument = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            var fileIndex = 1;
            PdfDocument? outputDocument = null;
            for (var i = 0; i < inputDocument.PageCount; i++)
            {
                // A new chunk starts every pagesPerFile pages, and the previous chunk is saved
                // first. With 10 pages and 4 per file this writes split_1 (pages 1–4), split_2
                // (5–8) and split_3 (9–10). pagesPerFile must be positive, since 0 makes the
                // modulo throw.
                if (i % pagesPerFile == 0)
                {
                    if (outputDocument != null)
                    {
                        outputDocument.Save(Path.Combine(outputDir, $"split_{fileIndex}.pdf"));
                        fileIndex++;
                    }
                    outputDocument = new PdfDocument();
                }
                outputDocument!.AddPage(inputDocument.Pages[i]);
            }
            // Saves the last chunk, which the loop never reaches; an input with no pages leaves
            // this null and writes no file.
            if (outputDocument != null)
            {
                outputDocument.Save(Path.Combine(outputDir, $"split_{fileIndex}.pdf"));
            }
        });
    }

    public Task CompressAsync(string pdfPath, string outputPath)
    {
        return Task.Run(() =>
        {
            using var inputDocument = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            // Pages are copied into a fresh document so the output can be written with
            // content-stream compression switched on.
            var outputDocument = new PdfDocument();
            foreach (var page in inputDocument.Pages)
            {
                outputDocument.AddPage(page);
            }
            // Must be set before Save, since compression is applied while content streams are
            // written.
            outputDocument.Options.CompressContentStreams = true;
            outputDocument.Save(outputPath);
        });
    }

    public Task ConvertToImagesAsync(string pdfPath, string outputDir)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(outputDir);
            using var stream = File.OpenRead(pdfPath);
            var options = new PDFtoImage.RenderOptions { Dpi = 150 };
            // ToList renders every page at 150 DPI before any file is written, so all bitmaps are
            // held at once.
            var images = PDFtoImage.Conversion.ToImages(stream, false, null, options).ToList();
            var index = 1;
            foreach (var bitmap in images)
            {
                // Each bitmap is disposed right after encoding; File.Create overwrites existing
                // page_N.png files, numbered from 1.
                using var bmp = bitmap;
                using var output = File.Create(Path.Combine(outputDir, $"page_{index}.png"));
                bmp.Encode(output, SkiaSharp.SKEncodedImageFormat.Png, 100);
                index++;
            }
        });
    }

    public Task WordToPdfAsync(string wordPath, string outputPath)
    {
        return Task.Run(() =>
        {
            // Opened read-only; a document with no body throws InvalidOperationException.
            using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(wordPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null)
                throw new InvalidOperationException("无法读取 Word 文档内容");
            
            var pdfDocument = new PdfDocument();
            var page = pdfDocument.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            var font = new XFont("SimHei", 12);
            var brush = XBrushes.Black;
            var y = 50;
            var lineHeight = 20;
            
            // Only paragraphs that are direct children of the body are taken, so text inside
            // tables is not drawn; whitespace-only paragraphs are skipped.
            foreach (var p in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var text = p.InnerText;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Each paragraph becomes a single unwrapped line at x = 50, 20 points below
                    // the previous one.
                    gfx.DrawString(text, font, brush, 50, y);
                    y += lineHeight;
                    // For a page 842 points tall the limit is 792, so lines at y = 50 through 790
                    // fit (38 per page) and the next one starts a new page at y = 50.
                    if (y > page.Height - 50)
                    {
                        page = pdfDocument.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        y = 50;
                    }
                }
            }
            
            pdfDocument.Save(outputPath);
        });
    }

    public Task AddWatermarkAsync(string pdfPath, string outputPath, string watermarkText)
    {
        return Task.Run(() =>
        {
            // Modify mode edits the loaded pages in place; the result goes to outputPath.
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
            var font = new XFont("SimHei", 30, XFontStyle.Bold);
            // Alpha 45 out of 255 makes the gray text mostly transparent.
            var brush = new XSolidBrush(XColor.FromArgb(45, 110, 110, 110));
            
            foreach (var page in document.Pages)
            {
                // Disposing gfx at the end of each iteration finishes that page's drawing before
                // the next page is opened.
                using var gfx = XGraphics.FromPdfPage(page);
                var size = gfx.MeasureString(watermarkText, font);
                var x = page.Width / 2;
                var y = page.Height / 2;
                
                // Rotates -45 degrees around the page centre; the half-size offset then puts the
                // middle of the text on that centre.
                gfx.RotateAtTransform(-45, new XPoint(x, y));
                gfx.DrawString(watermarkText, font, brush, new XPoint(x - size.Width / 2, y - size.Height / 2), XStringFormats.TopLeft);
            }
            
            document.Save(outputPath);
        });
    }
}
