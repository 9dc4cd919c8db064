using System;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{

// An exception representing that there no value could be loaded/created because the source invalidated in the meantime.
public class ScopeInvalidatedException : OperationCanceledException
{
    public IScope Scope { get; }

    /// <summary>
    /// Reads through the scope, so these values reflect its state when read, not when thrown.
    /// </summary>
    public IScope Guardian => Scope.InvalidationGuardian;
    public ScopeInvalidatedAt Timing => Scope.InvalidationTiming;
    public bool WasActive => Scope.WasActive;
    
    public object FindInvalidationReason() => Scope.FindInvalidationReason();
    
    /// <summary>
    /// The message must not be empty, and the scope's invalidation token becomes the cancellation
    /// token.
    /// </summary>
    internal ScopeInvalidatedException(string message, Scope scope, Exception innerException = null) 
    : base(message: Check.NotEmpty(message), innerException: innerException, 
        token: Check.NotNull(scope).InvalidationToken)
    {
        Scope = scope;
    }
}
}
