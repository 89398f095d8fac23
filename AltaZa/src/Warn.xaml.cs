/*
 * A confirmation dialog: OK asks the main window to close and then closes itself, while Cancel
 * only closes the dialog.
 */
using System;
using System.Windows;

namespace AltaZa
{
    /// <summary>
    /// Warn.xaml 的交互逻辑: asks before sharing is turned off and the window is closed.
    /// </summary>
    public partial class Warn : Window
    {
        public Warn()
        {
            InitializeComponent();
        }

        public void setTitle(String title)
        {
            tb_title.Text = title;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure here is logged and the dialog still closes, so the user is not left
                // stuck in it.
                MainWindow.Current.CloseWindow();
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
