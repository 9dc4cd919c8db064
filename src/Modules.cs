using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;
using Google.Play.Games.DIUtils;

namespace Google.Draroro.Scoping
{
    /// Extension methods over all <see cref="IResolvable{TModule}"/>s.
    public static class Modules
    {
        /// Provides thread-static access to whatever ProgramStageScope is currently checked for activation.
        /// The ambient ProgramStageScope currently checked for activation on this thread or null if there is none.
        [ThreadStatic] static ProgramStageScope _checkedProgramStageScope1;

        /// Same as <see cref="_checkedProgramStageScope1"/> but for the secondary scope. 
        [ThreadStatic] static ProgramStageScope _checkedProgramStageScope2;

        /// A simple override that verifies whether the ProgramStageScopes related to the given module are
        /// active or not. This method is added to be able to quickly verify whether it's allowed to resolve
        /// a module in scopes of which is known to a caller that they're already active.
        ///
        /// The generics can't be inferred, so explicitly specify them,
        /// eg `Modules.CanResolve<ScopeOne, ScopeTwo>(myModule)`.
        ///
        /// <typeparam name="TProgramStageScope">
        /// The first ProgramStageScope the target module belongs to.
        /// </typeparam>
        /// <typeparam name="TProgramStageScope2">
        /// The second ProgramStageScope the target module belongs to.
        /// </typeparam>
        /// <returns>
        /// <c>true</c> if the module corresponding to the <paramref name="moduleResolvable"/> is resolvable
        /// in the current ProgramStageScopes; <c>false</c> otherwise.
        /// </returns>
        public static bool CanResolve<TProgramStageScope, TProgramStageScope2>(
            IResolvable<IModule<TProgramStageScope, TProgramStageScope2>> moduleResolvable)
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
            where TProgramStageScope2 : ProgramStageScope<TProgramStageScope2>, new()
            => ProgramStageScope<TProgramStageScope>.Instance.IsActive &&
                ProgramStageScope<TProgramStageScope2>.Instance.IsActive;

        /// <summary>
        /// A simple check that verifies whether the ProgramStageScope related to the given
        /// module is active before resolving the module.
        /// This method is added to be able to quickly verify whether it's allowed to resolve a module in a
        /// scope of which is known to a caller that it's already active.
        ///
        /// The generic can't be inferred, so explicitly specify it,
        /// eg `Modules.CanResolve<ScopeOne>(myModule)`.
        /// </summary>
        /// <typeparam name="TProgramStageScope">
        /// The ProgramStageScope of which is to be checked if the module that the caller intends to resolve is resolvable
        /// or not. This is to say, the module corresponding to the <paramref name="moduleResolvable"/> must be used in
        /// this ProgramStageScope.
        /// </typeparam>
        /// <returns>
        /// <c>true</c> if the module corresponding to the <paramref name="moduleResolvable"/> is resolvable in
        /// the current ProgramStageScope; <c>false</c> otherwise.
        /// </returns>
        public static bool CanResolve<TProgramStageScope>(
            IResolvable<IModule<TProgramStageScope>> moduleResolvable)
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
            => ProgramStageScope<TProgramStageScope>.Instance.IsActive;

        /// <summary>
        /// Tries to resolve a module synchronously. This avoids the overhead of asynchronous activation
        /// verification, synchronously failing instead if the ProgramStageScope of the module is not active.
        /// </summary>
        /// <param name="moduleResolvable">
        /// The ProgramStageScope-enclosed module that the caller is going to use.
        /// </param>
        /// <param name="sameModuleResolvable">
        /// The resolvable to the same module, typed as the module the caller wants to use.
        /// </param>
        /// <typeparam name="TModule">
        /// The type of the module <paramref name="sameModuleResolvable"/> resolves to.
        /// </typeparam>
        /// <typeparam name="TProgramStageScope">
        /// The ProgramStageScope the module belongs to, which must be active for the resolution to succeed.
        /// </typeparam>
        /// <param name="resolvedModule">
        /// On method success returns the resolved module; or the default value on failure.
        /// </param>
        /// <returns>
        /// <c>true</c> if the resolution was successful; <c>false</c> otherwise if the ProgramStageScope
        /// is not active, in which case <see cref="ResolveAsync{TModule, TProgramStageScope}"/>
        /// is to be used instead.
        /// </returns>
        public static bool TryResolve<TModule, TProgramStageScope>(
            IResolvable<IModule<TProgramStageScope>> moduleResolvable,
            IResolvable<TModule> sameModuleResolvable,
            out TModule resolvedModule)
            where TModule : IModule<TProgramStageScope>
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        {
            // Both arguments must be the very same resolvable; the first only ties the module to
            // its scope type, and the second carries the concrete module type that is returned.
            Require.NotNull(moduleResolvable);
            Require.True(moduleResolvable == sameModuleResolvable);

            var programStageScope = ProgramStageScope<TProgramStageScope>.Instance;
            // This never waits. A pending scope and an invalidated scope both return false here,
            // so the caller can't tell which one it met.
            if (!programStageScope.IsActive)
            {
                resolvedModule = default!;
                return false;
            }

            // While the using block runs, IsChecked reports this scope and its ancestors as
            // checked on this thread. Dispose restores the earlier pair, so nested resolutions
            // unwind correctly.
            using (Checked(programStageScope))
            {
                // Resolve runs inside the checked block, so any nested resolution it triggers sees
                // this scope as checked.
                resolvedModule = sameModuleResolvable.Resolve();
                return true;
            }
        }

