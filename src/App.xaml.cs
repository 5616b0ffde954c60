using System.Windows;

namespace ScreenPeaker {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
