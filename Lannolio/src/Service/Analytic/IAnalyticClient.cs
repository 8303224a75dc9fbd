/*
 * Reports one download event, given as an action name and the item it concerns.
 */
using fenteVan;

namespace Service.Analytic
{
    public interface IAnalyticClient
    {
        void SendDownloadInfo(string action, MediaItem item);
    }
}
