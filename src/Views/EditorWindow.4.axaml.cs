using Avalonia.Controls;

namespace RefDrop.Views
{
    public partial class EditorWindow : Window
    {
    }
}
