/*
 * Walks a generated resource tree depth first and hands each resource to the subclass's
 * ProcessResource, saving non-null results through the options callback. One Random, seeded from
 * the root URI's hash, is threaded through the whole walk, so the generated tree depends on visit
 * order. Object IDs and the saved-result count are instance counters updated with Interlocked. A
 * positive MaxResultCount stops the walk once that many results are saved.
 */
using System;
using System.Linq;
using System.Threading;

namespace welvanix.technologies.core.simulators
{
    /// <summary>
    ///     Simulates <see cref="TResult" />s.
    /// </summary>
    public abstract class ResourceSimulator<TOptions, TResult> where TOptions : ResourceOptions<TResult>
    {
        private readonly ValueSimulator valueSimulator = new ValueSimulator();
        private long nextObjectId;
        private long resultObjectCount;

        protected abstract TResult ProcessResource(string resourceUri,
            int parentId,
            int objectId,
            int depth,
            string[] toArray,
            Random random,
            TOptions options);

        private Func<string, string, string> CombineUri { get; }

        protected ResourceSimulator(Func<string, string, string> combineUri,
            long nextObjectId = 0,
            long resultObjectCount = 0)
        {
            CombineUri = combineUri;
            this.nextObjectId = nextObjectId;
            this.resultObjectCount = resultObjectCount;
        }

        /// <summary>
        /// Returns how many IDs have been handed out, which counts every visited resource,
        /// including those that produced no result; the options argument is not used.
        /// </summary>
        public long GetResourceTraversedCount(TOptions options)
        {
            return Interlocked.Read(ref nextObjectId);
        }

        public void TraverseResourceTree(string rootResourceUri, TOptions options)
        {
            // The root gets parent ID 0 and depth 1, and its ID is one more than the starting
            // counter, so 1 by default.
            traverseResourceTree(rootResourceUri, new Random(rootResourceUri.GetHashCode()), 0, 1, options);
        }

        private void traverseResourceTree(string resourceUri, Random random, int parentId, int depth, TOptions options)
        {
            // A MaxResultCount of zero or less disables the limit; otherwise the walk stops before
            // assigning an ID once the cap is reached.
            if (Interlocked.Read(ref resultObjectCount) >= options.MaxResultCount && options.MaxResultCount > 0)
            {
                return;
            }

            var id = (int) Interlocked.Increment(ref nextObjectId);
            var children = new System.Collections.Generic.HashSet<string>();
            // The root always gets exactly MaxWidth children because Next(MaxWidth) is below
            // MaxWidth, while deeper resources get 0 to MaxWidth - 1; with MaxWidth 4 the root has
            // 4 children and the others 0 to 3.
            var childrenCount = Math.Max(random.Next(options.MaxWidth), depth == 1 ? options.MaxWidth : 0);
            for (var i = 0; i < childrenCount; i++)
            {
                string childUri;
                do
                {
                    // Names are regenerated until the set accepts them, so sibling URIs never
                    // collide.
                    childUri = CombineUri(resourceUri, valueSimulator.GenerateText(random));
                } while (!children.Add(childUri));
            }

            // Children are generated before processing so ProcessResource knows whether the
            // resource has any, even when they will not be visited.
            var result = ProcessResource(resourceUri, parentId, id, depth, children.ToArray(), random, options);
            if (result != null)
            {
                options.SaveOneResult(result);
                // Reaching the cap on this save also skips this resource's children.
                if (Interlocked.Increment(ref resultObjectCount) >= options.MaxResultCount &&
                    options.MaxResultCount > 0)
                {
                    return;
                }
            }

            // Children are visited while depth is at most MaxDepth, so resources reach depth
            // MaxDepth + 1; with MaxDepth 2, depths 1 to 3 are visited.
            if (depth <= options.MaxDepth)
            {
                foreach (var child in children)
                {
                    traverseResourceTree(child, random, id, depth + 1, options);
                }
            }
        }
    }
}
