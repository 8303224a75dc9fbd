// Stand-in for the analytics server's client, which is not rebuilt here: each event is written to
// the ILogger instead of being sent.
using fenteVan;
using Lannolio.UpdateService.Logger;
using Service.Helpers;

namespace Service.Analytic
{
    public class AnalyticClient : IAnalyticClient
    {
        public void SendDownloadInfo(string action, MediaItem item)
        {
            IoCContainer.IoC.Resolve<ILogger>().Info("Analytic", action, item.ID + " " + item.Status);
        }
    }
}
