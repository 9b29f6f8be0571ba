using System;

namespace GaldaTro.Orilla.Enoad.Properties {
    /// <summary>
    /// Marks a method as the one that raises <see cref="System.ComponentModel.INotifyPropertyChanged.PropertyChanged"/>
    /// for the calling property. It is an annotation for static analysis only; nothing reads it
    /// at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
    }
}
