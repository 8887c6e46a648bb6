/*
 * Keeps a named, typed value registered with a ConfigSync, raising ValueChanged each time the
 * boxed value is assigned. The base constructor registers the value with the ConfigSync and
 * records whether this side is the source of truth, updating that on each SourceOfTruthChanged
 * event. The generic subclass casts the boxed value to T and routes local assignments: the owner
 * writes the shared value, while any other side only stores LocalBaseValue.
 */
using System;
using JetBrains.Annotations;

namespace ServerSync
{
    internal abstract class CustomSyncedValueBase
    {
        public object? LocalBaseValue;
        public event Action? ValueChanged;
        public readonly string Identifier;
        public readonly Type Type;
        private object? boxedValue;
        protected bool localIsOwner;

        public object? BoxedValue
        {
            get => boxedValue;
            // Fires even when the new value equals the old one, since no comparison is made.
            set
            {
                boxedValue = value;
                ValueChanged?.Invoke();
            }
        }

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
        {
            this.Identifier = identifier;
            Type = type;
            configSync.AddCustomValue(this);
            localIsOwner = configSync.IsSourceOfTruth;
            configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
        }
    }

    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue!;
            set => BoxedValue = value;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier, typeof(T))
        {
            Value = value;
        }

        /// <summary>
        /// When this side is not the owner, BoxedValue is left unchanged and ValueChanged does not
        /// fire.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            if (localIsOwner)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }
}
