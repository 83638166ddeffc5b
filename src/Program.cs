using System.Diagnostics;
using System.Threading;

namespace ShamrockSaver
{
    // The start: the settings, the renderer and one show plan, then frames from the wall
    // clock until the process is stopped, as a screensaver runs until its user comes back.
    static class Program
    {
        static void Main()
        {
            Settings st = new Settings();
            Renderer view = new Renderer();
            Choreo choreo = new Choreo(view.Aspect, st);
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                double t = clock.Elapsed.TotalSeconds;
                Pose[] poses; float swoop;
                int n = choreo.Evaluate(t, out poses, out swoop);
                view.Frame(t, poses, n, choreo.Kind, choreo.Palette(t), swoop);
                Thread.Sleep(40);
            }
        }
    }
}
