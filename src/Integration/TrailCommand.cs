/*
 * The console command "footpath" joins the debug functions. Alone it reports the cell's zones, the
 * grass and the prints at the local player; "wear W [R]" sets wear in a disc of R cells around the
 * player and "days D" moves the owned zones' clocks on. Anything else answers with the usage line.
 */
using System.Globalization;
using Footpath.Game;

namespace Footpath.Integration
{
    internal static class TrailCommand
    {
        private const string Usage = "Aufruf: footpath | footpath wear W [R] | footpath days D";

        public static void Register()
        {
            new Terminal.ConsoleCommand("footpath", "Trampelpfade am Spieler anzeigen oder ändern", Run);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var pos = player.transform.position;
            var a = args.Args;
            int radius = 1;
            if (a.Length == 1)
            {
                args.Context.AddString(TrailZone.DebugInfo(pos));
                args.Context.AddString(GrassLayer.DebugBlades(pos, 2f));
                args.Context.AddString(TrailMarks.DebugState());
            }
            else if (a[1] == "wear" && a.Length <= 4 && Number(a, 2, out float wear) && (a.Length == 3 || int.TryParse(a[3], out radius)))
            {
                int count = TrailZone.DebugSetWear(pos, wear, radius);
                // The prints follow at once rather than at their next scheduled rebuild.
                TrailMarks.Refresh();
                args.Context.AddString($"Abnutzung {wear:0.00} in {count} Punkten gesetzt.");
            }
            else if (a[1] == "days" && a.Length == 3 && Number(a, 2, out float days))
            {
                int zones = TrailZone.DebugAdvanceDays(days);
                TrailMarks.Refresh();
                args.Context.AddString($"{zones} Zonen um {days:0.##} Tage weitergestellt.");
            }
            else args.Context.AddString(Usage);
        }

        private static bool Number(string[] args, int index, out float value)
        {
            value = 0f;
            return index < args.Length && float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
