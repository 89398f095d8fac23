/*
 * Calls InitializeComponent, then shuts the application down immediately.
 */
using System.Windows;

namespace IcsOn {
	public partial class MainWindow : Window {
		public MainWindow() {
			InitializeComponent();
			Application.Current.Shutdown();
		}
	}
}
