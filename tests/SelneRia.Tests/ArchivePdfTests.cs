/*
 * Tests ArchiveService and PdfService on files built inside the test. For archives it checks
 * compressing to zip and 7z, listing, extracting, refusing an empty source, and refusing an entry
 * that points outside the target folder. For PDFs it checks text extraction, splitting into
 * chunks, merging, compressing, watermarking, rendering pages to images and converting Word to
 * PDF. Input PDFs come from MakePdf, and page counts are read back through PdfSharpCore's
 * PdfReader.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using SelneRia.Services;
using Xunit;

namespace SelneRia.Tests;

/// <summary>Archives and PDF tools.</summary>
public class ArchivePdfTests
{
    [Fact]
    public async Task Archive_CompressListExtract_RoundTrip()
    {
        var src = TestEnvironment.NewDir("src");
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "beta");
        var zip = Path.Combine(TestEnvironment.NewDir("zip"), "out.zip");
        var service = new ArchiveService();

        // SyncProgress reports inline, so last holds the final value, 100, when CompressAsync
        // returns. A Progress<T> posts its reports and could still be pending at the assert.
        double last = 0;
        await service.CompressAsync(src, zip, ArchiveFormat.Zip, new SyncProgress<double>(p => last = p));
        Assert.Equal(100, last);

        var entries = await service.ListContentsAsync(zip);
        // Entry names are bare file names, so sub/b.txt lists as "b.txt". Directory entries are
        // filtered out before comparing.
        Assert.Equal(new[] { "a.txt", "b.txt" }, entries.Where(e => !e.IsDirectory).Select(e => e.Name).Order());

        var dest = TestEnvironment.NewDir("dest");
        await service.ExtractAsync(zip, dest, new Progress<double>());
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));

        var sevenZip = Path.ChangeExtension(zip, ".7z");
        // The same source is packed as 7z, and the nested file must survive the round trip with
        // its folder.
        await service.CompressAsync(src, sevenZip, ArchiveFormat.SevenZip, new Progress<double>());
        var dest7z = TestEnvironment.NewDir("dest7z");
        await service.ExtractAsync(sevenZip, dest7z, new Progress<double>());
        Assert.Equal("beta", File.ReadAllText(Path.Combine(dest7z, "sub", "b.txt")));

        // An empty source folder is refused with InvalidOperationException rather than producing
        // an empty archive.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.CompressAsync(TestEnvironment.NewDir("empty"), zip + "2", ArchiveFormat.Zip, new Progress<double>()));
    }

    [Fact]
    public async Task Archive_EntryEscapingTheTargetFolder_IsRefused()
    {
        var dest = TestEnvironment.NewDir("dest");
        // A sibling folder whose name starts with the target's name: a plain prefix check lets it through.
        var entry = $"../{Path.GetFileName(dest)}x/escaped.txt";
        var zip = Path.Combine(TestEnvironment.NewDir("evil"), "evil.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry(entry).Open()))
            w.Write("x");

        // The refusal surfaces as SharpCompress's ExtractionException with the offending entry in
        // the message, and nothing is written to the sibling folder.
        var ex = await Assert.ThrowsAsync<SharpCompress.Common.ExtractionException>(
            () => new ArchiveService().ExtractAsync(zip, dest, new Progress<double>()));
        Assert.Equal("压缩包条目路径超出解压目录：" + entry, ex.Message);
        Assert.False(File.Exists(Path.Combine(dest + "x", "escaped.txt")));
    }

    /// <summary>
    /// Each text becomes one page, drawn at (60, 80) in 14-point DejaVu Sans, so the page count
    /// equals the number of texts.
    /// </summary>
    private static string MakePdf(string dir, string name, params string[] pageTexts)
    {
        var doc = new PdfDocument();
        foreach (var text in pageTexts)
        {
            var page = doc.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawString(text, new XFont("DejaVu Sans", 14), XBrushes.Black, 60, 80);
        }
        var path = Path.Combine(dir, name);
        doc.Save(path);
        return path;
    }

    private static int Pages(string path) => PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount;

    [Fact]
    public async Task Pdf_ExtractText_AndSplitIntoChunks()
    {
        var dir = TestEnvironment.NewDir("pdf");
        var pdf = MakePdf(dir, "in.pdf", "First page", "Second page", "Third page");
        var service = new PdfService();

        var text = await service.ExtractTextAsync(pdf);
        Assert.Contains("First page", text);
        Assert.Contains("Third page", text);

        var outDir = Path.Combine(dir, "split");
        // A chunk size of 2 over 3 pages gives split_1 with 2 pages and split_2 with the remaining
        // 1.
        await service.SplitAsync(pdf, outDir, 2);
        Assert.Equal(new[] { "split_1.pdf", "split_2.pdf" }, Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
        Assert.Equal(2, Pages(Path.Combine(outDir, "split_1.pdf")));
        Assert.Equal(1, Pages(Path.Combine(outDir, "split_2.pdf")));
    }

    [Fact]
    public async Task Pdf_MergeCompressWatermarkImagesAndWord()
    {
        var dir = TestEnvironment.NewDir("pdf");
        var a = MakePdf(dir, "a.pdf", "A1", "A2");
        var b = MakePdf(dir, "b.pdf", "B1");
        var service = new PdfService();

        var merged = Path.Combine(dir, "merged.pdf");
        // Merging 2 pages and 1 page must give 3 pages in all.
        await service.MergeAsync(new List<string> { a, b }, merged);
        Assert.Equal(3, Pages(merged));

        var compressed = Path.Combine(dir, "small.pdf");
        await service.CompressAsync(merged, compressed);
        Assert.Equal(3, Pages(compressed));

        var marked = Path.Combine(dir, "marked.pdf");
        await service.AddWatermarkAsync(a, marked, "CONFIDENTIAL");
        // The input has 2 pages, so seeing the mark twice in the extracted text shows it is drawn
        // as text once on each page.
        Assert.Equal(2, Regex.Count(await service.ExtractTextAsync(marked), "CONFIDENTIAL"));

        var images = Path.Combine(dir, "img");
        // Rendering yields one PNG per page, numbered from 1.
        await service.ConvertToImagesAsync(merged, images);
        Assert.Equal(new[] { "page_1.png", "page_2.png", "page_3.png" }, Directory.GetFiles(images).Select(Path.GetFileName).Order());

        var docx = Path.Combine(dir, "report.docx");
        // The using block disposes the package, so the .docx is saved to disk before
        // WordToPdfAsync reads it.
        using (var word = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Quarterly report"))),
                new Paragraph(new Run(new Text("All good")))));
        }
        var fromWord = Path.Combine(dir, "report.pdf");
        await service.WordToPdfAsync(docx, fromWord);
        // Each paragraph on its own line.
        Assert.Equal(new[] { "Quarterly report", "All good" },
            (await service.ExtractTextAsync(fromWord)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
