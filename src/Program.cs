using Uno.UI.Hosting;

namespace BellaLio.App {
    public static class Program {
        [global::System.STAThread]
        public static void Main(string[] args)
        {
            UnoPlatformHostBuilder.Create()
                .App(() => new App())
                .UseX11()
                .Build()
                .Run();
        }
    }
}
