using Google.Draroro.Utils;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A simple helper base class for <see cref="IScopeInvalidationReason"/> objects, which we can
    /// safely use as singletons. For each user defined class which is a direct subclass of
    /// <see cref="SingletonReason{T}"/>, client code can access a singleton instance through
    /// <see cref="Instance"/>.
    /// </summary>
    public class SingletonReason<T> : IScopeInvalidationReason where T : SingletonReason<T>, new()
    {
        /// <summary>
        /// The single instance of <c>T</c>.
        /// </summary>
        public static T Instance { get; } = new T();

        /// <summary>
        /// Throws for a subclass of T or for a second instance, so Instance is the only object; the
        /// static initializer runs this while Instance is still null.
        /// </summary>
        protected SingletonReason()
        {
            Require.True(GetType() == typeof(T),
                $"{Namer.Name(GetType())} must be exactly {Namer.Name<T>()}");

            Require.True(Instance == null,
                $"Client code must not instantiate {Namer.Name<T>()}; " +
                $"use {Namer.Name<T>()}.{nameof(Instance)}");
        }

        /// <inheritdoc />
        public override string ToString() => Namer.Name<T>();
    }
}
