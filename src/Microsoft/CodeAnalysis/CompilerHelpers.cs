/*
 * Defines the nullable-analysis attributes, and the markers the compiler emits, that .NET
 * Framework 4.8 does not provide, so nullable annotations compile against it. The compiler finds
 * these types by their full name, so each must keep its namespace and name. None of them has any
 * behaviour at runtime; they only carry constructor values for the compiler to read.
 */
#nullable disable

using System;

#pragma warning disable 1591
#pragma warning disable 436

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Types marked with this attribute are treated by the compiler as private to their own
    /// assembly, so other assemblies that define the same types do not clash with them.
    /// </summary>
    [Embedded]
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute() { }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [System.AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    internal sealed class AllowNullAttribute : System.Attribute
    {
        public AllowNullAttribute() { }
    }

    [System.AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    internal sealed class DisallowNullAttribute : System.Attribute
    {
        public DisallowNullAttribute() { }
    }

    [System.AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class DoesNotReturnAttribute : System.Attribute
    {
        public DoesNotReturnAttribute() { }
    }

    /// <summary>
    /// When the argument passed for the marked bool parameter equals ParameterValue, flow analysis
    /// assumes the method does not return, as with assert-style guards.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class DoesNotReturnIfAttribute : System.Attribute
    {
        public bool ParameterValue { get; }
        public DoesNotReturnIfAttribute(bool parameterValue) { ParameterValue = parameterValue; }
    }

    [System.AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class MaybeNullAttribute : System.Attribute
    {
        public MaybeNullAttribute() { }
    }

    /// <summary>
    /// An out parameter may be null when the method returns ReturnValue, as in TryGet patterns that
    /// return false.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class MaybeNullWhenAttribute : System.Attribute
    {
        public bool ReturnValue { get; }
        public MaybeNullWhenAttribute(bool returnValue) { ReturnValue = returnValue; }
    }

    [System.AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class NotNullAttribute : System.Attribute
    {
        public NotNullAttribute() { }
    }

    /// <summary>
    /// AllowMultiple lets a result be non-null when any one of several named parameters is
    /// non-null.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
    internal sealed class NotNullIfNotNullAttribute : System.Attribute
    {
        public string ParameterName { get; }
        public NotNullIfNotNullAttribute(string parameterName) { ParameterName = parameterName; }
    }

    [System.AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute : System.Attribute
    {
        public bool ReturnValue { get; }
        public NotNullWhenAttribute(bool returnValue) { ReturnValue = returnValue; }
    }
}

namespace System.Runtime.CompilerServices
{
    [Microsoft.CodeAnalysis.Embedded]
    [System.AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds one byte per type position: 0 means oblivious, 1 means not null and 2 means
        /// nullable. The single-byte constructor applies one value to the whole type.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            NullableFlags = new[] { flag };
        }

        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }

    [Microsoft.CodeAnalysis.Embedded]
    [System.AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// The default nullability for every member of the marked type or method, using the same
        /// byte meanings as NullableFlags.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }
}
