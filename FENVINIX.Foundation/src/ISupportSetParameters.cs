namespace FENVINIX.Foundation;

/// <summary>
/// Extension-like support to handle setting parameters.
/// </summary>
public interface ISupportSetParameters
{
  #region Methods

  /// <summary>
  /// Causes the support component to set an item in the stored list of parameters.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="parameter">The parameter to set the body value for.</param>
  /// <returns>
  /// True if the support component is able to handle this "asset" and false if the asset is
  /// not recognized by this support component (i.e. attempt to be handled by another support component).
  /// </returns>
  bool SetParameter(string asset, ParameterInfo parameter);
  #endregion
}
