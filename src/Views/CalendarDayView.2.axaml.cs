/*
 * Creates a canvas that stretches horizontally to serve as a day's drawing surface.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace VelleRen.Views
{
    public partial class CalendarDayView : UserControl
    {
        private static Canvas BuildDayCanvas()
        {
            var canvas = new Canvas();
            // Template priority lets a later local assignment of HorizontalAlignment override this
            // stretch default.
            canvas.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            return canvas;
        }
    }
}
