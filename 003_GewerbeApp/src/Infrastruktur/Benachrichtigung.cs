/*
 * Shows one short notice at a time and hides it four seconds after the latest Zeige call; a new
 * notice replaces the text and restarts the countdown.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Gewerbe.App.Infrastruktur
{
    public sealed partial class Benachrichtigung : ObservableObject
    {
        [ObservableProperty] private string _text = "";
        [ObservableProperty] private bool _sichtbar;

        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };

        public Benachrichtigung()
        {
            // Stopping inside the tick makes the timer fire once per notice.
            _timer.Tick += (_, _) => { Sichtbar = false; _timer.Stop(); };
        }

        public void Zeige(string text)
        {
            Text = text;
            Sichtbar = true;
            // Stop followed by Start restarts the four seconds, so a second notice 3 s after the
            // first still stays visible for the full time.
            _timer.Stop();
            _timer.Start();
        }
    }
}
