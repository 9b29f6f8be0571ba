/*
 * Bit flags for opening SQLite connections; for example, ReadWrite | Create gives 6.
 */
using System;

namespace SQLite
{
  /// <summary>
  /// Flags for opening connections.
  /// </summary>
  [Flags]
  public enum SQLiteOpenFlags
  {
    ReadOnly = 1,
    ReadWrite = 2,
    Create = 4,
    NoMutex = 0x00008000,
    FullMutex = 65536,
    SharedCache = 131072,
    PrivateCache = 262144,
    ProtectionComplete = 0x00100000,
    ProtectionCompleteUnlessOpen = 0x00200000,
    /// <summary>
    /// This value is the two flags above ORed together (0x00300000), so protection modes must be
    /// compared after masking rather than by testing single bits.
    /// </summary>
    ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
    ProtectionNone = 0x00400000
  }
}
