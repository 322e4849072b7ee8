/*
 * The app's Shell, whose layout comes from its XAML through InitializeComponent.
 */
namespace MauiApp6
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
