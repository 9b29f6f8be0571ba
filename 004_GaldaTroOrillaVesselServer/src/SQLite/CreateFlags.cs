using System;

namespace SQLite
{
  /// <summary>
  /// Options for creating a table; the values combine as bits.
  /// </summary>
  [Flags]
  public enum CreateFlags
  {
    None = 0,
    /// <summary>
    /// Create a primary key index for a property called 'Id' (case-insensitive).
    /// This avoids the need for the [PrimaryKey] attribute.
    /// </summary>
    ImplicitPK = 1,
    /// <summary>
    /// Create indices for properties ending in 'Id' (case-insensitive).
    /// </summary>
    ImplicitIndex = 2,
    /// <summary>
    /// Create a primary key for a property called 'Id' and
    /// create an indices for properties ending in 'Id' (case-insensitive).
    /// </summary>
    AllImplicit = 3,
    /// <summary>
    /// Force the primary key property to be auto incrementing.
    /// This avoids the need for the [AutoIncrement] attribute.
    /// The primary key property on the class should have type int or long.
    /// </summary>
    AutoIncPK = 4
  }

}
