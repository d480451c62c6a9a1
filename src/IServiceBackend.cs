/*
 * Controller connection contract: identity, live readings, and starting, polling and stopping
 * service procedures.
 */
using System.Collections.Generic;

namespace LanraTec {
public interface IServiceBackend {
    ControllerIdentity Identify();
    Dictionary<string,Reading> ReadLive();
    void Start(ServiceOperation op);
    ServiceReport Poll(ServiceOperation op);
    void StopRegen();
}
}
