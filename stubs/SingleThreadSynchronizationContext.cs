// Stand-in for Shaman.Runtime's single-thread context: hands on to Nito.AsyncEx's AsyncContext,
// which runs the delegate and its continuations on the calling thread and rethrows what it throws.
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Shaman.Runtime
{
    public static class SingleThreadSynchronizationContext
    {
        public static void Run(Func<Task> action)
        {
            AsyncContext.Run(action);
        }
    }
}
