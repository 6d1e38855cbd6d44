using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GifConverter
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        public ErrorWindow()
        {
            InitializeComponent();
        }

        private void GridDragWindowArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so dragging this strip is the only way to move
            // it. DragMove throws unless the left button is down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
