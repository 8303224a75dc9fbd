using System.Collections.Generic;
using System.Linq;

namespace fenteVan
{
    public class MediaManager
    {
        public readonly object ItemsLock = new object();

        public List<MediaItem> Items { get; } = new List<MediaItem>();

        /// <summary>
        /// The ID of an item of this addon that is downloading or processing, else null.
        /// </summary>
        public string GetActiveItem(string addonId)
        {
            return Items.FirstOrDefault(i => i.MediaRequest.AddonId == addonId
                && (i.Status == MediaItemStatus.Downloading || i.Status == MediaItemStatus.Processing))?.ID;
        }
    }
}
