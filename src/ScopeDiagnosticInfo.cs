/*
 * Records diagnostic details for one scope without keeping it reachable. The name and activation
 * start are captured at construction. Life stage, host name and invalidation reason are read
 * through a weak reference on each access. Guardian and dependent entries are kept in dictionaries
 * keyed by scope.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping {
    public sealed class ScopeDiagnosticInfo {
        private readonly WeakReference<IScope> _scopeRef;

        public string Name { get; }

        /// <summary>
        /// Once the scope has been collected, this reports Invalidated instead of failing. The
        /// other live properties fall back to null in the same case.
        /// </summary>
        public ScopeLifeStage LifeStage
            => _scopeRef.TryGetTarget(out var scope) ? scope.LifeStage : ScopeLifeStage.Invalidated;

        public string HostName
            => _scopeRef.TryGetTarget(out var scope) ? scope.Host?.Name : null;

        public DateTime? ActivationStartTime { get; }
        /// <summary>
        /// These have internal setters and stay null until assigned within the assembly.
        /// </summary>
        public DateTime? InvalidationStartTime { get; internal set; }
        public TimeSpan? ActivationDuration { get; internal set; }
        public TimeSpan? InvalidationDuration { get; internal set; }

        public string InvalidationReason
            => _scopeRef.TryGetTarget(out var scope) ? scope.FindInvalidationReason()?.ToString() : null;

        public IEnumerable<ScopeDiagnosticInfo> Guardians => _guardians.GetValues();
        private readonly EnumerableWeakDictionary<IScope, ScopeDiagnosticInfo> _guardians = new EnumerableWeakDictionary<IScope, ScopeDiagnosticInfo>();
        internal void AddGuardian(IScope guardian, ScopeDiagnosticInfo guardianInfo) => _guardians.Set(guardian, guardianInfo);

        internal readonly EnumerableWeakDictionary<IScope, ScopeDiagnosticInfo> DependentDictionary = new EnumerableWeakDictionary<IScope, ScopeDiagnosticInfo>();
        public IEnumerable<ScopeDiagnosticInfo> Dependents => DependentDictionary.GetValues();

        public ScopeDiagnosticInfo(IScope scope) {
            _scopeRef = new WeakReference<IScope>(scope);
            Name = scope.Name;
            // UTC time taken at construction, so activation is counted from when this info object
            // is created.
            ActivationStartTime = DateTime.UtcNow;
        }
    }
}
