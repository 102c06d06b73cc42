namespace FENVINIX.Foundation;

public interface ISupportSetParameters
{
    /// <summary>
    /// Returns false when the parameter was not set.
    /// </summary>
    bool SetParameter(string asset, ParameterInfo parameter);
}
