// Part of the working replacement of the maker's socket-server library: the argument of the buffered steps of a session.

using FrameworkClasses.Buffers;

namespace AsyncSocketHandlerLib.Arguments
{
    /// <summary>
    /// The argument of the buffered steps of a session: the buffers of the connection and the step
    /// the handler asks for next. One instance serves a handler for its whole life.
    /// </summary>
    public class HandleSocketBEventArgs : HandleSocketEventArgs
    {
        /// <summary>
        /// Create the argument over the buffers of a handler.
        /// </summary>
        /// <param name="rxBuffer">The buffer received bytes are appended to.</param>
        /// <param name="txBuffer">The buffer whose bytes the next Send step writes.</param>
        public HandleSocketBEventArgs(DynamicBuffer rxBuffer, DynamicBuffer txBuffer)
        {
            this.RxBuffer = rxBuffer;
            this.TxBuffer = txBuffer;
        }

        /// <summary>
        /// Gets or sets the step the engine runs next.
        /// </summary>
        public NextRequestedHandlerAction NextAction { get; set; }

        /// <summary>
        /// Gets or sets the largest number of bytes the next Receive step reads; 0 or less reads up to the receive buffer size.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets the received bytes the handler has not removed yet.
        /// </summary>
        public DynamicBuffer RxBuffer { get; }

        /// <summary>
        /// Gets the bytes the next Send step writes; the engine removes what it sent.
        /// </summary>
        public DynamicBuffer TxBuffer { get; }
    }
}
