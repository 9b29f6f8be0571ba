/*
 * Supplies default memory sizes, in bytes, for an IMemoryManagerConfiguration consumer as plain
 * settable properties backed by fields that callers may overwrite after construction.
 */
using FrameworkClasses.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Configuration
{
  public class DefaultMemoryConfiguration : ConfigurationBase, IMemoryManagerConfiguration
  {
    public int ReservedServerMemory { get => _reservedServerMemory; set => _reservedServerMemory = value; }

    public int ReceiveBufferSize { get => _receiveBufferSize; set => _receiveBufferSize = value; }

    public int SendBufferSize { get => _sendBufferSize; set => _sendBufferSize = value; }

    public int DynamicBufferFragmentSize { get => _dynamicBufferFragmentSize; set => _dynamicBufferFragmentSize = value; }

    /// <summary>
    /// 209715200 is 200 × 1024 × 1024, and the int type caps any of these sizes at about 2 GB.
    /// </summary>
    private int _reservedServerMemory = 209715200; // 200 MB
    private int _receiveBufferSize = 32768; // 32 KB
    private int _sendBufferSize = 16384; // 16 KB
    private int _dynamicBufferFragmentSize = 32768; // 32 KB
  }
}
