namespace SelneRia.Services;

public interface IPdfService
{
    Task<string> ExtractTextAsync(string pdfPath);
    Task MergeAsync(List<string> pdfPaths, string outputPath);
    Task SplitAsync(string pdfPath, string outputDir, int pagesPerFile);
    Task CompressAsync(string pdfPath, string outputPath);
    Task ConvertToImagesAsync(string pdfPath, string outputDir);
    Task WordToPdfAsync(string wordPath, string outputPath);
    Task AddWatermarkAsync(string pdfPath, string outputPath, string watermarkText);
}
