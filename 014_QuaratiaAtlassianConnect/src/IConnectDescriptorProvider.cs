namespace Quaratia.Atlassian.Connect
{
    /// <summary>
    /// Gives the fixed part of one product's descriptor.
    /// </summary>
    public interface IConnectDescriptorProvider
    {
        ConnectDescriptor GetConnectDescriptor();
    }
}
