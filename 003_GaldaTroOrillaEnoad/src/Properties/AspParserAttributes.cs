using System;

namespace GaldaTro.Orilla.Enoad.Properties {
    /// <summary>
    /// Denotes a control type which is used as a child (content) of another control
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AspChildControlTypeAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        /// <param name="tagName">ASP.NET tag name assigned to this control</param>
        /// <param name="controlType">Child control type</param>
        public AspChildControlTypeAttribute([NotNull] string tagName, [NotNull] Type controlType) {
            // The values are only stored. Nothing in these attributes checks them, so the NotNull
            // markings act only as annotations for static analysis.
            TagName = tagName;
            ControlType = controlType;
        }

        /// <summary>
        /// ASP.NET tag name assigned to this control
        /// </summary>
        [NotNull]
        public string TagName { get; private set; }

        /// <summary>
        /// Child control type
        /// </summary>
        [NotNull]
        public Type ControlType { get; private set; }
    }

    /// <summary>
    /// Marks the method as the specific database data reader call
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class AspDataFieldAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public AspDataFieldAttribute() {
        }
    }

    /// <summary>
    ///  Marks the method as the database data reader call returning an enumerable set of objects
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class AspDataFieldsAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public AspDataFieldsAttribute() {
        }
    }

    /// <summary>
    /// Denotes an ASP.NET control direct attribute. This will be a either property or another item
    /// having an underlying property having a string value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AspMethodPropertyAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public AspMethodPropertyAttribute() {
        }
    }

    /// <summary>
    /// Declares an attribute which is required for a specific control to work
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AspRequiredAttributeAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        /// <param name="attribute">Required attribute name</param>
        public AspRequiredAttributeAttribute([NotNull] string attribute) {
            // The required attribute name is kept as given, and a control may carry several of
            // these because AllowMultiple is true.
            Attribute = attribute;
        }

        /// <summary>
        /// Required attribute name
        /// </summary>
        [NotNull]
        public string Attribute { get; private set; }
    }

    /// <summary>
    /// Denotes an ASP.NET control direct attribute dealing with the type. This will be a either property or another item
    /// having an underlying property of type <see cref="Type"/>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AspTypePropertyAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        /// <param name="createConstructorReferences">Some controls require explicit constructor type referencing so that all required 
        /// items are loaded. Set this value to <see langword="true"/> for such controls.</param>
        public AspTypePropertyAttribute(bool createConstructorReferences) {
            // The flag is stored for whatever tooling reads this attribute; the attribute itself
            // has no behaviour.
            CreateConstructorReferences = createConstructorReferences;
        }

        /// <summary>
        /// Some controls require explicit constructor type referencing so that all required items are loaded.<br />
        /// Set this value to <see langword="true"/> for such controls.
        /// </summary>
        public bool CreateConstructorReferences { get; private set; }
    }

    /// <summary>
    /// Denotes that a <see langword="using"/> directive must be added for the specified namespace for the class
    /// declaring this attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorImportNamespaceAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        /// <param name="name">Fully qualified namespace name of the type</param>
        public RazorImportNamespaceAttribute([NotNull] string name) {
            // AllowMultiple at assembly scope lets one assembly declare several namespaces, each
            // with its own instance.
            Name = name;
        }

        /// <summary>
        /// Fully qualified namespace name of the type
        /// </summary>
        [NotNull]
        public string Name { get; private set; }
    }

    /// <summary>
    /// Denotes a member needing to be injected into file via the <strong>@inject</strong> operator
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorInjectionAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        /// <param name="type">Fully qualified injection type</param>
        /// <param name="fieldName">Field name to generate</param>
        public RazorInjectionAttribute([NotNull] string type, [NotNull] string fieldName) {
            // Both values are plain strings, so nothing here checks that the type exists or that
            // the field name is a valid identifier.
            Type = type;
            FieldName = fieldName;
        }

        /// <summary>
        /// Fully qualified injection type
        /// </summary>
        [NotNull]
        public string Type { get; private set; }

        /// <summary>
        /// Field name to generate
        /// </summary>
        [NotNull]
        public string FieldName { get; private set; }
    }

    /// <summary>
    /// Denotes a directive which must be transformed into a property assignment
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorDirectiveAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        /// <param name="directive">Directive to attach to this property</param>
        public RazorDirectiveAttribute([NotNull] string directive) {
            // The directive text is stored as given, and several directives can be declared on the
            // assembly.
            Directive = directive;
        }

        /// <summary>
        /// Directive to attach to this property
        /// </summary>
        [NotNull]
        public string Directive { get; private set; }
    }

    /// <summary>
    /// Denotes a method which generates output from an arbitrary helper object to which other methods
    /// have access via <see langword="dynamic"/> typing
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorHelperCommonAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public RazorHelperCommonAttribute() {
        }
    }

    /// <summary>
    /// Denotes a member contributing a layout page by its name
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RazorLayoutAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public RazorLayoutAttribute() {
        }
    }

    /// <summary>
    /// Denotes a method for writing literal output
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteLiteralMethodAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public RazorWriteLiteralMethodAttribute() {
        }
    }

    /// <summary>
    /// Denotes a method for writing output
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteMethodAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public RazorWriteMethodAttribute() {
        }
    }

    /// <summary>
    /// Denotes a method parameter which is responsible for writing the output
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : Attribute {
        /// <summary>
        /// Creates an instance of the attribute
        /// </summary>
        public RazorWriteMethodParameterAttribute() {
        }
    }
}
