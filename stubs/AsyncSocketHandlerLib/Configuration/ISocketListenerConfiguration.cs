// Part of the working replacement of the maker's socket-server library: what a listener binds.

using System;
using FrameworkClasses.Configuration;

namespace AsyncSocketHandlerLib.Configuration
{
    /// <summary>
    /// The configuration of a socket listener: the ports it binds and how. The listener binds again
    /// when <see cref="OnPropertyChanged"/> reports a change.
    /// </summary>
    public interface ISocketListenerConfiguration
    {
        /// <summary>
        /// Gets the length of the queue of accepted but not yet handled connections.
        /// </summary>
        int MaxBackLog { get; }

        /// <summary>
        /// Gets the TCP ports to listen on; an empty array listens on none.
        /// </summary>
        int[] ListeningPorts { get; }

        /// <summary>
        /// Gets whether the listener binds only the addresses of <see cref="EndPointName"/> instead of all interfaces.
        /// </summary>
        bool UseNamedEndpoint { get; }

        /// <summary>
        /// Gets the host name whose addresses are bound when <see cref="UseNamedEndpoint"/> is set.
        /// </summary>
        string EndPointName { get; }

        /// <summary>
        /// Raised after a property of the configuration changed.
        /// </summary>
        event EventHandler<OnPropertyChangedEventArgs> OnPropertyChanged;
    }
}
