namespace FireDB.PIM.Hosting;

/// <summary>
/// Stands in the app's services once AddPimModule has run, telling that the procurement and
/// inventory module is registered.
/// </summary>
public sealed class PimModuleDescriptor;
