namespace BellaLio.App {
    public partial class App : global::Microsoft.UI.Xaml.Application {
        public static global::Microsoft.UI.Xaml.Window? MainWindowInstance { get; private set; }

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            var window = new MainWindow();
            MainWindowInstance = window;
            window.Activate();
            window.CompleteStartup();
        }
    }
}
