/*
 * Queues calls to public static methods, each named by a partial type name and a method name, and
 * runs them in arrival order on the single thread the static constructor starts. AddItem only
 * enqueues and returns at once. The worker blocks on the shared queue, resolves each type and
 * invokes the method by reflection. A failure is logged, and the loop goes on to the next item.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using cyviRix.Framework.Util;
using Framework.Activation;

namespace cyviRix.Framework.Service
{
    /// <summary>
    /// Calls static methods, named by type and method, one after another on a background thread.
    /// </summary>
    public static class ASyncNeoTasks
    {
        private static readonly BlockingCollection<Tuple<string, string, object[]>> _queue = new BlockingCollection<Tuple<string, string, object[]>>();

        static ASyncNeoTasks()
        {
            // A background thread does not keep the process alive, so items still queued when the
            // process exits may never run.
            new Thread(Run) { IsBackground = true, Name = "ASyncNeoTasks" }.Start();
        }

        public static void AddItem(string typeName, string methodName, object[] parameters)
        {
            _queue.Add(Tuple.Create(typeName, methodName, parameters));
        }

        private static void Run()
        {
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    Type type = TypeResolver.GetTypeWithPartialName(item.Item1, true);
                    // InvokeMember picks the overload from the count and types of the stored
                    // arguments; a null array stands for a method with no parameters.
                    type.InvokeMember(item.Item2, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, item.Item3);
                }
                catch (Exception e)
                {
                    Logging.LogException(string.Format("ASyncNeoTasks: {0}.{1} failed", item.Item1, item.Item2), e);
                }
            }
        }
    }
}
