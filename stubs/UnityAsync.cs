// Stand-in for the UnityAsync package: awaiting the next frame, which the host releases.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityAsync
{
    public static class Await
    {
        private static List<TaskCompletionSource<bool>> waiters = new List<TaskCompletionSource<bool>>();

        public static Task NextUpdate()
        {
            var waiter = new TaskCompletionSource<bool>();
            waiters.Add(waiter);
            return waiter.Task;
        }

        // Called by the host once a frame; waiters added while these run wait for the next frame.
        public static int ReleaseWaiters()
        {
            List<TaskCompletionSource<bool>> released = waiters;
            waiters = new List<TaskCompletionSource<bool>>();
            foreach (TaskCompletionSource<bool> waiter in released)
            {
                waiter.SetResult(true);
            }
            return released.Count;
        }
    }
}