        /// <summary>
        /// Resolves a module after waiting for both of its ProgramStageScopes to be activated.
        /// </summary>
        /// <typeparam name="TModule">
        /// The type of the module <paramref name="sameModuleResolvable"/> resolves to.
        /// </typeparam>
        /// <param name="moduleResolvable">
        /// The ProgramStageScope-enclosed <see cref="IModule"/>.
        /// </param>
        /// <param name="sameModuleResolvable">
        /// The resolvable to the same module, typed as the module the caller wants to use.
        /// </param>
        /// <typeparam name="TProgramStageScope">
        /// The first ProgramStageScope the module belongs to, which is waited for to be activated.
        /// </typeparam>
        /// <typeparam name="TProgramStageScope2">
        /// The second ProgramStageScope the module belongs to, which is also waited for to be activated.
        /// </typeparam>
        /// <param name="cancellationToken">
        /// A standard cancellation token, used to cancel the task if the guardian result should no longer be pursued.
        /// </param>
        /// <returns>
        /// Asynchronously returns the resolved module.
        /// </returns>
        public async static ValueTask<TModule> ResolveAsync<TModule, TProgramStageScope, TProgramStageScope2>(
            IResolvable<IModule<TProgramStageScope, TProgramStageScope2>> moduleResolvable,
            IResolvable<TModule> sameModuleResolvable,
            CancellationToken cancellationToken)
            where TModule : IModule<TProgramStageScope, TProgramStageScope2>
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
            where TProgramStageScope2 : ProgramStageScope<TProgramStageScope2>, new()
        {
            Require.NotNull(moduleResolvable);
            Require.True(moduleResolvable == sameModuleResolvable);

            // This fails fast on a token that is already cancelled, before any waiting starts.
            cancellationToken.ThrowIfCancellationRequested();
            // The two scopes are awaited one after the other, not together. A cancellation during
            // either wait ends the call without resolving anything.
            var scope = await WaitForProgramStageScopeActivationAsync<TProgramStageScope>(cancellationToken);
            var scope2 = await WaitForProgramStageScopeActivationAsync<TProgramStageScope2>(cancellationToken);

            // Checked is set up after the awaits, on whatever thread resumes the method. The
            // thread-static slots are never held across an await.
            using (Checked(scope, scope2))
            {
                return sameModuleResolvable.Resolve();
            }
        }

        /// <summary>
        /// Resolves a module after waiting for its ProgramStageScope to be activated.
        /// </summary>
        /// <typeparam name="TModule">
        /// The type of the module <paramref name="sameModuleResolvable"/> resolves to.
        /// </typeparam>
        /// <param name="moduleResolvable">
        /// The ProgramStageScope-enclosed <see cref="IModule"/>.
        /// </param>
        /// <param name="sameModuleResolvable">
        /// The resolvable to the same module, typed as the module the caller wants to use.
        /// </param>
        /// <typeparam name="TProgramStageScope">
        /// The ProgramStageScope the module belongs to, which is waited for to be activated.
        /// </typeparam>
        /// <param name="cancellationToken">
        /// A standard cancellation token, used to cancel the task if the guardian result should no longer be pursued.
        /// </param>
        /// <returns>
        /// Asynchronously returns the resolved module.
        /// </returns>
        public async static ValueTask<TModule> ResolveAsync<TModule, TProgramStageScope>(
            IResolvable<IModule<TProgramStageScope>> moduleResolvable,
            IResolvable<TModule> sameModuleResolvable,
            CancellationToken cancellationToken)
            where TModule : IModule<TProgramStageScope>
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        {
            // Same rule as the overloads above: both resolvables must be the same object.
            Require.NotNull(moduleResolvable);
            Require.True(moduleResolvable == sameModuleResolvable);

            cancellationToken.ThrowIfCancellationRequested();
            // If the scope is already active or invalidated, this returns at once without waiting.
            var programStageScope = await WaitForProgramStageScopeActivationAsync<TProgramStageScope>(cancellationToken);

            using (Checked(programStageScope))
            {
                return sameModuleResolvable.Resolve();
            }
        }

