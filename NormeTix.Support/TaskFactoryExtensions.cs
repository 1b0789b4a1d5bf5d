/*
 * Runs an action once every given task has finished and every given wait handle is signaled. The
 * inputs are sorted into tasks and wait handles. The work runs as a continuation of the tasks, or
 * as a newly started task when there are none, and it blocks there on the handles before calling
 * the action with the copied argument array.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NormeTix.Support
{
    public static class TaskFactoryExtensions
    {
        public static void ContinueWhenAll(this TaskFactory taskFactory, IEnumerable waitableObjects, Action<object[]> action)
        {
            // Turns the sequence into an array so it is enumerated only once, then uses the array
            // overload.
            ContinueWhenAll(taskFactory, waitableObjects.Cast<object>().ToArray(), action);
        }

        public static void ContinueWhenAll(this TaskFactory taskFactory, object[] waitableObjects, Action<object[]> action)
        {
            var tasks = new System.Collections.Generic.List<Task>();
            var waitHandles = new System.Collections.Generic.List<WaitHandle>();

            // Copies the array so that replacing elements of the caller's array later does not
            // change what the action receives.
            var args = (object[])waitableObjects.Clone();

            foreach (var waitableObject in args)
            {
                // Nulls are skipped here but stay in args, so the action still sees them at their
                // original positions.
                if (waitableObject == null)
                    continue;
                if (waitableObject is Task)
                {
                    tasks.Add((Task)waitableObject);
                }
                else if (waitableObject is WaitHandle)
                {
                    waitHandles.Add((WaitHandle)waitableObject);
                }
                else
                    throw new InvalidOperationException(
                        "Cannot understand one of the arguments for ContinueWhenAll");
            }

            var waitHandlesArray = waitHandles.ToArray();
            var tasksArray = tasks.ToArray();
            if (tasksArray.Length > 0)
            {
                taskFactory.ContinueWhenAll(tasksArray, t =>
                {
                    if (waitHandlesArray.Length > 0)
                    {
                        // WaitAll blocks this worker thread until all handles are signaled.
                        WaitHandle.WaitAll(waitHandlesArray);
                    }

                    if (action != null) action(args);
                });
            }
            else
            {
                taskFactory.StartNew(() =>
                {
                    if (waitHandlesArray.Length > 0)
                    {
                        WaitHandle.WaitAll(waitHandlesArray);
                    }

                    if (action != null) action(args);
                });
            }
        }
    }
}
