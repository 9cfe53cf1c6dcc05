using com.sap.nw.nwbc.util.trace;
using System.Threading;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>
    /// The state that the runner hands to a task it runs.
    /// </summary>
    public class TaskState
    {
    }

    /// <summary>
    /// A task that the runner runs on the UI thread, with its state and data.
    /// </summary>
    public delegate void UiTask(TaskState state, object[] data);

    /// <summary>
    /// Runs tasks on the UI thread, given by its synchronization context.
    /// </summary>
    public class UiTaskRunner
    {
        private readonly SynchronizationContext _uiContext;

        public UiTaskRunner(SynchronizationContext uiContext)
        {
            _uiContext = uiContext;
        }

        /// <summary>
        /// Traces the description and returns at once; after delayMs the task runs on the UI thread.
        /// </summary>
        public void BeginRun(UiTask task, int delayMs, string description)
        {
            Log.Verbose(description);
            Task.Delay(delayMs).ContinueWith(delay => _uiContext.Post(unused => task(new TaskState(), new object[0]), null));
        }
    }
}
