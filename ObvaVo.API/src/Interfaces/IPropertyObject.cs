namespace ObvaVo.API.Interfaces
{
    /// <summary>
    /// Represents a property of a ObvaVo object.
    /// </summary>
    public interface IPropertyObject
    {
        /// <summary>
        /// Gets or sets the property name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets the property GUID.
        /// </summary>
        string Guid { get; }

        /// <summary>
        /// Gets or sets the property type.
        /// </summary>
        string PropertyType { get; set; }

        /// <summary>
        /// Gets or sets the property formula.
        /// </summary>
        string Formula { get; set; }

        /// <summary>
        /// Gets the result as a variant.
        /// </summary>
        object ResultAsVariant { get; }

        /// <summary>
        /// Gets the result as a string.
        /// </summary>
        string ResultAsString { get; }

        /// <summary>
        /// Gets the result as a floating-point number.
        /// </summary>
        double ResultAsFloat { get; }

        /// <summary>
        /// Gets the result as an integer.
        /// </summary>
        int ResultAsInteger { get; }

        /// <summary>
        /// Gets or sets the property group.
        /// </summary>
        string Group { get; set; }

        /// <summary>
        /// Gets or sets the number of decimal places.
        /// </summary>
        int DecimalPlaces { get; set; }

        /// <summary>
        /// Gets or sets the units.
        /// </summary>
        string Units { get; set; }

        /// <summary>
        /// Gets or sets whether this is an input property.
        /// </summary>
        bool IsInput { get; set; }

        /// <summary>
        /// Gets whether this property is inherited.
        /// </summary>
        bool IsInherited { get; }

        /// <summary>
        /// Gets or sets whether this is user-hidden.
        /// </summary>
        bool UserHidden { get; set; }

        /// <summary>
        /// Gets or sets whether this is user-locked.
        /// </summary>
        bool UserLocked { get; set; }

        /// <summary>
        /// Gets or sets whether this is system-hidden.
        /// </summary>
        bool SystemHidden { get; set; }

        /// <summary>
        /// Gets or sets whether this is system-locked.
        /// </summary>
        bool SystemLocked { get; set; }
    }
}
