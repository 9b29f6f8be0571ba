/*
 * Provides socket listener and handler pool settings for the SMTP host and derives the listening
 * ports from the loaded server configuration. The constructor subscribes to the configuration's
 * OnUpdated event and then runs the handler once, so the ports are recomputed at startup and again
 * on every update. Each property reads and writes its field under a lock on this instance and
 * returns early when the value is unchanged. Otherwise it raises the change event after the lock
 * is released. The listener interface's change event forwards add and remove to the base class
 * event.
 */
using FrameworkClasses.Configuration;
using GaldaTro.Orilla.Common.Models.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaTro.Orilla.Vessel.Server.Configuration
{
  public class DefaultSmtpHostSocketListenerConfiguration : ConfigurationBase, AsyncSocketHandlerLib.Configuration.ISocketListenerConfiguration, AsyncSocketHandlerLib.Configuration.ISocketHandlerPoolConfiguration
  {
    private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;

    public int MaxConnections
    {
      get
      {
        lock ( this )
        {
          return _maxConnections;
        }
      }

      set
      {
        lock ( this )
        {
          if ( _maxConnections == value )
            return;

          _maxConnections = value;
        }

        TriggerOnPropertyChanged(nameof(MaxConnections), value);
      }
    }

    private int _maxConnections = 500;

    public int MaxBackLog
    {
      get
      {
        lock ( this )
        {
          return _maxBackLog;
        }
      }

      set
      {
        lock ( this )
        {
          if ( _maxBackLog == value )
            return;

          _maxBackLog = value;
        }

        TriggerOnPropertyChanged(nameof(MaxBackLog), value);
      }
    }

    private int _maxBackLog = 50;

    public int[] ListeningPorts
    {
      get
      {
        lock ( this )
        {
          return _listeningPorts;
        }
      }

      set
      {
        lock ( this )
        {
          // This compares array references, not contents, so assigning a new array that holds the
          // same ports still raises the change event.
          if ( _listeningPorts == value )
            return;

          _listeningPorts = value;
        }

        TriggerOnPropertyChanged(nameof(ListeningPorts), value);
      }
    }

    /// <summary>
    /// These ports stay in effect while no tenant is configured, because the update handler returns
    /// before touching ListeningPorts.
    /// </summary>
    private int[] _listeningPorts = { 25, 587 };

    public bool UseNamedEndpoint
    {
      get
      {
        lock ( this )
        {
          return _useNamedEndpoint;
        }
      }

      set
      {
        lock ( this )
        {
          if ( _useNamedEndpoint == value )
            return;

          _useNamedEndpoint = value;
        }

        TriggerOnPropertyChanged( nameof(UseNamedEndpoint), value );
      }
    }

    private bool _useNamedEndpoint = false;

    public string EndPointName
    {
      get
      {
        lock ( this )
        {
          return _endPointName;
        }
      }

      set
      {
        lock ( this )
        {
          if ( _endPointName == value )
            return;

          _endPointName = value;
        }

        TriggerOnPropertyChanged( nameof( EndPointName ), value );
      }
    }

    private string _endPointName = "EP1";

    event EventHandler<OnPropertyChangedEventArgs> AsyncSocketHandlerLib.Configuration.ISocketListenerConfiguration.OnPropertyChanged
    {
      add => base.OnPropertyChanged += value;
      remove => base.OnPropertyChanged -= value;
    }

    [Ninject.Inject]
    public DefaultSmtpHostSocketListenerConfiguration( AutoLoadedOrillaVesselServerConfiguration configuration )
    {
      _configuration = configuration;
      _configuration.OnUpdated += Configuration_OnUpdated;
      // Passing null for both the sender and the event args works here because the handler reads
      // neither.
      Configuration_OnUpdated( null, null );
    }

    private void Configuration_OnUpdated( object sender, System.EventArgs e )
    {
      OrillaVesselServerConfigurationTenant t = _configuration.Tenant;

      if ( t == null )
        return;

      // Wrapping the single tenant in a list lets one LINQ query filter it. A disabled tenant,
      // missing settings, a disabled SMTP server or port 0 each yield an empty array, and that
      // empty array still replaces the current ports and raises the change event.
      List<OrillaVesselServerConfigurationTenant> tenants = new List<OrillaVesselServerConfigurationTenant>() { t };

      ListeningPorts = tenants.Where( q => q.Enabled && q.ServerSettings != null && q.ServerSettings.VesselServer != null
        && q.ServerSettings.VesselServer.SmtpServer.Enabled && q.ServerSettings.VesselServer.SmtpServer.Port != 0 ).Select( q => (int)q.ServerSettings.VesselServer.SmtpServer.Port ).Distinct().ToArray();
    }
  }
}
