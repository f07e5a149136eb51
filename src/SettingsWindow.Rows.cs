/*
 * Holds plain data types nested in the settings window: a stream choice and a monitor choice, each
 * pairing an identifier with display text, plus a per-monitor row; every string starts empty
 * rather than null.
 */
using System.Windows;

namespace DesktopStream
{
    public partial class SettingsWindow : Window
    {
        public sealed class StreamChoice
        {
            public string Id { get; init; } = "";
            public string Name { get; init; } = "";
        }

        public sealed class MonitorChoice
        {
            public string DeviceName { get; init; } = "";
            public string Label { get; init; } = "";
        }

        public sealed class MonitorRow
        {
            public string Label { get; init; } = "";
            public bool Primary { get; init; }
            public string DeviceName { get; init; } = "";
            public string Geometry { get; init; } = "";
            /// <summary>
            /// Only this property and StreamId have setters, so they alone can change after a row
            /// is created; the descriptive fields above are fixed at initialization.
            /// </summary>
            public bool FollowGlobal { get; set; } = true;
            public string StreamId { get; set; } = "";
        }
    }
}
