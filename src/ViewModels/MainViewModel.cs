/*
 * The root view model: it holds the window title, the selected page index and a status line as
 * notifying properties. It also exposes the per-page view models it receives through its
 * constructor, so views can bind to each page.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelneRia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string title = "葫芦电脑工具";

    [ObservableProperty]
    private int selectedPageIndex;

    [ObservableProperty]
    private string statusMessage = "就绪";

    public SystemCleanViewModel SystemCleanVM { get; }
    public SoftwareManagerViewModel SoftwareManagerVM { get; }
    public AdBlockViewModel AdBlockVM { get; }
    public ArchiveViewModel ArchiveVM { get; }
    public PdfViewModel PdfVM { get; }
    public WallpaperViewModel WallpaperVM { get; }
    public MainViewModel(
        SystemCleanViewModel systemCleanVM,
        SoftwareManagerViewModel softwareManagerVM,
        AdBlockViewModel adBlockVM,
        ArchiveViewModel archiveVM,
        PdfViewModel pdfVM,
        WallpaperViewModel wallpaperVM)
    {
        SystemCleanVM = systemCleanVM;
        SoftwareManagerVM = softwareManagerVM;
        AdBlockVM = adBlockVM;
        ArchiveVM = archiveVM;
        PdfVM = pdfVM;
        WallpaperVM = wallpaperVM;
    }
}
