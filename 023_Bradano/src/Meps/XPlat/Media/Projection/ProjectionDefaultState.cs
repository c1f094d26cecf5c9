/*
 * Signals the default state; Source is null, and every Default or ProjectionId read creates a new
 * value.
 */
using System;
using System.Reactive.Subjects;

namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <inheritdoc />
    internal class ProjectionDefaultState : IProjectionMediaSource
    {
        public static ProjectionDefaultState Default => new ProjectionDefaultState();

        public object Source => null;

        public Guid ProjectionId => Guid.NewGuid();
    }
}
