/*
 * Main window whose button handler asks for a folder and opens a new stream player window on the
 * chosen path.
 */
using System.Windows;
using Microsoft.Win32;

namespace Stem_Splitter
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OpenStreamPlayer_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            // A cancelled dialog returns false or null, so no player window opens.
            if (dialog.ShowDialog(this) != true) return;
            new StreamPlayerWindow(dialog.FolderName).Show();
        }
    }
}
