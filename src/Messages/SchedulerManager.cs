namespace LorraRex.Messages
{
    /// <summary>
    /// Kinds of the unfinished tasks that SendMessageManager saves until the server has them.
    /// </summary>
    internal class SchedulerManager
    {
        public enum TaskChildTypeSub
        {
            IMMEDIATE_TASK_DELETE_CHAT = 1
        }
    }
}
