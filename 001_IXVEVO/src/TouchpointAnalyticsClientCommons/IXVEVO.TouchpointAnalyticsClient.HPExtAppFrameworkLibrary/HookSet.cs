using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.HPExtAppFrameworkLibrary
{
    /// <summary>
    /// The attached hooks of one kind; a hook attached twice runs once. Invoking runs each hook's delegate
    /// with the arguments and gives their results; the exception of a hook is thrown as its own.
    /// </summary>
    internal sealed class HookSet<T> where T : class
    {
        private readonly List<T> _hooks = new List<T>();
        private readonly Func<T, Delegate> _delegate;

        public HookSet(Func<T, Delegate> hookDelegate)
        {
            _delegate = hookDelegate;
        }

        public void Attach(T hook)
        {
            lock (_hooks)
            {
                if (hook != null && !_hooks.Contains(hook)) _hooks.Add(hook);
            }
        }

        public void Detach(T hook)
        {
            lock (_hooks) _hooks.Remove(hook);
        }

        public List<object> Invoke(params object[] args)
        {
            T[] hooks;
            lock (_hooks) hooks = _hooks.ToArray();
            var results = new List<object>();
            foreach (T hook in hooks)
            {
                try
                {
                    results.Add(_delegate(hook)?.DynamicInvoke(args));
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
            }
            return results;
        }
    }

    internal static class HookResults
    {
        public static bool AllTrue(this List<object> results) => results.Count > 0 && results.All(r => r is bool b && b);
    }
}
