/*
 * Holds one side of an order preview and its load state for WPF binding. An instance starts
 * loading, and one Complete call stores the bitmap and raises change notices for both Preview and
 * IsLoading.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace CloudLabelPrinter.App.Models;

public sealed class OrderPreviewImage : INotifyPropertyChanged
{
    public OrderPreviewImage(string sideTitle, string sideKey, string previewUrl)
    {
        SideTitle = sideTitle;
        SideKey = sideKey;
        PreviewUrl = previewUrl;
        IsLoading = true;
    }

    public string SideTitle { get; }
    public string SideKey { get; }
    public string Label => SideTitle;
    internal string PreviewUrl { get; }

    public BitmapSource? Preview { get; private set; }

    public bool IsLoading { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null preview still ends loading, so a failed load shows as finished with no image.
    /// </summary>
    public void Complete(BitmapSource? preview)
    {
        Preview = preview;
        IsLoading = false;
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(IsLoading));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