        /// <summary>
        /// Returns the ProgramStageScope of the given type, waiting asynchronously for its activation first
        /// if it is still pending.
        /// </summary>
        /// <typeparam name="TProgramStageScope">
        /// The ProgramStageScope to wait for.
        /// </typeparam>
        /// <param name="cancellationToken">
        /// A standard cancellation token, used to cancel the task if the guardian result should no longer be pursued.
        /// </param>
        /// <returns>
        /// Asynchronously returns the <see cref="ProgramStageScope"/> of the given
        /// <typeparamref name="TProgramStageScope"/> type once it's no longer pending.
        /// </returns>
        static async ValueTask<ProgramStageScope> WaitForProgramStageScopeActivationAsync<
            TProgramStageScope>(CancellationToken cancellationToken)
            where TProgramStageScope : ProgramStageScope<TProgramStageScope>, new()
        {
            var scope = ProgramStageScope<TProgramStageScope>.Instance;
            // Only a pending scope is waited for. An invalidated scope is returned as it is, and
            // the module is still resolved under Checked.
            if (scope.IsPending)
            {
                // WaitAsync abandons only this wait when the token is cancelled; the activation
                // itself carries on.
                await scope.WaitForActivationAsync().WaitAsync(cancellationToken);
            }
            return scope;
        }

        /// <summary>
        /// Given a ProgramStageScope, marks it as checked on the current thread. On dispose, the checked
        /// ProgramStageScopes will be restored to what they were upon entry.
        /// </summary>
        /// <param name="scope1">
        /// The ProgramStageScope, one of two, to permit accesses to.
        /// </param>
        /// <param name="scope2">
        /// The secondary ProgramStageScope, one of two, to permit accesses to; defaults to <c>null</c>
        /// if not used.
        /// </param>
        /// <returns>
        /// Disposable checked ProgramStageScope context.
        /// </returns>
        static CheckedProgramStageScopes Checked(ProgramStageScope scope1, ProgramStageScope scope2 = null!)
        {
            // The previous pair is captured before it is overwritten, so Dispose can put it back.
            // This is what lets Checked calls nest on one thread.
            var checkedScope = new CheckedProgramStageScopes(_checkedProgramStageScope1, _checkedProgramStageScope2);
            _checkedProgramStageScope1 = scope1;
            // When only one scope is given, the second slot is set to null. The outer scope's
            // second slot is therefore hidden until Dispose restores it.
            _checkedProgramStageScope2 = scope2;
            return checkedScope;
        }

        /// <summary>
        /// A scope counts as checked if it is either checked scope or one of their ancestors.
        /// Checking a child stage therefore also permits access to its parent stages.
        /// </summary>
        internal static bool IsChecked(ProgramStageScope programStageScope) =>
            IsChecked(programStageScope, _checkedProgramStageScope1) ||
            IsChecked(programStageScope, _checkedProgramStageScope2);

        static bool IsChecked(ProgramStageScope inputScope, ProgramStageScope? checkedScope)
        {
            var scope = checkedScope;
            while (scope != null)
            {
                // This compares references, which is enough because each stage type has a single
                // instance.
                if (inputScope == scope) { return true; }
                // The walk goes up through Parent links until it reaches the top level scope,
                // whose Parent is null.
                scope = scope.Parent;
            }
            return false;
        }

        /// <summary>
        /// The record's properties name the slots they restore; this attribute only silences an
        /// analyzer warning about those names.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberHidesStaticFromOuterClass")]
        readonly record struct CheckedProgramStageScopes(
            ProgramStageScope? PreviouslyCheckedScope1, ProgramStageScope? PreviouslyCheckedScope2) : IDisposable
        {
            public void Dispose()
            {
                // Restoring both slots together undoes one Checked call exactly, even when the
                // inner call left the second slot null.
                _checkedProgramStageScope1 = PreviouslyCheckedScope1;
                _checkedProgramStageScope2 = PreviouslyCheckedScope2;
            }
        }
    }
}
