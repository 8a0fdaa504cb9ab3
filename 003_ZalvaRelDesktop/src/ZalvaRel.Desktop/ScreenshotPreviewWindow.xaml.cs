using System.Windows;

namespace ZalvaRel.Desktop;

// Shows one screenshot of the session at full size (opened by a double click in the screenshot list).
public partial class ScreenshotPreviewWindow : Window
{
    public ScreenshotPreviewWindow(ScreenshotFrameViewModel frame)
    {
        InitializeComponent();
        ShowFrame(frame);
    }

    public void ShowFrame(ScreenshotFrameViewModel frame)
    {
        DataContext = frame;
    }
}
