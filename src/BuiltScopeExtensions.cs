/*
 * Ties a built scope's lifetime to a caller's CancellationToken, so that cancelling the token
 * invalidates the scope with a ScopeOperationCanceled reason unless the scope was already
 * invalidated on its own.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping;

public static class BuiltScopeExtensions
{
    public static TBuiltScope WithCancellation<TBuiltScope>(this TBuiltScope builtScope, CancellationToken cancellationToken)
        where TBuiltScope
        : BuiltScope
    {
        // A token that can never cancel, or a scope that is already invalidated, needs no watcher,
        // so the scope is returned unchanged.
        if (!cancellationToken.CanBeCanceled
            || builtScope.IsInvalidated)
        {
            return builtScope;
        }

#pragma warning disable CS4014 // Call is not awaited, execution of the current method continues.
        // The watcher runs in the background while the same scope is returned at once for
        // chaining.
        WaitForCancellationAsync(builtScope, cancellationToken);
#pragma warning restore CS4014

        return builtScope;
    }

    private static async Task WaitForCancellationAsync<TScope>(IAdopted<TScope> adopted, CancellationToken cancellationToken)
        where TScope
        : class, IScope
    {
        // The linked token fires on either scope invalidation or caller cancellation, so the
        // watcher also finishes when the scope ends by itself.
        using var linkedTokenSource = LinkedCancellationToken.Create(adopted.Scope.InvalidationToken, cancellationToken);

        try
        {
            // The infinite delay only waits on the linked token, and its cancellation exception is
            // expected and swallowed.
            await Task
                .Delay(Timeout.InfiniteTimeSpan, linkedTokenSource.Token)
            ;
        }
        catch (OperationCanceledException)
        {
            // Called cancellationToken or the LinkedCancellationToken may be canceled.
        }

        // If the calling thread did cancel,
        if (cancellationToken.IsCancellationRequested
            // and the adopted scope was not independently invalidated,
            && !adopted.Scope.IsInvalidated)
        {
            // invalidate the builtScope.
            adopted.Invalidate(new ScopeOperationCanceled(cancellationToken));
        }
    }
}
