/*
 * Contract for discovery: callers start it (classic mode is off unless asked for), stop it, read
 * the found instances, assign an instance's IP and subscribe to status changes.
 */
using System;
using System.Collections.Generic;

namespace GoPxLNETCommon.Model;
public interface IDiscovery
{
    event OnStatusChanged StatusChangedEvent;
    void StartDiscovery(bool discoverClassic = false);
    void StopDiscovery();
    List<DiscoveryInstance> GetInstances();
    void SetIp(DiscoveryInstance instance);
}

public delegate void OnStatusChanged(object sender, EventArgs e);
