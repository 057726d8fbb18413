// Stand-in for the 2008 preview of Parallel Extensions, which no package registry serves: only
// the two forms of System.Threading.Parallel.ForEach that Analyser calls, and ParallelState, each
// handing the loop on to System.Threading.Tasks.Parallel.
using System.Collections.Generic;

namespace System.Threading
{
    public static class Parallel
    {
        public static void ForEach<TSource>(IEnumerable<TSource> source, Action<TSource> body)
        {
            Tasks.Parallel.ForEach(source, body);
        }

        /// <summary>
        /// threadLocalInit runs once on each worker thread; body sees that thread's value as
        /// state.ThreadLocalState, together with the item and its index in source.
        /// </summary>
        public static void ForEach<TSource, TLocal>(IEnumerable<TSource> source, Func<TLocal> threadLocalInit, Action<TSource, long, ParallelState<TLocal>> body)
        {
            Tasks.Parallel.ForEach(source, threadLocalInit, (item, loopState, index, local) =>
            {
                var state = new ParallelState<TLocal>() { ThreadLocalState = local };
                body(item, index, state);
                return state.ThreadLocalState;
            }, local => { });
        }
    }

    public class ParallelState<TLocal>
    {
        public TLocal ThreadLocalState { get; set; }
    }
}
