using System.Threading.Tasks;

namespace QuaveBex.utils
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without being awaited; a fault is observed so it is not rethrown.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
