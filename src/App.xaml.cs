using MauiApp6.Data;
using System.Net.NetworkInformation;

namespace MauiApp6
{
    public partial class App : Application
    {
        private readonly string _dbPath;

        public App(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;
            // Forces the light theme, so the device's dark mode setting does not change the app's
            // colors.
            Current.UserAppTheme = AppTheme.Light;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new AppShell());
        }
        
    }
}
