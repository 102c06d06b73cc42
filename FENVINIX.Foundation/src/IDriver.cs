/*
 * A network driver's settings (working directory, TLS level, traffic dumping) and its endpoints.
 * Listeners are read-only to callers, so they change only through the Add and Remove methods.
 * Interfaces are keyed by MAC and port, and networks by name and port. UseNetworks names a primary
 * and a secondary network, each with its port.
 */
using System.Collections.ObjectModel;
using System.Net;

namespace FENVINIX.Foundation;

public interface IDriver
{
    string WorkingDirectory { get; set; }
    DeviceDefinitions.TlsLevel TlsLevel { get; set; }
    bool DumpTraffic { set; }

    ReadOnlyObservableCollection<IPEndPoint> Listeners { get; }
    
    void AddListener(IPAddress ip, int port);
    void AddAllListeners(int port);
    
    void RemoveListener(IPAddress ip, int port);
    void RemoveListener(IPAddress ip);
    void RemoveAllListeners();
    void RemoveAllListeners(int port);
    
    void AddInterface(string mac, int port);
    void RemoveInterface(string mac);
    void RemoveInterface(string mac, int port);
    (string hostname, InterfaceInfo[] interfaces) ListInterfaces();
    
    void AddNetwork(string network, int port);
    void RemoveNetwork(string network);
    void RemoveNetwork(string network, int port);
    
    void UseNetworks(string netPrimary, int portPrimary, string netSecondary, int portSecondary);
}
