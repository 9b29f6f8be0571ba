using System;

namespace GaldaTro.Orilla.Enoad.Properties {
    /// <summary>
    /// Marks a parameter or property whose value is never null. It is an annotation for static
    /// analysis only; nothing checks it at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
    public sealed class NotNullAttribute : Attribute {
    }
}
