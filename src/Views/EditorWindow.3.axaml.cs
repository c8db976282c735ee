using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using RefDrop.Services;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using PointerEventArgs = Avalonia.Input.PointerEventArgs;

namespace RefDrop.Views;

public partial class EditorWindow : Window
{
}
