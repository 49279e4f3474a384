/*
 * Stores the injected DiskoMcpClient in a read-only field, its only member besides the
 * constructor.
 */
namespace zalledor.Services.Mcp;

public class DiskoMcpResources
{
    private readonly DiskoMcpClient _DiskoMcpClient;

    public DiskoMcpResources(DiskoMcpClient diskoMcpClient)
    {
        _DiskoMcpClient = diskoMcpClient;
    }
}
