// The host's part of the start: Android would launch the app's main activity; the host stand-in does it here.
namespace Launcher
{
    static class Program
    {
        static int Main()
        {
            return Android.App.Host.Run(typeof(FendaZa.Droid.MainActivity).Assembly, System.Console.In, System.Console.Out);
        }
    }
}
