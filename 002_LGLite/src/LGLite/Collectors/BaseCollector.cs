/*
 * Runs a subclass's Collect on a task that starts at once and turns any exception into a logged
 * error. Each collector's task therefore completes with either a result or null and never faults.
 * Callers can start several collectors together but must treat a null result as a failed
 * collector.
 */
using Daybreak.Core;
using System.Threading.Tasks;

namespace LGLite.Collectors
{
    public abstract class BaseCollector
    {
        protected abstract CollectorResult Collect(Flags flags);
        public abstract string Description { get; }

        public Task<CollectorResult> Run(Flags flags)
        {
            var task = new Task<CollectorResult>(() =>
            {
                var result = default(CollectorResult);
                Lumberjack.Log(Lumberjack.Severity.Verbose, $"Gathering {Description}... ");
                try
                {
                    result = Collect(flags);
                    Lumberjack.Log(Lumberjack.Severity.Verbose, $"Gathering {Description}... Done");
                }
                catch (System.Exception ex)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Gathering {Description} failed: {ex.ToString()}");
                }

                return result;
            });

            task.Start();
            
            return task;
        }
    }
}
