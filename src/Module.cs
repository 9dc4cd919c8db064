using System;
using System.Collections.Generic;
using System.Linq;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    // Convenience base class for purely bookkeeping modules
    // which only hold other scopes, meant for simplifying shutdown of scoped DI containers (which usually
    // hold a call stack of ScopeHosted scopes resulting from injection via constructors or similar)
    public abstract class Module : Scope, IDisposable, IIsModule
    {
        /// <summary>
        /// Modules start in the pending stage and become active only through one of the activation
        /// methods below.
        /// </summary>
        protected Module(string name = null)
            : base(name, ScopeLifeStage.Pending)
        {
            
        }
        
        // A module is a convenient way to set up a scope, that only acts as a guardian of other scopes
        // but does not dependency inject anything, and is purely concerned with hosting other scopes.
        //
        // The underlying job of any module is to encapsulate a relatively simple call to AdoptInternal(...),
        // optionally with guardians passed to this.
        protected void ActivateAfter(params IIsModule?[] dependencies)
        {
            ActivateAfter(dependencies.AsEnumerable());
        }
        
        /// <summary>
        /// Null dependencies are kept as null entries in the guardian array given to the top level
        /// scope.
        /// </summary>
        protected void ActivateAfter(IEnumerable<IIsModule?> dependencies)
        {
            // The module is passed both as the adopted scope and as the last argument, so it takes
            // part in its own adoption.
            TopLevelScope.Instance.AdoptInternal(this,
                dependencies.Select(d => d?.AsModule()).ToArray<Scope>(),
                this);
        }

        protected void ActivateAsTopLevel()
        {
            // Null guardians: the module depends only on the top level scope.
            TopLevelScope.Instance.AdoptInternal(this, null, this);
        }

        public Module AsModule() => this;

        /// <summary>
        /// Disposing a module invalidates it, which is how a group of scopes gets shut down
        /// together.
        /// </summary>
        void IDisposable.Dispose() => Invalidate();
    }
}
