namespace BellaLio.App {
    public partial class App : global::Microsoft.UI.Xaml.Application {
        public static global::Microsoft.UI.Xaml.Window? MainWindowInstance { get; private set; }

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Uno answers "is there internet" by reaching this host; it is the app's own API host,
            // so a run against a local stand-in is not reported offline.
            global::Uno.WinRTFeatureConfiguration.NetworkInformation.ReachabilityHostname =
                new global::System.Uri(global::BellaLio.App.Services.AppServices.Config.ApiBaseUrl).Host;
            var window = new MainWindow();
            MainWindowInstance = window;
            window.Activate();
            window.CompleteStartup();
        }
    }
}
