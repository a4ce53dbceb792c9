/*
 * Base class whose static state, a 5000 ms timeout and a lock object, is shared by every derived
 * class. The static constructor creates the lock before any member of a derived type can be used.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Implements the client of the named pipe IPC IWrapper
    /// </summary>
    internal class CoreNamedPipeClientWrapper
    {
        #region Constants 

        protected static readonly int NAMED_PIPE_TIMEOUT = 5000;

        #endregion

        #region Fields

        private static readonly ILog LOG = LogManager.GetLogger(typeof(CoreNamedPipeClientWrapper));

        /// <summary>
        /// Protected and static, so every instance of every derived class sees the same lock
        /// object.
        /// </summary>
        protected static readonly object _clientConnectionStatusLock = null;

        #endregion

        #region Constructors

        static CoreNamedPipeClientWrapper()
        {
            _clientConnectionStatusLock = new object();
        }

        #endregion
    }
}
