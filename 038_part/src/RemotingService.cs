using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

/// <summary>
/// Helper class for the remoting service
/// </summary>
public class RemotingService
{
  private string address;
  private Type serviceType;
  private IChannel channel;

  public RemotingService(Type serviceType, string address, IChannel channel)
  {
    this.serviceType = serviceType;
    this.address = address;
    this.channel = channel;
  }

  public void Start()
  {
    AppDomain domain = AppDomain.CurrentDomain;
    // The resolve handler must be attached before the channel starts receiving calls that
    // deserialize service types.
    domain.AssemblyResolve += new ResolveEventHandler(RemotingResolveEventHandler);

    // Secured where the channel can be (Mono's channels can't, and refuse registration if asked).
    ChannelServices.RegisterChannel(channel, channel is ISecurableChannel);
    // SingleCall makes a fresh service object for every call, so no state survives between calls.
    RemotingConfiguration.RegisterWellKnownServiceType(serviceType, address, WellKnownObjectMode.SingleCall);
  }

  public void Stop()
  {
    ChannelServices.UnregisterChannel(channel);
  }

  /// <summary>
  /// Lets the runtime load the service's assembly when a remoting message names it, even if normal
  /// probing can't find it; names are matched by prefix, so a full display name with version still
  /// matches.
  /// </summary>
  public System.Reflection.Assembly RemotingResolveEventHandler(object sender, ResolveEventArgs args)
  {
    if (args.Name.StartsWith(serviceType.Assembly.GetName().Name))
      return serviceType.Assembly;
    return null;
  }
}
