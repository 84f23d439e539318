using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Dalnerex.DTOs;
using Dalnerex.Library.Downloader;

namespace Dalnerex.Controls;

public partial class RssFeedControl : UserControl
{
    private readonly IDownloaderService _downloaderService;

    public RssFeedControl()
    {
        InitializeComponent();

        // XAML builds this control through the parameterless constructor, so the service comes
        // from the container, as in Submenu_Popup.
        _downloaderService = ((App)Application.Current).Services.GetRequiredService<IDownloaderService>();
    }

    /// <summary>
    /// Replaces what is shown. Each inner list is one feed; an empty list shows nothing.
    /// </summary>
    public void ShowItems(List<List<RssItem>> feeds)
    {
        FeedsList.ItemsSource = feeds;
    }

    private async void Image_Loaded(object sender, RoutedEventArgs e)
    {
        var image = (Image)sender;
        if (image.DataContext is not RssItem { ImageUrl: { } imageUrl })
            return;

        try
        {
            image.Source = await _downloaderService.DownloadImage(imageUrl);
        }
        catch (Exception ex)
        {
            // An image that cannot be loaded leaves its place empty; the item still shows.
            Debug.WriteLine($"Failed to load news image {imageUrl}: {ex.Message}");
        }
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is RssItem item && !string.IsNullOrWhiteSpace(item.Link))
        {
            var startInfo = new ProcessStartInfo(item.Link)
            {
                UseShellExecute = true
            };
            using (Process.Start(startInfo))
            {
            }
        }
    }
}
