/*
 * Pairs an asset name with its storage, adding parameter information, set and subscribe support.
 */
namespace FENVINIX.Foundation;

public interface IAssetStorage : ISupportParameterInformation, ISupportSetParameters, ISupportSubscribeParameters
{
    // associated asset
    string Asset { get; }
    
    // asset storage
    IStorage Storage { get; }
}
