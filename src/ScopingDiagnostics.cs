using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A diagnostics information class which contains profiling helper functions for any.NET
    /// application using the Scope service.
    /// </summary>
    public static class ScopingDiagnostics
    {
        /// <summary>
        /// Generates ScopeDiagnosticInfo and stores it in _scopeInfos.
        /// </summary>
        /// <param name="scope">
        /// The scope for which diagnostic information is gathered.
        /// </param>
        internal static void OnScopeCreated(IScope scope)
        {
            // Every hook returns early when disabled, so no entries are made; scopes created while
            // disabled stay untracked even after enabling.
            if (!IsEnabled) return;
            _scopeInfos.Add(scope, new ScopeDiagnosticInfo(scope));
        }

        /// <summary>
        /// Gets scope profile data from _scopeInfos and populates it.
        /// </summary>
        /// <param name="scope">
        /// The scope for which diagnostic information is gathered.
        /// </param>
        internal static void OnScopeActivated(IScope scope)
        {
            if (!IsEnabled) return;

            // A scope created while diagnostics were off has no entry and is silently skipped
            // here.
            if (_scopeInfos.TryGetValue(scope, out var scopeInfo))
            {
                var activationCompletedTime = DateTime.UtcNow;
                // Duration is only recorded when a start time was set elsewhere; otherwise it
                // stays unset.
                if (scopeInfo.ActivationStartTime.HasValue)
                {
                    scopeInfo.ActivationDuration = activationCompletedTime - scopeInfo.ActivationStartTime;
                }
            }
        }

        /// <summary>
        /// Gets scope profile data from _scopeInfos and populates invalidation start time.
        /// </summary>
        /// <param name="scope">
        /// The scope for which diagnostic information is gathered.
        /// </param>
        internal static void OnScopeInvalidationStarted(IScope scope)
        {
            if (!IsEnabled) return;

            if (_scopeInfos.TryGetValue(scope, out var scopeInfo))
            {
                scopeInfo.InvalidationStartTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Removes the terminated scope from the _scopeInfos.
        /// </summary>
        /// <param name="scope">
        /// The scope for which diagnostic information is gathered.
        /// </param>
        internal static void OnScopeInvalidationCompleted(IScope scope)
        {
            if (!IsEnabled) return;

            if (_scopeInfos.TryGetValue(scope, out var scopeInfo))
            {
                var invalidationCompletedTime = DateTime.UtcNow;
                // If invalidation started while disabled, no start time exists and no duration is
                // recorded, but the entry is still removed.
                if (scopeInfo.InvalidationStartTime.HasValue)
                {
                    scopeInfo.InvalidationDuration = invalidationCompletedTime - scopeInfo.InvalidationStartTime;
                }
            }

            // Removes the entry even when no start time was recorded, so finished scopes stop
            // showing in GetCurrentScopes.
            _scopeInfos.Remove(scope);
        }

        /// <summary>
        /// Populates dependents and guardians in the diagnosticInfo object of the given scope.
        /// </summary>
        internal static void OnGuardianAdded(IScope scope, IScope guardian)
        {
            if (!IsEnabled) return;

            // Links are only made when both scopes are tracked; otherwise nothing is recorded,
            // with no error.
            if (_scopeInfos.TryGetValue(scope, out var dependentScopeInfo) &&
                _scopeInfos.TryGetValue(guardian, out var guardianScopeInfo))
            {
                dependentScopeInfo.AddGuardian(guardian, guardianScopeInfo);
                guardianScopeInfo.DependentDictionary.Set(scope, dependentScopeInfo);
            }
        }

        /// <summary>
        /// Records one module against its single program stage; the second stage slot is null.
        /// </summary>
        internal static void Register<T>(Module<T> module) where T : ProgramStageScope<T>, new()
        {
            if (!IsEnabled) return;
            AddModule(module, new ModuleDiagnosticInfo(
                module.Name,
                ProgramStageScope<T>.Instance,
                null));
        }

        internal static void Register<T, T2>(Module<T, T2> module) where T : ProgramStageScope<T>, new() where T2 : ProgramStageScope<T2>, new()
        {
            if (!IsEnabled) return;
            AddModule(module, new ModuleDiagnosticInfo(
                module.Name,
                ProgramStageScope<T>.Instance,
                ProgramStageScope<T2>.Instance));
        }

        /// <summary>
        /// A weak dictionary of active scopes and their diagnostic information as key-value pairs.
        /// </summary>
        static readonly EnumerableWeakDictionary<IScope, ScopeDiagnosticInfo> _scopeInfos = new();

        /// <summary>
        /// Weakly keyed, so entries do not keep modules or scopes alive.
        /// </summary>
        static readonly EnumerableWeakDictionary<ScopeHost, ModuleDiagnosticInfo> _modules = new();

        /// <summary>
        /// If this property is false, none of the scope traces or data will be recorded or
        /// outputted by the Scope service. This is done to avoid performance penalty.
        /// </summary>
        public static bool IsEnabled { get; set; } = false;

        /// <summary>
        /// For use in global state setup/teardown for testing, where confusion with previously or
        /// concurrently-running tests would upset <see cref="Register{T}"/>.
        /// </summary>
        public static void ClearForTesting()
        {
            // Clears regardless of IsEnabled, so tests can reset state even with diagnostics off.
            _scopeInfos.Clear();
            _modules.Clear();
        }

        static void AddModule(ScopeHost module, ModuleDiagnosticInfo info)
        {
            // Set overwrites, so registering the same module twice keeps only the latest info.
            _modules.Set(module, info);
        }

        /// <summary>
        /// Gets the current scopes and its life duration.
        /// </summary>
        /// <returns>
        /// A collection of ScopeDiagnostic data.
        /// </returns>
        public static IEnumerable<ScopeDiagnosticInfo> GetCurrentScopes()
        {
            // When disabled, returns empty even if entries were gathered while enabled.
            if (!IsEnabled) return Enumerable.Empty<ScopeDiagnosticInfo>();
            return _scopeInfos.GetValues();
        }

        public static IEnumerable<ModuleDiagnosticInfo> GetCurrentModules()
        {
            if (!IsEnabled) return Enumerable.Empty<ModuleDiagnosticInfo>();
            return _modules.GetValues();
        }
    }
}
