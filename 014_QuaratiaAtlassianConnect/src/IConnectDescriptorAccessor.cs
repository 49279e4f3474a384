namespace Quaratia.Atlassian.Connect
{
    /// <summary>
    /// Gives the descriptor as served for the current request.
    /// </summary>
    public interface IConnectDescriptorAccessor
    {
        ConnectDescriptor GetDescriptor();
    }
}
