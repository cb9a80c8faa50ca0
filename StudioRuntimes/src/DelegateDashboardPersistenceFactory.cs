/*
 * Adapts a caller-supplied async callback into an IDashboardPersistenceFactory: each Create call
 * passes the team id to the callback and returns its typed result as the interface.
 */
using System;
using System.Threading.Tasks;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard.Persistence;

namespace StudioRuntimes
{
    public class DelegateDashboardPersistenceFactory<T>
        : IDashboardPersistenceFactory
        where T : IDashboardPersistence
    {
        public delegate Task<T> CreateCallback(
            TeamId teamId
        );

        private readonly CreateCallback _callback;

        public DelegateDashboardPersistenceFactory(
            CreateCallback callback
        )
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        /// <summary>
        /// The await is needed because Task&lt;T&gt; cannot be returned as
        /// Task&lt;IDashboardPersistence&gt;; Task is not covariant.
        /// </summary>
        public async Task<IDashboardPersistence> Create(
            TeamId teamId
        ) =>
            await _callback(teamId);
    }
}
