using Avalonia.Controls;
using VelleRen.ViewModels;

namespace VelleRen.Views;

public partial class MailView : UserControl
{
    /// <summary>Loads the next page when the message list is scrolled to its end.</summary>
    private void ListView_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is ScrollViewer scroll && e.OffsetDelta.Y > 0
            && scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 1
            && DataContext is MailViewModel viewModel && !viewModel.IsLoading)
            viewModel.LoadMoreCommandCommand.Execute(null);
    }
}
