/*
 * Code-behind for the notes view; it only loads its markup.
 */
using Avalonia.Controls;

namespace VelleRen.Views;

public partial class NoteView : UserControl
{
    public NoteView()
    {
        InitializeComponent();
    }
}
