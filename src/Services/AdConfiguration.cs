/*
 * Data shapes for ad settings: a global switch that defaults to on, plus optional top and bottom
 * slots, each with its own switch, type, content and click link.
 */
namespace TorrentClient.Services
{
    public class AdConfiguration
    {
        public bool Enabled { get; set; } = true;

        public AdSlot? Top { get; set; }

        public AdSlot? Bottom { get; set; }
    }

    public class AdSlot
    {
        public bool Enabled { get; set; }

        public string Type { get; set; } = string.Empty;

        public string Content { get; set; } = string.Empty;

        public string ClickUrl { get; set; } = string.Empty;
    }
}
