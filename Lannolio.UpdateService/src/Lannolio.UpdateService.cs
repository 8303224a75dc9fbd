/*
 * Runs a Windows service whose background loop calls ServiceUpdater.Process about once a minute
 * until it is stopped. OnStart builds the logger, the updater and the cancellation source, then
 * starts the loop, and OnStop cancels it and waits for the loop to end. RunInConsole drives the
 * same OnStart and OnStop pair from a console window.
 */
using Lannolio.UpdateService.Logger;
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Threading;

namespace Lannolio.UpdateService
{
    public partial class LannolioUpdateService : ServiceBase
    {
        private ServiceUpdater _updater;
        private ILogger logger;
        private Task<Task> mainTask;
        private CancellationTokenSource cancellationTokenSource;

        public LannolioUpdateService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            logger = new Logger.Logger();
            _updater = new ServiceUpdater(logger);
            cancellationTokenSource = new CancellationTokenSource();
            // The task is created cold and started here. The outer task finishes at the async
            // body's first await, so OnStop has to unwrap it to reach the loop itself.
            mainTask = UpdaterTask();
            mainTask.Start();
        }

        private Task<Task> UpdaterTask()
        {
            // The async body is the inner task, which OnStop waits for.
            return new Task<Task>(async () =>
            {

                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        // Process runs on a pool thread. Any exception it throws, such as a failed
                        // extraction, is logged below and the loop keeps polling.
                        await Task.Factory.StartNew(() =>
                        {
                            _updater.Process();
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.Exception("UpdateThread", ex);
                    }

                    try
                    {
                        // Cancelling the token ends this wait early. The swallowed
                        // TaskCanceledException lets the while check see the request and leave the
                        // loop.
                        await Task.Delay(60000, cancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }

            });
        }

        protected override void OnStop()
        {
            cancellationTokenSource.Cancel();
            // Blocks until the loop ends, including any Process call already under way, such as a
            // full stop, replace and start cycle.
            mainTask.Unwrap().Wait();
        }

        public void RunInConsole(string[] args)
        {
            Console.WriteLine("Service starting...");
            OnStart(args);
            Console.WriteLine("Service started. Press any key to stop.");
            Console.ReadLine();
            Console.WriteLine("Service stopping...");
            OnStop();
            Console.WriteLine("Service stopped. Closing in 5 seconds.");
            Thread.Sleep(5000);
        }
    }
}
